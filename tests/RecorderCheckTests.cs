using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class RecorderCheckTests
{
    /// <summary>
    /// Starts the built RecorderCheck.exe as its users do, under mono here.
    /// </summary>
    static int Run(string result)
    {
        string exe = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("bin", "Tests"), Path.Combine("bin", "RecorderCheck")), "RecorderCheck.exe");
        using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" \"" + result + "\"") { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    [Fact]
    public void EngineLoadsFromSafeFoldersAndPasses()
    {
        string result = Path.GetTempFileName();
        Assert.Equal(0, Run(result));
        Assert.StartsWith("PASS:", File.ReadAllText(result));
    }

    [Fact]
    public void UnwritableResultFileGivesExitCode10()
    {
        Assert.Equal(10, Run(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "result.txt")));
    }
}
