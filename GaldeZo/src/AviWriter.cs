/*
 * Writes a Motion-JPEG AVI in one pass. The constructor writes the RIFF and hdrl headers and opens
 * the movi list, leaving zero placeholders for sizes, frame counts and timing. Add appends each
 * JPEG as a 00dc chunk and records its offset and size in two parallel lists. Finish writes the
 * idx1 index from those lists and seeks back to patch the placeholders, so it belongs after the
 * last Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GaldeZo
{
    public sealed class AviWriter : IDisposable
    {
        BinaryWriter w;
        long riffSize, moviSize, moviType, framesPos, streamFramesPos, microsPos, ratePos, scalePos;
        readonly List<uint> offsets = new List<uint>(), sizes = new List<uint>();
        bool closed;
        public long Length { get { return w.BaseStream.Length; } }

        void Four(string s) { w.Write(Encoding.ASCII.GetBytes(s)); }
        /// <summary>
        /// Writes the name and a zero size, then returns the size field's position for End to
        /// patch.
        /// </summary>
        long Chunk(string name) { Four(name); long p = w.BaseStream.Position; w.Write(0); return p; }
        void Patch(long p, int value) { long end = w.BaseStream.Position; w.BaseStream.Position = p; w.Write(value); w.BaseStream.Position = end; }
        /// <summary>
        /// The size counts only the bytes after the size field; checked makes a chunk beyond
        /// int.MaxValue throw instead of wrapping.
        /// </summary>
        void End(long p) { Patch(p, checked((int)(w.BaseStream.Position - p - 4))); }

        public AviWriter(string path, int width, int height, int fps)
        {
            w = new BinaryWriter(new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read));
            riffSize = Chunk("RIFF"); Four("AVI ");
            long hdrl = Chunk("LIST"); Four("hdrl");
            // Flag 0x10 marks that an idx1 index follows, and an fps of 0 throws here.
            long avih = Chunk("avih"); microsPos = w.BaseStream.Position; w.Write(1000000 / fps); w.Write(0); w.Write(0); w.Write(0x10); framesPos = w.BaseStream.Position; w.Write(0); w.Write(0); w.Write(1); w.Write(width * height * 3); w.Write(width); w.Write(height); for (int i = 0; i < 4; i++) w.Write(0); End(avih);
            long strl = Chunk("LIST"); Four("strl"); long strh = Chunk("strh"); Four("vids"); Four("MJPG"); w.Write(0); w.Write((short)0); w.Write((short)0); w.Write(0); scalePos = w.BaseStream.Position; w.Write(1); ratePos = w.BaseStream.Position; w.Write(fps); w.Write(0); streamFramesPos = w.BaseStream.Position; w.Write(0); w.Write(width * height * 3); w.Write(-1); w.Write(0); w.Write((short)0); w.Write((short)0); w.Write((short)width); w.Write((short)height); End(strh);
            long strf = Chunk("strf"); w.Write(40); w.Write(width); w.Write(height); w.Write((short)1); w.Write((short)24); Four("MJPG"); w.Write(width * height * 3); for (int i = 0; i < 4; i++) w.Write(0); End(strf);
            End(strl); End(hdrl);
            moviSize = Chunk("LIST"); moviType = w.BaseStream.Position; Four("movi");
        }

        public void Add(byte[] jpeg)
        {
            // Offsets count from the movi type tag, so the first frame gets 4.
            offsets.Add(checked((uint)(w.BaseStream.Position - moviType)));
            sizes.Add((uint)jpeg.Length);
            Four("00dc");
            w.Write(jpeg.Length);
            w.Write(jpeg);
            // Odd payloads get a pad byte for RIFF word alignment, while the size field keeps the
            // true length.
            if ((jpeg.Length & 1) != 0) w.Write((byte)0);
        }

        public void Finish(double seconds)
        {
            if (closed) return;
            try
            {
                End(moviSize);
                long idx = Chunk("idx1");
                for (int i = 0; i < offsets.Count; i++) { Four("00dc"); w.Write(16); w.Write(offsets[i]); w.Write(sizes[i]); }
                End(idx);
                Patch(framesPos, offsets.Count); Patch(streamFramesPos, offsets.Count);
                // Measured timing replaces the nominal fps: 90 frames over 4 seconds gives 44444
                // µs per frame and rate 22500 over scale 1000, which is 22.5 fps. With no frames,
                // the constructor's fps stays.
                if (offsets.Count > 0) { Patch(microsPos, (int)(1000000 * Math.Max(.001, seconds) / offsets.Count)); Patch(scalePos, 1000); Patch(ratePos, (int)Math.Max(1, Math.Round(offsets.Count * 1000 / Math.Max(.001, seconds)))); }
                End(riffSize);
            }
            finally { closed = true; w.Dispose(); }
        }

        public void Dispose()
        {
            // Assumes 10 fps, so 50 frames become 5 seconds; once Finish has run, this does
            // nothing.
            Finish(offsets.Count / 10.0);
        }
    }
}
