using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace BelvaTix.DesktopClient;

internal sealed class ClientConfig
{
    public string DeviceId { get; set; } = "";
    public string ServerUrl { get; set; } = "ws://203.0.113.10:5055/ws";
    public bool AllowPasswordAccess { get; set; }
    public bool AllowPromptAccess { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool AlwaysShowTrayIcon { get; set; } = true;
    public bool AutoConnectServer { get; set; } = true;
    public string UpdateUrl { get; set; } = "https://desk-vendor.example/updates/latest.json";
    public string LicenseApiUrl { get; set; } = "https://desk-vendor.example/api/client.php";
    public string LicenseKey { get; set; } = "";
    public string RelayToken { get; set; } = "";
    public bool LicenseActive { get; set; }
    public bool LicenseTrial { get; set; }
    public DateTimeOffset? LicenseExpiresAtUtc { get; set; }
    public int LicenseAttempts { get; set; }
    public DateTimeOffset? LicenseBlockedUntilUtc { get; set; }
    public PasswordSecret? Password { get; set; }
    public List<RemoteSessionInfo> SavedSessions { get; set; } = [];
    public List<RemoteSessionInfo> RecentSessions { get; set; } = [];
}

internal sealed class RemoteSessionInfo
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Password { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    public DateTimeOffset LastConnectedAtUtc { get; set; }
}

internal sealed record PendingPasswordRequest(string RemoteId, string Password, bool RememberPassword);

internal sealed class PasswordSecret
{
    public string Salt { get; set; } = "";
    public string Hash { get; set; } = "";
    public int Iterations { get; set; } = 210_000;

    public static PasswordSecret Create(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Derive(password, salt, 210_000);
        return new PasswordSecret
        {
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(hash)
        };
    }

    public bool Verify(string password)
    {
        var salt = Convert.FromBase64String(Salt);
        var expected = Convert.FromBase64String(Hash);
        var actual = Derive(password, salt, Iterations);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    public static string CreateNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    public static string CreateProof(string password, string saltBase64, int iterations, string nonceBase64)
    {
        var salt = Convert.FromBase64String(saltBase64);
        var nonce = Convert.FromBase64String(nonceBase64);
        var key = Derive(password, salt, iterations);
        using var hmac = new HMACSHA256(key);
        return Convert.ToBase64String(hmac.ComputeHash(nonce));
    }

    public bool VerifyProof(string nonceBase64, string proofBase64)
    {
        if (string.IsNullOrWhiteSpace(nonceBase64) || string.IsNullOrWhiteSpace(proofBase64))
        {
            return false;
        }

        try
        {
            var nonce = Convert.FromBase64String(nonceBase64);
            var proof = Convert.FromBase64String(proofBase64);
            var stored = Convert.FromBase64String(Hash);
            using var hmac = new HMACSHA256(stored);
            var expected = hmac.ComputeHash(nonce);
            return proof.Length == expected.Length && CryptographicOperations.FixedTimeEquals(proof, expected);
        }
        catch
        {
            return false;
        }
    }

    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
}

internal sealed class CentralClientConfig
{
    public string RelayUrl { get; set; } = "";
    public string UpdateUrl { get; set; } = "";
    public string LicenseApiUrl { get; set; } = "";
    public string Message { get; set; } = "";
    public bool ForceRelay { get; set; } = true;
}

internal sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
    public string UploadedAt { get; set; } = "";
    public string FileName { get; set; } = "";
    public bool Mandatory { get; set; }

    public string FileNameOrDefault()
    {
        if (!string.IsNullOrWhiteSpace(FileName))
        {
            return Path.GetFileName(FileName);
        }

        return $"BelvaTix-{Version}.zip";
    }
}

internal sealed class LicenseValidationResponse
{
    public bool Ok { get; set; }
    public bool Active { get; set; }
    public bool Blocked { get; set; }
    public bool Trial { get; set; }
    public string Key { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public string RelayToken { get; set; } = "";
    public string Error { get; set; } = "";
    public string Message { get; set; } = "";
}

internal sealed record ScreenFrame(byte[] JpegBytes, int Width, int Height);

internal sealed record RawScreenFrame(byte[] BgraBytes, int Width, int Height);

internal sealed class BinaryFrameHeader
{
    public string Type { get; set; } = "";
    public string? TargetId { get; set; }
    public string? SourceId { get; set; }
    public string? SourceName { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}

internal static class BinaryFrameProtocol
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("KLDESKFRAME1");

    public static byte[] Write(BinaryFrameHeader header, byte[] payload, JsonSerializerOptions jsonOptions)
    {
        var headerBytes = JsonSerializer.SerializeToUtf8Bytes(header, jsonOptions);
        var output = new byte[Magic.Length + 4 + headerBytes.Length + payload.Length];
        Magic.CopyTo(output, 0);
        BitConverter.GetBytes(headerBytes.Length).CopyTo(output, Magic.Length);
        headerBytes.CopyTo(output, Magic.Length + 4);
        payload.CopyTo(output, Magic.Length + 4 + headerBytes.Length);
        return output;
    }

    public static bool TryRead(byte[] message, out BinaryFrameHeader header, out byte[] payload)
    {
        header = new BinaryFrameHeader();
        payload = Array.Empty<byte>();
        if (message.Length < Magic.Length + 4 || !message.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            return false;
        }

        var headerLength = BitConverter.ToInt32(message, Magic.Length);
        var payloadOffset = Magic.Length + 4 + headerLength;
        if (headerLength <= 0 || payloadOffset > message.Length)
        {
            return false;
        }

        var headerSpan = message.AsSpan(Magic.Length + 4, headerLength);
        header = JsonSerializer.Deserialize<BinaryFrameHeader>(headerSpan, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new BinaryFrameHeader();
        payload = message.AsSpan(payloadOffset).ToArray();
        return true;
    }
}

internal sealed class RelayMessage
{
    public string Type { get; set; } = "";
    public string? TargetId { get; set; }
    public string? SourceId { get; set; }
    public string? DeviceId { get; set; }
    public string? RelayToken { get; set; }
    public string? SourceName { get; set; }
    public bool UsePassword { get; set; }
    public string? Salt { get; set; }
    public int Iterations { get; set; }
    public string? Nonce { get; set; }
    public string? Proof { get; set; }
    public ClipboardPayload? Clipboard { get; set; }
    public string? Message { get; set; }
}

internal sealed class RelayConnection : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private string _deviceId = "";

    public async Task Connect(string serverUrl, string deviceId, string relayToken)
    {
        _deviceId = deviceId;
        await _socket.ConnectAsync(new Uri(serverUrl), CancellationToken.None);
        await Send(new RelayMessage { Type = "register", DeviceId = deviceId, RelayToken = relayToken });
    }

    public Task Send(RelayMessage message)
    {
        message.SourceId = _deviceId;
        return Send(JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions), WebSocketMessageType.Text);
    }

    public Task SendVideo(string targetId, string sourceName, int width, int height, byte[] chunk)
    {
        var header = new BinaryFrameHeader { Type = "video", TargetId = targetId, SourceId = _deviceId, SourceName = sourceName, Width = width, Height = height };
        return Send(BinaryFrameProtocol.Write(header, chunk, JsonOptions), WebSocketMessageType.Binary);
    }

    public async Task Receive(Func<RelayMessage, Task> messageReady, Action<byte[]> binaryReady)
    {
        var buffer = new byte[64 * 1024];
        while (_socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            if (result.MessageType == WebSocketMessageType.Binary)
            {
                binaryReady(message.ToArray());
            }
            else if (result.MessageType == WebSocketMessageType.Text)
            {
                await messageReady(JsonSerializer.Deserialize<RelayMessage>(message.ToArray(), JsonOptions)!);
            }
        }
    }

    private async Task Send(byte[] data, WebSocketMessageType type)
    {
        await _sendLock.WaitAsync();
        try
        {
            await _socket.SendAsync(data, type, true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        _socket.Dispose();
        _sendLock.Dispose();
    }
}

internal sealed class VideoEncoder : IDisposable
{
    private readonly Process _process;
    private readonly Func<byte[], Task> _chunkReady;
    private readonly Task _stdoutTask;
    private readonly Task _stderrTask;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly object _writeLock = new();

    public VideoEncoder(int width, int height, Func<byte[], Task> chunkReady)
    {
        _chunkReady = chunkReady;
        var arguments = $"-hide_banner -loglevel warning -f rawvideo -pix_fmt bgra -s {width}x{height} -r 20 -i pipe:0 -an -c:v libx264 -preset ultrafast -tune zerolatency -profile:v baseline -pix_fmt yuv420p -g 20 -keyint_min 20 -x264-params repeat-headers=1:scenecut=0 -f h264 pipe:1";
        _process = FFmpegTools.Start(arguments);
        _stdoutTask = Task.Run(ReadChunks);
        _stderrTask = Task.Run(() => _process.StandardError.BaseStream.CopyToAsync(Stream.Null, _cancellation.Token));
    }

    public void WriteFrame(byte[] bgraBytes)
    {
        if (_process.HasExited)
        {
            return;
        }

        lock (_writeLock)
        {
            _process.StandardInput.BaseStream.Write(bgraBytes, 0, bgraBytes.Length);
            _process.StandardInput.BaseStream.Flush();
        }
    }

    private async Task ReadChunks()
    {
        var buffer = new byte[32 * 1024];
        var stream = _process.StandardOutput.BaseStream;
        while (!_cancellation.IsCancellationRequested && !_process.HasExited)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), _cancellation.Token);
            if (read <= 0)
            {
                return;
            }

            var chunk = buffer.AsSpan(0, read).ToArray();
            await _chunkReady(chunk);
        }
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        try
        {
            _process.StandardInput.Close();
        }
        catch
        {
        }

        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }

        _process.Dispose();
        _cancellation.Dispose();
    }
}

internal sealed class VideoDecoder : IDisposable
{
    private readonly Process _process;

    public VideoDecoder(int width, int height, Action<RawScreenFrame> frameReady)
    {
        _process = FFmpegTools.Start("-hide_banner -loglevel warning -probesize 32 -analyzeduration 0 -flags low_delay -f h264 -i pipe:0 -f rawvideo -pix_fmt bgra pipe:1");
        _ = Task.Run(async () =>
        {
            var stream = _process.StandardOutput.BaseStream;
            while (true)
            {
                var frame = new byte[width * height * 4];
                if (await stream.ReadAtLeastAsync(frame, frame.Length, throwOnEndOfStream: false) < frame.Length)
                {
                    return;
                }

                frameReady(new RawScreenFrame(frame, width, height));
            }
        });
        _ = Task.Run(() => _process.StandardError.BaseStream.CopyToAsync(Stream.Null));
    }

    public void Write(byte[] chunk)
    {
        if (_process.HasExited)
        {
            return;
        }

        _process.StandardInput.BaseStream.Write(chunk, 0, chunk.Length);
        _process.StandardInput.BaseStream.Flush();
    }

    public void Dispose()
    {
        try
        {
            _process.Kill(entireProcessTree: true);
        }
        catch
        {
        }

        _process.Dispose();
    }
}

internal sealed class H264ScreenStreamer : IDisposable
{
    private readonly Process _process;
    private readonly Func<byte[], Task> _chunkReady;
    private readonly Func<string, Task> _errorReady;
    private readonly CancellationTokenSource _cancellation = new();
    private readonly StringBuilder _stderr = new();
    private const int MaxStreamWidth = 1920;

    public H264ScreenStreamer(Func<byte[], Task> chunkReady, Func<string, Task> errorReady)
    {
        _chunkReady = chunkReady;
        _errorReady = errorReady;

        var bounds = NativeScreen.PrimaryBounds();
        var scale = Math.Min(1.0, Math.Min(MaxStreamWidth / (double)bounds.Width, 1080 / (double)bounds.Height));
        Width = Math.Max(2, (int)Math.Round(bounds.Width * scale) & ~1);
        Height = Math.Max(2, (int)Math.Round(bounds.Height * scale) & ~1);

        var filter = Width == bounds.Width && Height == bounds.Height
            ? ""
            : $"-vf scale={Width}:{Height}";
        var arguments =
            "-hide_banner -loglevel warning " +
            "-f gdigrab -framerate 20 -draw_mouse 1 -rtbufsize 100M -i desktop -an " +
            filter +
            " -c:v libx264 -preset ultrafast -tune zerolatency -profile:v baseline -pix_fmt yuv420p -g 20 -keyint_min 20 -x264-params repeat-headers=1:scenecut=0 " +
            "-f h264 pipe:1";
        _process = FFmpegTools.Start(arguments);
    }

    public int Width { get; }

    public int Height { get; }

    public async Task Run(CancellationToken cancellationToken)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cancellation.Token, cancellationToken);
        var stdout = ReadOutput(linked.Token);
        var stderr = ReadErrors(linked.Token);
        await Task.WhenAny(stdout, stderr, WaitForExit(linked.Token));

        if (!cancellationToken.IsCancellationRequested && _process.HasExited && _process.ExitCode != 0)
        {
            await Task.Delay(150, CancellationToken.None);
            var reason = _stderr.ToString().Trim();
            throw new VideoStreamException(string.IsNullOrWhiteSpace(reason)
                ? $"FFmpeg завершился с кодом {_process.ExitCode}."
                : $"FFmpeg завершился с кодом {_process.ExitCode}: {reason}");
        }
    }

    private async Task ReadOutput(CancellationToken cancellationToken)
    {
        var buffer = new byte[32 * 1024];
        var stream = _process.StandardOutput.BaseStream;
        while (!cancellationToken.IsCancellationRequested && !_process.HasExited)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
            if (read <= 0)
            {
                return;
            }

            await _chunkReady(buffer.AsSpan(0, read).ToArray());
        }
    }

    private async Task ReadErrors(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && !_process.HasExited)
        {
            var line = await _process.StandardError.ReadLineAsync();
            if (line is null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(line))
            {
                _stderr.AppendLine(line.Trim());
            }
        }
    }

    private async Task WaitForExit(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && !_process.HasExited)
        {
            await Task.Delay(200, cancellationToken);
        }
    }

    public void Dispose()
    {
        _cancellation.Cancel();
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }

        _process.Dispose();
        _cancellation.Dispose();
    }
}

internal sealed class VideoStreamException : Exception
{
    public VideoStreamException(string message) : base(message)
    {
    }
}

internal static class FFmpegTools
{
    public static Process Start(string arguments)
    {
        var local = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        return Process.Start(new ProcessStartInfo(File.Exists(local) ? local : "ffmpeg", arguments)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        })!;
    }
}

internal static class NativeScreen
{
    public static System.Drawing.Rectangle PrimaryBounds() => WinForms.Screen.PrimaryScreen!.Bounds;

    public static RawScreenFrame Capture()
    {
        var bounds = PrimaryBounds();
        using var bitmap = new System.Drawing.Bitmap(bounds.Width, bounds.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.CopyFromScreen(bounds.Location, System.Drawing.Point.Empty, bounds.Size);
        }

        var data = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bounds.Size), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
        var bytes = new byte[bounds.Width * bounds.Height * 4];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        bitmap.UnlockBits(data);
        return new RawScreenFrame(bytes, bounds.Width, bounds.Height);
    }
}
