using BelvaTix.DesktopClient;

namespace DesktopClient.Tests;

public class VideoTests
{
    [Fact]
    public async Task VideoEncoderTurnsBgraFramesIntoAnnexBH264()
    {
        var output = new MemoryStream();
        using (var encoder = new VideoEncoder(64, 48, chunk => { lock (output) output.Write(chunk); return Task.CompletedTask; }))
        {
            var frame = Enumerable.Repeat(new byte[] { 200, 40, 20, 255 }, 64 * 48).SelectMany(x => x).ToArray();
            for (var i = 0; i < 100 && output.Length == 0; i++)
            {
                encoder.WriteFrame(frame);
                await Task.Delay(100);
            }
        }

        Assert.Equal(new byte[] { 0, 0, 0, 1 }, output.ToArray().Take(4));
    }
}
