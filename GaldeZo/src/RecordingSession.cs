/*
 * Runs one capture of a screen rectangle to a fragmented H.264 MP4 through ScreenRecorderLib. The
 * constructor cuts the rectangle into one display source per overlapping monitor, adds any given
 * audio, sets encoder options by quality and wires recorder events. Started fires when the status
 * becomes Recording. Completion succeeds after a finished run with at least one frame, and it
 * faults on a failure event, on a thrown Record or Stop, or when no frame arrived.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScreenRecorderLib;

namespace GaldeZo
{
    public sealed class RecordingSession : IDisposable
    {
        Recorder recorder;
        readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
        bool stopRequested;
        /// <summary>
        /// Incremented with Interlocked from frame events and read when recording completes.
        /// </summary>
        int frameCount;
        public Task Completion => completion.Task;
        public Action Started;

        public RecordingSession(Rectangle region, AudioSourceBase output, AudioSourceBase microphone) : this(region, output, microphone, 0) { }
        public RecordingSession(Rectangle region, AudioSourceBase output, AudioSourceBase microphone, int quality)
        {
            // Throws for a quality outside 0 to 2, or for a region under 2×2, before any recorder
            // exists.
            Size outputSize = RecordingQuality.FrameSize(region, quality);
            if (region.Width < 2 || region.Height < 2) throw new ArgumentException("녹화 영역을 2 × 2픽셀 이상 선택하세요.");
            var sources = new List<RecordingSourceBase>();
            foreach (Screen screen in Screen.AllScreens)
            {
                // A region at (1800,100) sized 400×300 over side-by-side screens 1920 wide yields
                // two sources. The first has screen rect (1800,100,120,300) placed at (0,0), and
                // the second has (0,100,280,300) placed at (120,0).
                Rectangle part = Rectangle.Intersect(region, screen.Bounds);
                if (part.Width <= 0 || part.Height <= 0) continue;
                sources.Add(new DisplayRecordingSource(screen.DeviceName)
                {
                    SourceRect = new ScreenRect(part.Left - screen.Bounds.Left, part.Top - screen.Bounds.Top, part.Width, part.Height),
                    Position = new ScreenPoint(part.Left - region.Left, part.Top - region.Top),
                    OutputSize = new ScreenSize(part.Width, part.Height),
                    IsCursorCaptureEnabled = true,
                    IsVideoCaptureEnabled = true
                });
            }
            if (sources.Count == 0) throw new ArgumentException("녹화할 화면을 찾지 못했어요.");
            // Audio is enabled only when the output or the microphone source is non-null.
            var audios = new List<AudioSourceBase>();
            if (output != null) audios.Add(output);
            if (microphone != null) audios.Add(microphone);
            // Quality 0 encodes at 24 fps and 2.5 Mbit/s, 1 at 30 fps and 4 Mbit/s, and 2 at 30
            // fps and 6 Mbit/s. Sources are scaled uniformly into the FrameSize output.
            var options = new RecorderOptions
            {
                SourceOptions = new SourceOptions { RecordingSources = sources },
                OutputOptions = new OutputOptions
                {
                    RecorderMode = RecorderMode.Video,
                    IsVideoCaptureEnabled = true,
                    Stretch = StretchMode.Uniform,
                    OutputFrameSize = new ScreenSize(outputSize.Width, outputSize.Height)
                },
                AudioOptions = new AudioOptions { IsAudioEnabled = audios.Count > 0, AudioSources = audios },
                VideoEncoderOptions = new VideoEncoderOptions
                {
                    Encoder = new H264VideoEncoder { BitrateMode = H264BitrateControlMode.CBR },
                    Framerate = quality == 0 ? 24 : 30,
                    IsFixedFramerate = true,
                    IsLowLatencyEnabled = false,
                    IsThrottlingDisabled = false,
                    Bitrate = quality == 0 ? 2500000 : (quality == 1 ? 4000000 : 6000000),
                    IsHardwareEncodingEnabled = true,
                    IsFragmentedMp4Enabled = true
                }
            };
            recorder = Recorder.CreateRecorder(options);
            recorder.OnStatusChanged += (sender, e) =>
            {
                // Copies the delegate first so that a change between the null check and the call
                // cannot cause a null invocation.
                if (e.Status == RecorderStatus.Recording) { var ready = Started; if (ready != null) ready(); }
            };
            recorder.OnFrameRecorded += (_, __) => Interlocked.Increment(ref frameCount);
            // The try-setters let the first outcome win, and a run with zero frames faults instead
            // of succeeding.
            recorder.OnRecordingComplete += (_, __) => { if (frameCount == 0) completion.TrySetException(new InvalidOperationException("화면 프레임을 녹화하지 못했어요. 잠금 화면이나 보안 화면을 벗어난 뒤 다시 시작해 주세요.")); else completion.TrySetResult(true); };
            recorder.OnRecordingFailed += (sender, e) => completion.TrySetException(new InvalidOperationException(e.Error));
        }

        public void Start(string path)
        {
            // Failures to start surface through Completion instead of being thrown.
            try { recorder.Record(path); }
            catch (Exception exception) { completion.TrySetException(exception); }
        }

        public void Stop()
        {
            // Repeated calls, or calls after completion, do nothing.
            if (stopRequested || completion.Task.IsCompleted) return;
            stopRequested = true;
            try { recorder.Stop(); } catch (Exception exception) { completion.TrySetException(exception); }
        }

        public void Dispose()
        {
            // Nulled so that a second Dispose does nothing.
            if (recorder != null) { recorder.Dispose(); recorder = null; }
        }

        public static string FormatTime(TimeSpan time)
        {
            // Hours are not wrapped, so 26 hours 3 minutes 4 seconds prints 26:03:04.
            return ((long)time.TotalHours).ToString("00") + ":" + time.Minutes.ToString("00") + ":" + time.Seconds.ToString("00");
        }
    }
}
