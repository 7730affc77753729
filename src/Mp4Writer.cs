using System;
using System.Drawing;

namespace RoCaptain
{
    /// <summary>Writes frames to an H.264 .mp4. Filled by the issue on Art and Mp4Writer.</summary>
    class Mp4Writer : IDisposable
    {
        public Mp4Writer(string path, int width, int height, int fps, int bitrate) { throw new NotImplementedException(); }
        public void Write(Bitmap frame) { throw new NotImplementedException(); }
        public void Finish() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
