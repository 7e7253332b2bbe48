// Stand-in for the BelvaTix relay server, so that clients on this machine can reach each other.
// register maps a deviceId to its socket; any other text message goes to the socket of its targetId, a binary
// frame to that of its header's TargetId; an unknown target gets the sender an error message.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

var app = WebApplication.Create(args);
var devices = new ConcurrentDictionary<string, Device>();
app.UseWebSockets();
app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }

    var self = new Device(await context.WebSockets.AcceptWebSocketAsync());
    string? deviceId = null;
    try
    {
        while (await self.Receive() is var (data, type) && type != WebSocketMessageType.Close)
        {
            // A binary frame: the magic "KLDESKFRAME1", the header's length (Int32), the JSON header, the payload.
            var json = type == WebSocketMessageType.Binary ? data.AsMemory(16, BitConverter.ToInt32(data, 12)) : data;
            using var document = JsonDocument.Parse(json);
            var message = document.RootElement;
            if (type == WebSocketMessageType.Text && Read(message, "type") == "register")
            {
                deviceId = Read(message, "deviceId") ?? "";
                devices[deviceId] = self;
            }
            else if (Read(message, "targetId") is { } targetId && devices.TryGetValue(targetId, out var target))
            {
                await target.Send(data, type);
            }
            else
            {
                var error = new { type = "error", message = $"Устройство {Read(message, "targetId")} не подключено к серверу." };
                await self.Send(JsonSerializer.SerializeToUtf8Bytes(error), WebSocketMessageType.Text);
            }
        }
    }
    catch (WebSocketException)
    {
    }
    finally
    {
        if (deviceId is not null)
        {
            devices.TryRemove(new KeyValuePair<string, Device>(deviceId, self));
        }
    }
});
app.Run();

static string? Read(JsonElement message, string name) =>
    message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

sealed class Device(WebSocket socket)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public async Task<(byte[], WebSocketMessageType)> Receive()
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return (message.ToArray(), result.MessageType);
    }

    public async Task Send(byte[] data, WebSocketMessageType type)
    {
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(data, type, true, CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // The target went away; its own loop removes it.
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
