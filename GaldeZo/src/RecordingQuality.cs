/*
 * Maps a quality index from 0 to 2 to its menu label and to the output frame size for a capture
 * region.
 */
using System;
using System.Drawing;

namespace GaldeZo
{
    public static class RecordingQuality
    {
        public static readonly string[] Names = { "가볍게 (권장) · 최대 720p / 24fps", "선명하게 · 최대 1080p / 30fps", "원본 해상도 · 최대 30fps (높은 부하)" };
        public static Size FrameSize(Rectangle region, int quality)
        {
            if (quality < 0 || quality > 2) throw new ArgumentOutOfRangeException("quality");
            if (region.Width < 2 || region.Height < 2) throw new ArgumentException("녹화 영역이 너무 작아요.");
            // Levels 0 and 1 shrink to fit 1280×720 or 1920×1080 and never enlarge. Both sides
            // then round down to even, so 1001×601 at level 2 gives 1000×600.
            double scale = quality == 2 ? 1 : Math.Min(1, Math.Min((quality == 0 ? 1280.0 : 1920.0) / region.Width, (quality == 0 ? 720.0 : 1080.0) / region.Height));
            return new Size(Math.Max(2, (int)(region.Width * scale) / 2 * 2), Math.Max(2, (int)(region.Height * scale) / 2 * 2));
        }
    }
}
