using System.Diagnostics;
using System.Net.Sockets;
using BelvaTix.DesktopClient;

namespace DesktopClient.Tests;

public class RelayConnectionTests
{
    private const string ServerUrl = "ws://127.0.0.1:5055/ws";

    [Fact]
    public async Task ClientsReachEachOtherThroughTheRelayStandIn()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root))!;
        }

        using var relay = Process.Start("dotnet", $"run --project \"{Path.Combine(root, "stubs", "Relay")}\" --urls http://127.0.0.1:5055");
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var probe = new TcpClient();
                    await probe.ConnectAsync("127.0.0.1", 5055);
                    break;
                }
                catch (SocketException) when (attempt < 240)
                {
                    await Task.Delay(500);
                }
            }

            using var host = new RelayConnection();
            using var viewer = new RelayConnection();
            await host.Connect(ServerUrl, "111111111", "");
            await viewer.Connect(ServerUrl, "222222222", "");
            var request = new TaskCompletionSource<RelayMessage>();
            var error = new TaskCompletionSource<RelayMessage>();
            var video = new TaskCompletionSource<byte[]>();
            _ = host.Receive(message => Task.FromResult(request.TrySetResult(message)), _ => { });
            _ = viewer.Receive(message => Task.FromResult(error.TrySetResult(message)), frame => video.TrySetResult(frame));

            await viewer.Send(new RelayMessage { Type = "access-request", TargetId = "999999999" });
            var answer = await error.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("error", answer.Type);
            Assert.Contains("999999999", answer.Message);

            var chunk = new byte[100_000];
            Random.Shared.NextBytes(chunk);
            await host.SendVideo("222222222", "host", 640, 480, chunk);
            Assert.True(BinaryFrameProtocol.TryRead(await video.Task.WaitAsync(TimeSpan.FromSeconds(10)), out var header, out var payload));
            Assert.Equal(("video", "222222222", "111111111", 640, 480), (header.Type, header.TargetId, header.SourceId, header.Width, header.Height));
            Assert.Equal(chunk, payload);

            await viewer.Send(new RelayMessage { Type = "access-request", TargetId = "111111111", SourceName = "viewer", UsePassword = true });
            var received = await request.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("access-request", "222222222", "viewer", true), (received.Type, received.SourceId, received.SourceName, received.UsePassword));
        }
        finally
        {
            relay!.Kill(entireProcessTree: true);
        }
    }
}
