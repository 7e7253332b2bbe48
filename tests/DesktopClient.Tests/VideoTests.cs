using BelvaTix.DesktopClient;

namespace DesktopClient.Tests;

public class VideoTests
{
    [Fact]
    public async Task VideoEncoderMakesAnnexBH264ThatVideoDecoderTurnsBackIntoTheSameFrames()
    {
        var output = new MemoryStream();
        var decoded = new TaskCompletionSource<RawScreenFrame>();
        using var decoder = new VideoDecoder(64, 48, frame => decoded.TrySetResult(frame));
        using (var encoder = new VideoEncoder(64, 48, chunk =>
        {
            lock (output)
            {
                output.Write(chunk);
                decoder.Write(chunk);
            }
            return Task.CompletedTask;
        }))
        {
            var frame = Enumerable.Repeat(new byte[] { 200, 40, 20, 255 }, 64 * 48).SelectMany(x => x).ToArray();
            for (var i = 0; i < 100 && !decoded.Task.IsCompleted; i++)
            {
                encoder.WriteFrame(frame);
                await Task.Delay(100);
            }
        }

        Assert.Equal(new byte[] { 0, 0, 0, 1 }, output.ToArray().Take(4));
        var result = await decoded.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal((64, 48, 64 * 48 * 4), (result.Width, result.Height, result.BgraBytes.Length));
        Assert.InRange(result.BgraBytes[0], 190, 210);
        Assert.InRange(result.BgraBytes[1], 30, 50);
        Assert.InRange(result.BgraBytes[2], 10, 30);
    }
}
