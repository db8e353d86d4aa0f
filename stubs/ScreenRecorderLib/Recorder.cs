// Stand-in for ScreenRecorderLib, the Windows screen-capture and H.264 recording engine, which no
// package registry here serves. It holds only the members that RecorderCheck and RecordingSession
// call. Record grabs each display source from its screen with System.Drawing at the set frame
// rate, places it at its Position in a frame scaled into OutputFrameSize keeping its aspect, and
// appends the frame to the output file as a JPEG: an MJPEG stream, with no H.264 and no audio.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ScreenRecorderLib
{
    public enum RecorderStatus { Recording }
    public enum RecorderMode { Video }
    public enum StretchMode { Uniform }
    public enum H264BitrateControlMode { CBR }

    public sealed class ScreenRect
    {
        public ScreenRect(int left, int top, int width, int height) { Left = left; Top = top; Width = width; Height = height; }
        public int Left { get; } public int Top { get; } public int Width { get; } public int Height { get; }
    }

    public sealed class ScreenPoint
    {
        public ScreenPoint(int left, int top) { Left = left; Top = top; }
        public int Left { get; } public int Top { get; }
    }

    public sealed class ScreenSize
    {
        public ScreenSize(int width, int height) { Width = width; Height = height; }
        public int Width { get; } public int Height { get; }
    }

    public abstract class AudioSourceBase { }
    public abstract class RecordingSourceBase { }

    public sealed class DisplayRecordingSource : RecordingSourceBase
    {
        /// <summary>
        /// A null device name stands for the primary screen.
        /// </summary>
        public DisplayRecordingSource(string deviceName) { DeviceName = deviceName; }
        public string DeviceName { get; }
        /// <summary>
        /// Relative to the screen; null records the whole screen.
        /// </summary>
        public ScreenRect SourceRect { get; set; }
        /// <summary>
        /// Where the source is placed in the frame, before scaling.
        /// </summary>
        public ScreenPoint Position { get; set; }
        public ScreenSize OutputSize { get; set; }
        public bool IsCursorCaptureEnabled { get; set; }
        public bool IsVideoCaptureEnabled { get; set; }
    }

    public sealed class SourceOptions { public List<RecordingSourceBase> RecordingSources { get; set; } = new List<RecordingSourceBase>(); }

    public sealed class OutputOptions
    {
        public RecorderMode RecorderMode { get; set; }
        public bool IsVideoCaptureEnabled { get; set; }
        public StretchMode Stretch { get; set; }
        /// <summary>
        /// Null keeps the size of the recorded area.
        /// </summary>
        public ScreenSize OutputFrameSize { get; set; }
    }

    public sealed class AudioOptions
    {
        public bool IsAudioEnabled { get; set; }
        public List<AudioSourceBase> AudioSources { get; set; }
    }

    public sealed class H264VideoEncoder { public H264BitrateControlMode BitrateMode { get; set; } }

    public sealed class VideoEncoderOptions
    {
        public H264VideoEncoder Encoder { get; set; }
        public int Framerate { get; set; } = 30;
        public bool IsFixedFramerate { get; set; }
        public bool IsLowLatencyEnabled { get; set; }
        public bool IsThrottlingDisabled { get; set; }
        public int Bitrate { get; set; }
        public bool IsHardwareEncodingEnabled { get; set; }
        public bool IsFragmentedMp4Enabled { get; set; }
    }

    public sealed class RecorderOptions
    {
        public static RecorderOptions DefaultMainMonitor => new RecorderOptions { SourceOptions = new SourceOptions { RecordingSources = { new DisplayRecordingSource(null) } } };
        public SourceOptions SourceOptions { get; set; } = new SourceOptions();
        public OutputOptions OutputOptions { get; set; } = new OutputOptions();
        public AudioOptions AudioOptions { get; set; } = new AudioOptions();
        public VideoEncoderOptions VideoEncoderOptions { get; set; } = new VideoEncoderOptions();
    }

    public sealed class RecordingStatusEventArgs : EventArgs { public RecorderStatus Status { get; set; } }
    public sealed class RecordingFailedEventArgs : EventArgs { public string Error { get; set; } }

    public sealed class Recorder : IDisposable
    {
        readonly RecorderOptions options;
        readonly ManualResetEvent stopping = new ManualResetEvent(false);
        Thread thread;
        public event EventHandler<RecordingStatusEventArgs> OnStatusChanged;
        public event EventHandler OnFrameRecorded;
        public event EventHandler OnRecordingComplete;
        public event EventHandler<RecordingFailedEventArgs> OnRecordingFailed;

        Recorder(RecorderOptions options) { this.options = options; }
        public static Recorder CreateRecorder(RecorderOptions options) { return new Recorder(options); }
        /// <summary>
        /// These machines have no sound device, so the list is empty.
        /// </summary>
        public static List<AudioSourceBase> GetSystemAudioLoopbackDevices() { return new List<AudioSourceBase>(); }

        public void Record(string path)
        {
            var parts = new List<KeyValuePair<Rectangle, Point>>();
            Stream file;
            try
            {
                // Each source becomes its rectangle on the virtual desktop and its place in the frame.
                foreach (DisplayRecordingSource source in options.SourceOptions.RecordingSources)
                {
                    Rectangle screen = (source.DeviceName == null ? Screen.PrimaryScreen : Screen.AllScreens.First(s => s.DeviceName == source.DeviceName)).Bounds;
                    ScreenRect r = source.SourceRect ?? new ScreenRect(0, 0, screen.Width, screen.Height);
                    parts.Add(new KeyValuePair<Rectangle, Point>(new Rectangle(screen.Left + r.Left, screen.Top + r.Top, r.Width, r.Height), source.Position == null ? Point.Empty : new Point(source.Position.Left, source.Position.Top)));
                }
                file = new FileStream(path, FileMode.Create, FileAccess.Write);
            }
            catch (Exception exception) { Fail(exception); return; }
            OnStatusChanged?.Invoke(this, new RecordingStatusEventArgs { Status = RecorderStatus.Recording });
            thread = new Thread(() => Loop(file, parts)) { IsBackground = true };
            thread.Start();
        }

        void Loop(Stream file, List<KeyValuePair<Rectangle, Point>> parts)
        {
            try
            {
                using (file)
                {
                    var area = new Size(parts.Max(p => p.Value.X + p.Key.Width), parts.Max(p => p.Value.Y + p.Key.Height));
                    ScreenSize output = options.OutputOptions.OutputFrameSize ?? new ScreenSize(area.Width, area.Height);
                    // Uniform: the whole area fits the frame, centred, with its aspect kept.
                    float scale = Math.Min((float)output.Width / area.Width, (float)output.Height / area.Height);
                    float left = (output.Width - area.Width * scale) / 2, top = (output.Height - area.Height * scale) / 2;
                    var clock = Stopwatch.StartNew();
                    for (long frame = 1; ; frame++)
                    {
                        using (var bitmap = new Bitmap(output.Width, output.Height, PixelFormat.Format24bppRgb))
                        using (var memory = new MemoryStream())
                        {
                            using (Graphics g = Graphics.FromImage(bitmap))
                            {
                                foreach (var part in parts)
                                {
                                    using (var grab = new Bitmap(part.Key.Width, part.Key.Height, PixelFormat.Format24bppRgb))
                                    {
                                        using (Graphics s = Graphics.FromImage(grab)) s.CopyFromScreen(part.Key.Location, Point.Empty, part.Key.Size);
                                        g.DrawImage(grab, left + part.Value.X * scale, top + part.Value.Y * scale, part.Key.Width * scale, part.Key.Height * scale);
                                    }
                                }
                            }
                            bitmap.Save(memory, ImageFormat.Jpeg);
                            memory.WriteTo(file);
                        }
                        OnFrameRecorded?.Invoke(this, EventArgs.Empty);
                        if (stopping.WaitOne((int)Math.Max(0, frame * 1000 / options.VideoEncoderOptions.Framerate - clock.ElapsedMilliseconds))) break;
                    }
                }
            }
            catch (Exception exception) { Fail(exception); return; }
            OnRecordingComplete?.Invoke(this, EventArgs.Empty);
        }

        void Fail(Exception exception) { OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs { Error = exception.Message }); }

        public void Stop() { stopping.Set(); }

        public void Dispose()
        {
            Stop();
            thread?.Join();
        }
    }
}
