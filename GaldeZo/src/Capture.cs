/*
 * Screen capture, region picking, sticker drawing and frame reading for MJPEG AVI files. Native
 * wraps Win32 calls to list top-level windows, measure their bounds and grab screen pixels as
 * frozen WPF bitmaps. RegionOverlay shows a screenshot of the whole virtual desktop and turns a
 * mouse drag into a pixel rectangle in desktop coordinates. Stickers renders numbered 128×128
 * images from vector shapes. AviReader indexes every video frame chunk once when it opens, then
 * decodes single frames on demand from one shared stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace GaldeZo {
    /// <summary>
    /// Thin layer over user32, dwmapi and gdi32, plus helpers that return captures as frozen
    /// BitmapSource objects so they can be used from any thread.
    /// </summary>
    public static class Native {
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] public static extern uint RegisterWindowMessage(string message);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr h, uint message, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint key);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("dwmapi.dll")] public static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll", CharSet=CharSet.Unicode)] public static extern int GetWindowText(IntPtr h, StringBuilder s, int max);
        [DllImport("user32.dll")] public static extern IntPtr GetShellWindow();
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr l);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);

        public delegate bool EnumProc(IntPtr h, IntPtr l);
        public struct RECT { public int Left, Top, Right, Bottom; }
        public struct POINT { public int X, Y; }
        /// <summary>
        /// ToString returns the title, so list controls that display items by ToString show the
        /// window name.
        /// </summary>
        public sealed class WindowEntry { public IntPtr Handle; public string Title; public override string ToString() { return Title; } }

        /// <summary>
        /// GetHbitmap creates a GDI bitmap that WPF copies from, so the handle is deleted in
        /// finally even if the conversion throws.
        /// </summary>
        public static BitmapSource ToSource(System.Drawing.Bitmap bitmap) {
            IntPtr h = bitmap.GetHbitmap();
            try { var s = Imaging.CreateBitmapSourceFromHBitmap(h, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); s.Freeze(); return s; } finally { DeleteObject(h); }
        }
        /// <summary>
        /// The virtual screen spans every monitor, so its origin can be negative when a monitor
        /// sits left of or above the primary one.
        /// </summary>
        public static System.Drawing.Rectangle Desktop { get { return System.Windows.Forms.SystemInformation.VirtualScreen; } }
        /// <summary>
        /// On success the caller owns and must dispose the returned bitmap; on failure it is
        /// disposed here before rethrowing. Pixels are copied from r's screen origin to the
        /// bitmap's (0,0).
        /// </summary>
        public static System.Drawing.Bitmap Grab(System.Drawing.Rectangle r) {
            var bitmap = new System.Drawing.Bitmap(r.Width, r.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try { using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.CopyFromScreen(r.Left, r.Top, 0, 0, r.Size, System.Drawing.CopyPixelOperation.SourceCopy); return bitmap; }
            catch { bitmap.Dispose(); throw; }
        }
        /// <summary>
        /// The GDI+ bitmap is only needed for the conversion and is disposed once the frozen copy
        /// exists.
        /// </summary>
        public static BitmapSource Capture(System.Drawing.Rectangle r) { using (System.Drawing.Bitmap b = Grab(r)) return ToSource(b); }
        /// <summary>
        /// Asks DWM for attribute 9 first and falls back to GetWindowRect when that call returns a
        /// nonzero error code. The result is clipped to the virtual desktop, so a window entirely
        /// off-screen yields an empty rectangle.
        /// </summary>
        public static System.Drawing.Rectangle Bounds(IntPtr h) {
            RECT r;
            if (DwmGetWindowAttribute(h, 9, out r, Marshal.SizeOf(typeof(RECT))) != 0) GetWindowRect(h, out r);
            return System.Drawing.Rectangle.Intersect(Desktop, System.Drawing.Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
        }
        /// <summary>
        /// Collects top-level windows in enumeration order, skipping the excluded handle, the shell
        /// window, hidden windows and windows with an empty title. Titles longer than the
        /// 512-character buffer are cut short. Returning true from the callback keeps the
        /// enumeration going.
        /// </summary>
        public static List<WindowEntry> Windows(IntPtr exclude) {
            var result = new List<WindowEntry>(); EnumWindows(delegate(IntPtr h, IntPtr l) {
                if (h == exclude || h == GetShellWindow() || !IsWindowVisible(h)) return true;
                var text = new StringBuilder(512); GetWindowText(h, text, text.Capacity);
                if (text.Length > 0) result.Add(new WindowEntry { Handle = h, Title = text.ToString() });
                return true; }, IntPtr.Zero); return result;
        }
    }

    /// <summary>
    /// Full-desktop dialog for picking a rectangle. It must be shown with ShowDialog, because
    /// Escape and a finished drag close it by setting DialogResult. Selected holds the result in
    /// physical desktop pixels.
    /// </summary>
    public sealed class RegionOverlay : Window {
        /// <summary>
        /// sx and sy are WPF units per screen pixel; they stay 1 until Loaded measures the window.
        /// start is the drag origin already converted to desktop pixels.
        /// </summary>
        Canvas canvas; System.Windows.Shapes.Rectangle selection; TextBlock hint; System.Drawing.Rectangle desktop; Native.POINT start; bool dragging; double sx = 1, sy = 1;
        public System.Drawing.Rectangle Selected;
        public RegionOverlay(BitmapSource screen, string instruction) {
            desktop = Native.Desktop; Title = "찰칵 영역 선택"; WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = true; Topmost = true;
            Background = Brushes.Black;
            var root = new Grid();
            Cursor = Cursors.Cross;
            // The screenshot is stretched to fill the window, so image coordinates scale linearly
            // with desktop pixels and the dark Border layered above dims everything behind the
            // selection.
            var image = new Image { Source = screen, Stretch = Stretch.Fill }; canvas = new Canvas();
            root.Children.Add(image); root.Children.Add(new Border { Background = new SolidColorBrush(Color.FromArgb(95, 0, 0, 0)) }); root.Children.Add(canvas);
            selection = new System.Windows.Shapes.Rectangle { Stroke = new SolidColorBrush(Color.FromRgb(133, 241, 207)), StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(25, 133, 241, 207)), Visibility = Visibility.Collapsed };
            canvas.Children.Add(selection);
            hint = new TextBlock { Text = instruction + "  ·  드래그하여 선택  ·  Esc 취소", Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(24, 30, 42)), FontSize = 17, Padding = new Thickness(16) };
            canvas.Children.Add(hint); Canvas.SetLeft(hint, 40); Canvas.SetTop(hint, 40); Content = root;
            // Places the window over the whole virtual desktop in device pixels once a handle
            // exists, because WPF's own Left/Top/Width/Height are in device-independent units.
            SourceInitialized += delegate { Native.SetWindowPos(new WindowInteropHelper(this).Handle, new IntPtr(-1), desktop.X, desktop.Y, desktop.Width, desktop.Height, 64); };
            // Example: a 3840-pixel-wide desktop shown in a window 1920 units wide gives sx = 0.5.
            Loaded += delegate { sx = ActualWidth / desktop.Width; sy = ActualHeight / desktop.Height; Activate(); Focus(); };
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Escape) DialogResult = false; };
            MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e) { start = ScreenPoint(e.GetPosition(this)); dragging = true; selection.Visibility = Visibility.Visible; CaptureMouse(); };
            MouseMove += delegate(object sender, MouseEventArgs e) { if (!dragging) return; Update(ScreenPoint(e.GetPosition(this))); };
            // Tiny drags of 3 pixels or less in either direction leave the dialog open, so the
            // user can simply drag again.
            MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e) { if (!dragging) return; Update(ScreenPoint(e.GetPosition(this))); dragging = false; ReleaseMouseCapture(); if (Selected.Width > 3 && Selected.Height > 3) DialogResult = true; };
        }
        /// <summary>
        /// Converts a window point to desktop pixels. With sx = 0.5 and desktop.X = -1920, p.X =
        /// 100 maps to -1920 + 200 = -1720.
        /// </summary>
        Native.POINT ScreenPoint(Point p) { return new Native.POINT { X = desktop.X + (int)Math.Round(p.X / sx), Y = desktop.Y + (int)Math.Round(p.Y / sy) }; }
        /// <summary>
        /// Normalizes the two corners with Min/Max so dragging in any direction works, clips to the
        /// desktop, then maps the rectangle back into window units to position the outline.
        /// </summary>
        void Update(Native.POINT p) {
            Selected = System.Drawing.Rectangle.Intersect(desktop, System.Drawing.Rectangle.FromLTRB(Math.Min(start.X, p.X), Math.Min(start.Y, p.Y), Math.Max(start.X, p.X), Math.Max(start.Y, p.Y)));
            Canvas.SetLeft(selection, (Selected.X - desktop.X) * sx); Canvas.SetTop(selection, (Selected.Y - desktop.Y) * sy);
            selection.Width = Selected.Width * sx; selection.Height = Selected.Height * sy; hint.Text = Selected.Width + " × " + Selected.Height + " px  ·  놓으면 완료  ·  Esc 취소";
        }
    }

    /// <summary>
    /// Names has 24 entries. Create gives 0–22 their own drawings, and any other value above 22
    /// falls through to the last branch.
    /// </summary>
    public static class Stickers {
        public static readonly string[] Names = { "미소", "활짝", "윙크", "하트눈", "선글라스", "놀람", "슬픔", "눈물", "화남", "장난", "졸림", "뽀뽀", "당황", "무표정", "반짝", "사랑", "하트", "별", "번개", "말풍선", "체크", "느낌표", "꽃", "선물" };
        /// <summary>
        /// Parses a "#RRGGBB" string into a new brush on every call; nothing is cached.
        /// </summary>
        static Brush B(string c) { return (Brush)new BrushConverter().ConvertFromString(c); }
        static Pen dark = new Pen(B("#463529"), 6);
        static void Line(DrawingContext d, double x, double y, double a, double b, Pen p) { d.DrawLine(p, new Point(x, y), new Point(a, b)); }
        static void Eye(DrawingContext d, double x, double y) { d.DrawEllipse(B("#463529"), null, new Point(x, y), 5, 8); }
        static void Curve(DrawingContext d, double x, double y, double a, double b, double c, double e, Pen pen) { var g = new StreamGeometry(); using (var context = g.Open()) { context.BeginFigure(new Point(x, y), false, false); context.QuadraticBezierTo(new Point(a, b), new Point(c, e), true, false); } d.DrawGeometry(null, pen, g); }
        /// <summary>
        /// The path is drawn in a 100×100 box. The scale is pushed last, so it applies first: the
        /// heart is shrunk to size units and then moved to (x, y). The two Pops undo both pushes.
        /// </summary>
        static void Heart(DrawingContext d, double x, double y, double size, Brush color) { d.PushTransform(new TranslateTransform(x, y)); d.PushTransform(new ScaleTransform(size / 100, size / 100)); d.DrawGeometry(color, null, Geometry.Parse("M 50,90 C 38,76 0,52 5,28 C 10,0 40,0 50,22 C 60,0 90,0 95,28 C 100,52 62,76 50,90 Z")); d.Pop(); d.Pop(); }
        /// <summary>
        /// Every n below 16, negatives included, draws a face. That face is built from a base disc
        /// with an offset shadow and a highlight, then an eye variant, an optional brow, a mouth
        /// variant and optional extras.
        /// </summary>
        public static BitmapSource Create(int n) {
            var visual = new DrawingVisual(); using (var d = visual.RenderOpen()) {
                if (n < 16) {
                    // For n == 8 the face fill is a different color; the shadow disc sits 1 unit
                    // right and 5 units lower than the face.
                    d.DrawEllipse(B("#E4A32E"), null, new Point(65, 68), 56, 56); d.DrawEllipse(B(n == 8 ? "#FF9873" : "#FFD467"), null, new Point(64, 63), 56, 56); d.DrawEllipse(B("#FFE9A0"), null, new Point(42, 29), 17, 7);
                    if (n == 3 || n == 15) { Heart(d, 27, 36, 31, B("#F45D7C")); Heart(d, 72, 36, 31, B("#F45D7C")); }
                    else if (n == 4) { d.DrawRoundedRectangle(B("#263248"), null, new Rect(24, 40, 35, 25), 6, 6); d.DrawRoundedRectangle(B("#263248"), null, new Rect(69, 40, 35, 25), 6, 6); Line(d, 57, 48, 71, 48, dark); Line(d, 29, 45, 40, 57, new Pen(B("#798BA8"), 3)); }
                    else if (n == 10) { Curve(d, 30, 53, 40, 62, 50, 53, dark); Curve(d, 77, 53, 87, 62, 97, 53, dark); }
                    else if (n == 14) { d.DrawGeometry(B("#463529"), null, Geometry.Parse("M 40,32 L 45,46 L 59,51 L 45,56 L 40,70 L 35,56 L 21,51 L 35,46 Z M 87,32 L 92,46 L 106,51 L 92,56 L 87,70 L 82,56 L 68,51 L 82,46 Z")); }
                    else { Eye(d, 42, 52); if (n == 2) Line(d, 77, 52, 95, 47, dark); else Eye(d, 86, 52); }
                    // Extra slanted lines above the eyes, only for n == 8.
                    if (n == 8) { Line(d, 28, 32, 53, 42, dark); Line(d, 76, 42, 100, 32, dark); }
                    // Mouth choice is exclusive, so each n gets exactly one mouth, with the smile
                    // curve as the default.
                    if (n == 6 || n == 7 || n == 8) Curve(d, 42, 91, 64, 69, 86, 91, dark);
                    else if (n == 5 || n == 10) d.DrawEllipse(B("#463529"), null, new Point(64, 87), 10, 14);
                    else if (n == 13) Line(d, 45, 87, 83, 87, dark);
                    else if (n == 11) { Curve(d, 58, 78, 82, 84, 60, 88, dark); Curve(d, 60, 88, 82, 93, 58, 98, dark); }
                    else if (n == 1 || n == 9) { d.DrawGeometry(B("#463529"), null, Geometry.Parse("M 35,77 Q 64,125 94,77 Z")); if (n == 9) d.DrawRoundedRectangle(B("#F87996"), null, new Rect(61, 87, 22, 22), 10, 10); else Line(d, 43, 81, 85, 81, new Pen(Brushes.White, 5)); }
                    else Curve(d, 40, 79, 64, 105, 88, 79, dark);
                    // Drops drawn on top of the mouth: a left-side one for 7 and an upper-right
                    // one for 12.
                    if (n == 7) d.DrawGeometry(B("#6EC9F5"), null, Geometry.Parse("M 30,63 C 15,86 18,95 28,95 C 40,95 42,83 30,63 Z"));
                    if (n == 12) d.DrawGeometry(B("#6EC9F5"), null, Geometry.Parse("M 103,20 C 85,44 91,53 102,53 C 117,53 118,41 103,20 Z"));
                    // Cheek ellipses, added only for 0, 2 and 15.
                    if (n == 0 || n == 2 || n == 15) { d.DrawEllipse(B("#F8A274"), null, new Point(26, 73), 9, 5); d.DrawEllipse(B("#F8A274"), null, new Point(101, 73), 9, 5); }
                } else if (n == 16) Heart(d, 4, 6, 120, B("#F46688"));
                else if (n == 17) d.DrawGeometry(B("#FFD467"), new Pen(B("#E4A32E"), 3), Geometry.Parse("M 64,6 L 80,43 L 122,48 L 91,77 L 99,118 L 64,97 L 28,118 L 36,77 L 6,48 L 48,43 Z"));
                else if (n == 18) d.DrawGeometry(B("#FFD467"), null, Geometry.Parse("M 75,5 L 20,72 L 57,72 L 46,123 L 111,52 L 74,52 Z"));
                else if (n == 19) { d.DrawRoundedRectangle(B("#F7F9FD"), new Pen(B("#95A6C3"), 3), new Rect(8, 14, 111, 78), 21, 21); d.DrawGeometry(B("#F7F9FD"), null, Geometry.Parse("M 28,86 L 21,116 L 61,89 Z")); for (int i = 0; i < 3; i++) d.DrawEllipse(B("#5E75B0"), null, new Point(38 + 26 * i, 53), 5, 5); }
                else if (n == 20) { d.DrawEllipse(B("#83E6BC"), null, new Point(64, 64), 56, 56); Line(d, 31, 66, 54, 88, new Pen(B("#164D42"), 10)); Line(d, 54, 88, 97, 40, new Pen(B("#164D42"), 10)); }
                else if (n == 21) { d.DrawEllipse(B("#A8B8FF"), null, new Point(64, 64), 56, 56); Line(d, 64, 27, 64, 74, new Pen(Brushes.White, 12)); d.DrawEllipse(Brushes.White, null, new Point(64, 95), 7, 7); }
                else if (n == 22) { for (int i = 0; i < 6; i++) { double a = i * Math.PI / 3; d.DrawEllipse(B("#FF98BD"), null, new Point(64 + 32 * Math.Cos(a), 64 + 32 * Math.Sin(a)), 24, 24); } d.DrawEllipse(B("#FFD467"), null, new Point(64, 64), 23, 23); }
                else { d.DrawRoundedRectangle(B("#A8B8FF"), null, new Rect(19, 45, 90, 69), 5, 5); d.DrawRectangle(B("#F87996"), null, new Rect(55, 40, 18, 74)); d.DrawRoundedRectangle(B("#C7D0FF"), null, new Rect(12, 38, 104, 20), 4, 4); d.DrawEllipse(null, new Pen(B("#F87996"), 8), new Point(46, 25), 18, 13); d.DrawEllipse(null, new Pen(B("#F87996"), 8), new Point(82, 25), 18, 13); }
            }
            // The drawing area is 128×128 at 96 DPI, so one drawing unit is one pixel; freezing
            // lets the bitmap cross threads.
            var target = new RenderTargetBitmap(128, 128, 96, 96, PixelFormats.Pbgra32); target.Render(visual); target.Freeze(); return target;
        }
    }

    /// <summary>
    /// Reads frames from an MJPEG AVI. All chunk offsets and lengths are collected once by the
    /// constructor, and Frame later seeks the one shared BinaryReader, so calls must not overlap.
    /// </summary>
    public sealed class AviReader : IDisposable {
        BinaryReader reader; List<long> positions = new List<long>(); List<int> lengths = new List<int>(); bool mjpeg;
        /// <summary>
        /// Stays 0.1 unless an avih chunk is found.
        /// </summary>
        public double SecondsPerFrame = 0.1; public int Count { get { return positions.Count; } }
        public AviReader(string path) {
            // FileShare.ReadWrite lets the file be opened while another process still has it open
            // for writing.
            reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            // Checks the RIFF/AVI header, skips the RIFF size field, and indexes the rest of the
            // file up to its actual length. A video stream header declaring MJPG and at least one
            // frame are both required; otherwise the reader is disposed and the error rethrown.
            try { if (Four() != "RIFF") throw new InvalidDataException("AVI 파일이 아닙니다."); reader.ReadUInt32(); if (Four() != "AVI ") throw new InvalidDataException("AVI 파일이 아닙니다."); Parse(reader.BaseStream.Length, false); if (!mjpeg || Count == 0) throw new InvalidDataException("찰칵의 MJPEG AVI 파일을 선택해 주세요."); }
            catch { reader.Dispose(); throw; }
        }
        string Four() { return Encoding.ASCII.GetString(reader.ReadBytes(4)); }
        /// <summary>
        /// Walks chunks up to the parent's end offset, recursing into LIST chunks. The movie flag
        /// is inherited, so frame chunks count only inside a movi list or one nested in it. A chunk
        /// that claims to extend past its parent stops parsing with an exception.
        /// </summary>
        void Parse(long end, bool movie) {
            while (reader.BaseStream.Position + 8 <= end) {
                string id = Four(); uint size = reader.ReadUInt32(); long data = reader.BaseStream.Position, next = data + size; if (next > end) throw new InvalidDataException("영상 파일이 잘렸습니다.");
                if (id == "LIST" && size >= 4) { string type = Four(); Parse(next, movie || type == "movi"); }
                else if (id == "avih" && size >= 4) SecondsPerFrame = Math.Max(0.001, reader.ReadUInt32() / 1000000.0);
                else if (id == "strh" && size >= 8) { string kind = Four(), handler = Four(); if (kind == "vids" && handler == "MJPG") mjpeg = true; }
                else if (movie && id == "00dc") { if (size > 100000000) throw new InvalidDataException("프레임이 너무 큽니다."); positions.Add(data); lengths.Add((int)size); }
                // RIFF chunks are padded to even sizes. Example: data at 100 with size 5 gives
                // next 105, and reading resumes at 106. Seeking here also skips any unread part of
                // the chunk.
                reader.BaseStream.Position = next + (size & 1);
            }
        }
        /// <summary>
        /// Seeks to the stored offset and reads exactly the indexed length; a short read means the
        /// file shrank after indexing.
        /// </summary>
        public BitmapSource Frame(int index) {
            if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException("index"); reader.BaseStream.Position = positions[index]; byte[] bytes = reader.ReadBytes(lengths[index]); if (bytes.Length != lengths[index]) throw new EndOfStreamException();
            // OnLoad decodes the JPEG fully during EndInit, so the MemoryStream can be disposed
            // right after and the frozen image stays valid.
            using (var stream = new MemoryStream(bytes)) { var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze(); return bitmap; }
        }
        /// <summary>
        /// Closing the reader also closes the underlying FileStream it was built on.
        /// </summary>
        public void Dispose() { reader.Dispose(); }
    }
}
