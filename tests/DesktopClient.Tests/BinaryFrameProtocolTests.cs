using System.Text;
using System.Text.Json;
using BelvaTix.DesktopClient;

namespace DesktopClient.Tests;

public class BinaryFrameProtocolTests
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    [Fact]
    public void TryReadGivesBackWhatWriteWrote()
    {
        var header = new BinaryFrameHeader { Type = "video", TargetId = "111222333", SourceId = "444555666", SourceName = "host", Width = 640, Height = 480 };
        var message = BinaryFrameProtocol.Write(header, [1, 2, 3], JsonOptions);

        Assert.True(BinaryFrameProtocol.TryRead(message, out var read, out var payload));
        Assert.Equal(("video", "111222333", "444555666", "host", 640, 480), (read.Type, read.TargetId, read.SourceId, read.SourceName, read.Width, read.Height));
        Assert.Equal(new byte[] { 1, 2, 3 }, payload);
    }

    [Fact]
    public void TryReadRefusesAMessageWithoutMagicOrWithAHeaderPastItsEnd()
    {
        var message = BinaryFrameProtocol.Write(new BinaryFrameHeader { Type = "video" }, [], JsonOptions);
        var withoutMagic = Encoding.ASCII.GetBytes("NOTAFRAME123").Concat(message.Skip(12)).ToArray();
        var truncated = message[..^1];

        Assert.False(BinaryFrameProtocol.TryRead(withoutMagic, out _, out _));
        Assert.False(BinaryFrameProtocol.TryRead(truncated, out _, out _));
    }
}
