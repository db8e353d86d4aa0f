using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ScreenRecorderLib;

internal class RecorderCheck
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint flags);

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            // Replaces PATH with only the system folder, so lookups that consult PATH see no other
            // directory.
            Environment.SetEnvironmentVariable("PATH", Environment.GetFolderPath(Environment.SpecialFolder.System));
            // Limits later DLL searches to the application directory and System32; a false return
            // throws a Win32Exception carrying the last error.
            if (!SetDefaultDllDirectories(0x00000200 | 0x00000800))
            {
                throw new Win32Exception();
            }

            Probe();
            if (args.Length > 0)
            {
                File.WriteAllText(args[0],
                    "PASS: recording engine loaded using application and Windows system directories only.");
            }
            return 0;
        }
        catch (Exception exception)
        {
            // The optional first argument is a report path; write failures are swallowed so exit
            // code 10 still signals failure.
            if (args.Length > 0)
            {
                try { File.WriteAllText(args[0], exception.ToString()); } catch { }
            }
            return 10;
        }
    }

    /// <summary>
    /// NoInlining keeps ScreenRecorderLib types out of Main, so they load only after the search
    /// restrictions apply.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Probe()
    {
        Recorder.GetSystemAudioLoopbackDevices();
        // Creates and disposes a main-monitor recorder to load the native engine without
        // recording.
        using (Recorder.CreateRecorder(RecorderOptions.DefaultMainMonitor)) {}
    }
}
