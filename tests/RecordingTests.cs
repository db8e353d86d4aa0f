using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GaldeZo;
using Xunit;

public class RecordingTests
{
    [Fact]
    public async Task RecordsRegionAsFramesOfTheQualitysSize()
    {
        Rectangle region = Native.Desktop;
        string path = Path.GetTempFileName();
        using (var session = new RecordingSession(region, null, null, 0))
        using (var started = new ManualResetEventSlim())
        {
            session.Started = started.Set;
            session.Start(path);
            Assert.True(started.Wait(5000));
            Thread.Sleep(500);
            session.Stop();
            await session.Completion;
        }
        // The stream is JPEG after JPEG, each starting with the marker FF D8 FF.
        byte[] data = File.ReadAllBytes(path);
        int frames = 0;
        for (int i = 0; i + 2 < data.Length; i++)
        {
            if (data[i] != 0xFF || data[i + 1] != 0xD8 || data[i + 2] != 0xFF) continue;
            using (var image = Image.FromStream(new MemoryStream(data, i, data.Length - i))) Assert.Equal(RecordingQuality.FrameSize(region, 0), image.Size);
            frames++;
        }
        Assert.True(frames > 0);
    }

    [Theory]
    [InlineData(2560, 1440, 0, 1280, 720)]
    [InlineData(2560, 1440, 1, 1920, 1080)]
    [InlineData(2560, 1440, 2, 2560, 1440)]
    [InlineData(2560, 1001, 0, 1280, 500)]
    [InlineData(101, 51, 1, 100, 50)]
    public void FrameSizeScalesDownToTheQualitysLimitWithEvenSides(int width, int height, int quality, int frameWidth, int frameHeight)
    {
        Assert.Equal(new Size(frameWidth, frameHeight), RecordingQuality.FrameSize(new Rectangle(0, 0, width, height), quality));
    }

    [Fact]
    public void BadRegionsAndQualitiesAreRefused()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new RecordingSession(new Rectangle(0, 0, 100, 100), null, null, 3));
        Assert.Throws<ArgumentException>(() => new RecordingSession(new Rectangle(0, 0, 1, 100), null, null));
        Assert.Equal("녹화할 화면을 찾지 못했어요.", Assert.Throws<ArgumentException>(() => new RecordingSession(new Rectangle(-100000, -100000, 100, 100), null, null)).Message);
    }

    [Fact]
    public async Task OutputInMissingFolderFailsCompletionWithTheEnginesMessage()
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "out.mp4");
        using (var session = new RecordingSession(new Rectangle(0, 0, 100, 100), null, null))
        {
            session.Start(path);
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => session.Completion);
            Assert.Contains(path, failure.Message);
        }
    }

    [Fact]
    public void FormatTimeDoesNotWrapHours()
    {
        Assert.Equal("26:05:09", RecordingSession.FormatTime(new TimeSpan(26, 5, 9)));
    }
}
