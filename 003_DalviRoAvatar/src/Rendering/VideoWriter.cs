using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using DalviRo.Avatar.Util;
namespace DalviRo.Avatar.Rendering
{
    /// <summary>
    /// MJPEG AVI writer: each frame is streamed to disk instead of accumulated in memory, the
    /// BITMAPINFOHEADER is consistent with the frame size, the encoding is done here rather than
    /// in the caller, and the header is patched on Dispose.
    /// <para>In MJPEG each frame is a JPEG: there is no temporal compression,
    /// therefore one broken frame is just a broken frame, not the beginning of a drift. FFmpeg
    /// converts it to anything (MP4/H.264/ProRes/GIF).</para>
    /// <para>Only AVI 1.0 is written (no OpenDML extension): sizes and offsets are 32-bit.</para>
    /// </summary>
    internal sealed class VideoWriter : IDisposable
    {
        private FileStream _file;
        private BinaryWriter _w;
        private readonly int _width, _height, _fps, _quality;
        private readonly List<long> _offsets = new List<long>(1024);
        private readonly List<int> _sizes = new List<int>(1024);
        private long _moviStart, _riffSizeAt, _moviSizeAt, _framesAt, _lengthAt, _maxRateAt, _bufferAt;
        private int _largest;
        private byte[] _last;

        public string Path { get; private set; }

        /// <summary>Number of frames written so far.</summary>
        public int Frames { get { return _offsets.Count; } }

        /// <summary>Bytes written so far (0 once closed).</summary>
        public long Bytes { get { return _file == null ? 0L : _file.Position; } }

        /// <summary>Dimensions are rounded down to even: MJPEG decoders (chroma 4:2:0) and
        /// FFmpeg want it.</summary>
        public VideoWriter(string path, int width, int height, int fps, int quality)
        {
            // Clearing the low bit rounds odd sizes down, e.g. 1281x721 becomes 1280x720.
            _width = width & ~1;
            _height = height & ~1;
            _fps = fps < 1 ? 1 : fps;
            // Quality is held in 40..95, so 30 becomes 40 and 100 becomes 95.
            _quality = quality < 40 ? 40 : (quality > 95 ? 95 : quality);
            Path = path;
            string dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            // Exclusivity while writing: others may only read the file (no 2 encoders
            // on the same recording).
            _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            _w = new BinaryWriter(_file);
            WriteHeader();
        }

        /// <summary>Adds a BGRA frame (as RenderTarget.CopyPixels). A frame whose size differs
        /// from the declared one is cropped to the common area.</summary>
        public bool Add(byte[] bgra, int width, int height)
        {
            // After Dispose _w is null, so later frames are refused instead of throwing.
            if (_w == null || bgra == null) return false;
            if (width < 2 || height < 2) return false;
            // The buffer must hold at least width*height*4 bytes; any extra bytes past that are
            // not read.
            if (bgra.Length < width * height * 4) return false;
            try
            {
                BitmapSource src = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, bgra, width * 4);
                // The crop keeps the top-left corner. For example, a 1920x1080 frame in a 1280x720
                // writer keeps the 1280x720 region at (0,0).
                if (width != _width || height != _height)
                {   // dimensions differ from the writer's: crop to the common area
                    // instead of discarding every frame.
                    int cw = width < _width ? width : _width, ch = height < _height ? height : _height;
                    if (cw < 2 || ch < 2) return false;
                    src = new CroppedBitmap(src, new System.Windows.Int32Rect(0, 0, cw, ch));
                }
                src.Freeze();
                JpegBitmapEncoder e = new JpegBitmapEncoder { QualityLevel = _quality };
                e.Frames.Add(BitmapFrame.Create(src));
                byte[] jpeg;
                using (MemoryStream ms = new MemoryStream(1 << 18))
                {
                    e.Save(ms);
                    jpeg = ms.ToArray();
                }
                if (!Fits(jpeg.Length)) return false;
                WriteFrame(jpeg);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("VideoWriter: fotogramma saltato: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the last frame again, so the frame rate stays constant when no new frame
        /// was rendered.
        /// </summary>
        public bool Repeat()
        {
            if (_w == null || _last == null) return false;
            try
            {
                if (!Fits(_last.Length)) return false;
                WriteFrame(_last);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("VideoWriter: ripetizione saltata: " + ex.Message);
                return false;
            }
        }

        private void WriteFrame(byte[] jpeg)
        {
            // The index offset is measured from the "movi" tag, so the first frame's offset is 4.
            _offsets.Add(_file.Position - _moviStart);
            _sizes.Add(jpeg.Length);
            if (jpeg.Length > _largest) _largest = jpeg.Length;
            Fourcc("00dc");
            _w.Write(jpeg.Length);
            _w.Write(jpeg);
            // The encoded bytes are kept so that Repeat writes an identical chunk without encoding
            // again.
            _last = jpeg;
            // RIFF chunks start on even offsets. The pad byte is not counted in the chunk size or
            // in _sizes.
            if ((jpeg.Length & 1) != 0) _w.Write((byte)0);
        }

        // ---- header / AVI 1.0 ----

        private void WriteHeader()
        {
            Fourcc("RIFF"); _riffSizeAt = _file.Position; _w.Write(0);
            Fourcc("AVI ");
            // 4 ("hdrl") + 64 (avih) + 124 (strl list) = 192 bytes. Keep this in step with every
            // chunk written below.
            Fourcc("LIST"); _w.Write(4 + (8 + 56) + (8 + 4 + (8 + 56) + (8 + 40))); Fourcc("hdrl");
            // AVIH, 56 bytes
            Fourcc("avih"); _w.Write(56);
            // This is integer division: 30 fps gives 33333 and 25 fps gives 40000.
            _w.Write(1000000 / _fps);          // microseconds per frame
            _maxRateAt = _file.Position; _w.Write(0); // max byte/s: patched on Dispose
            _w.Write(0);                       // padding
            _w.Write(0x10);                    // AVIF_HASINDEX
            _framesAt = _file.Position; _w.Write(0); // frame count: patched on Dispose
            _w.Write(0);
            _w.Write(1);                       // a single stream
            _bufferAt = _file.Position; _w.Write(0);  // largest chunk: patched on Dispose
            _w.Write(_width); _w.Write(_height);
            for (int i = 0; i < 4; i++) _w.Write(0);
            // LIST strl / STRH vids MJPG
            Fourcc("LIST"); _w.Write(4 + (8 + 56) + (8 + 40)); Fourcc("strl");
            Fourcc("strh"); _w.Write(56);
            Fourcc("vids"); Fourcc("MJPG");
            _w.Write(0);                       // flag
            _w.Write((short)0); _w.Write((short)0); // priority, language
            _w.Write(0);                       // initial frames
            _w.Write(1); _w.Write(_fps);       // scale/rate: rate/scale = fps
            _w.Write(0);                       // start
            _lengthAt = _file.Position; _w.Write(0); // duration in frames
            _w.Write(0);                       // suggested buffer size
            _w.Write(-1);                      // quality
            _w.Write(0);                       // sample size: variable (each frame its size)
            _w.Write((short)0); _w.Write((short)0); _w.Write((short)_width); _w.Write((short)_height);
            // STRF BITMAPINFOHEADER 40 bytes
            Fourcc("strf"); _w.Write(40);
            _w.Write(40);                      // biSize
            _w.Write(_width);                  // biWidth
            _w.Write(_height);                 // biHeight
            _w.Write((short)1);                // planes
            _w.Write((short)24);               // biBitCount: the true depth of a JPEG frame
            Fourcc("MJPG");                   // biCompression of the encoded frame
            // For 1920x1080 this is 6220800 bytes.
            _w.Write(_width * _height * 3);    // biSizeImage: uncompressed upper bound
            _w.Write(0); _w.Write(0); _w.Write(0); _w.Write(0);
            // LIST movi (video frames from the following byte)
            Fourcc("LIST"); _moviSizeAt = _file.Position; _w.Write(0);
            // The position is taken before "movi", so both the list size and the idx1 offsets
            // include the tag.
            _moviStart = _file.Position;
            Fourcc("movi");
        }

        public void Dispose()
        {
            if (_w == null) return;
            try
            {
                // The movi list ends here. It must be read before idx1 is appended after it.
                long moviEnd = _file.Position;
                // Idx1: a 16-byte index per chunk, with offsets relative to the start of movi.
                Fourcc("idx1"); _w.Write(_offsets.Count * 16);
                for (int i = 0; i < _offsets.Count; i++)
                {
                    Fourcc("00dc");
                    _w.Write(0x10);            // AVIIF_KEYFRAME: each MJPEG frame is intra
                    _w.Write((int)_offsets[i]);
                    _w.Write(_sizes[i]);
                }
                long end = _file.Position;
                int n = _offsets.Count;
                // Whole seconds only: 45 frames at 30 fps gives 1. Fewer than fps frames, or no
                // frames, would give 0, which the next line raises to 1 to avoid dividing by zero.
                long secondsTotal = n > 0 ? n / _fps : 1;
                if (secondsTotal < 1) secondsTotal = 1;
                // The RIFF size excludes the "RIFF" tag and the size field itself. Because
                // _riffSizeAt is 4, this equals the file length minus 8.
                Patch(_riffSizeAt, (int)(end - _riffSizeAt - 4));
                Patch(_moviSizeAt, (int)(moviEnd - _moviStart));
                Patch(_framesAt, n);
                Patch(_lengthAt, n);
                Patch(_bufferAt, _largest);
                // moviEnd counts from the start of the file, so header bytes are included in this
                // bytes-per-second figure.
                Patch(_maxRateAt, (int)(moviEnd / secondsTotal));
                // The patches leave the position inside the header, so move back to the end before
                // flushing.
                _file.Seek(0, SeekOrigin.End);
                _w.Flush();
            }
            catch (Exception ex) { Log.Warn("VideoWriter: chiusura: " + ex.Message); }
            try { _w.Dispose(); } catch { }
            // Nulling both fields makes a second Dispose a no-op, makes Add and Repeat return
            // false, and makes Bytes report 0.
            _w = null;
            _file = null;
        }

        // The file, with this chunk and the idx1 that Dispose appends, must stay within the
        // signed 32-bit sizes and offsets of AVI 1.0.
        private bool Fits(int length)
        {
            long after = _file.Position + 8 + length + (length & 1) + 8 + (_offsets.Count + 1) * 16L;
            return after <= int.MaxValue;
        }

        private void Patch(long at, int value)
        {
            _file.Seek(at, SeekOrigin.Begin);
            _w.Write(value);
        }

        private void Fourcc(string code)
        {
            _w.Write((byte)code[0]); _w.Write((byte)code[1]);
            _w.Write((byte)code[2]); _w.Write((byte)code[3]);
        }
    }
}
