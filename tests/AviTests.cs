using System;
using System.IO;
using GaldeZo;
using Xunit;

public class AviTests
{
    static string Write(params byte[][] frames)
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".avi");
        using (var writer = new AviWriter(path, 64, 48, 10))
        {
            foreach (byte[] frame in frames) writer.Add(frame);
            writer.Finish(2);
        }
        return path;
    }

    [Fact]
    public void ReaderFindsEveryWrittenFrameAndTheMeasuredRate()
    {
        // The second frame has an odd length, so the next chunk starts after a pad byte.
        using (var reader = new AviReader(Write(new byte[10], new byte[7], new byte[12], new byte[4])))
        {
            Assert.Equal(4, reader.Count);
            Assert.Equal(0.5, reader.SecondsPerFrame, 6);
        }
    }

    [Fact]
    public void WriterNeverOverwritesAFile()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "kept");
        Assert.Throws<IOException>(() => new AviWriter(path, 64, 48, 10));
        Assert.Equal("kept", File.ReadAllText(path));
    }

    [Fact]
    public void ReaderRefusesOtherTruncatedAndEmptyFiles()
    {
        string other = Path.GetTempFileName();
        File.WriteAllText(other, "RIFF....WAVEfmt ");
        Assert.Throws<InvalidDataException>(() => new AviReader(other));
        string cut = Write(new byte[100]);
        using (var file = new FileStream(cut, FileMode.Open)) file.SetLength(file.Length - 10);
        Assert.Throws<InvalidDataException>(() => new AviReader(cut));
        Assert.Throws<InvalidDataException>(() => new AviReader(Write()));
    }
}
