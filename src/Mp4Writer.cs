using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace RoCaptain
{
    /// <summary>
    /// Writes frames to an H.264 .mp4 that ordinary players open. The encoding is ffmpeg's: each
    /// frame goes to it raw through its standard input, and it writes the file.
    /// </summary>
    class Mp4Writer : IDisposable
    {
        readonly Process ffmpeg;
        readonly Stream input;
        readonly string path;
        readonly byte[] row;
        readonly StringBuilder errors = new StringBuilder();
        bool finished;

        public Mp4Writer(string path, int width, int height, int fps, int bitrate)
        {
            this.path = path;
            row = new byte[width * 4];
            // yuv420p is the pixel layout every player can decode; +faststart puts the index at
            // the front so a file starts playing before it is fully read.
            var start = new ProcessStartInfo("ffmpeg",
                "-hide_banner -nostats -loglevel error -y -f rawvideo -pix_fmt bgr0 -s " + width + "x" + height + " -r " + fps +
                " -i - -c:v libx264 -pix_fmt yuv420p -b:v " + bitrate + " -movflags +faststart \"" + path + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };
            try { ffmpeg = Process.Start(start); }
            catch (Win32Exception) { throw new Exception("ffmpeg couldn't be started. Install ffmpeg and make sure it is on the PATH."); }
            // ffmpeg's complaints are read as they come, so a full pipe never stalls it.
            ffmpeg.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            ffmpeg.BeginErrorReadLine();
            input = ffmpeg.StandardInput.BaseStream;
        }

        /// <summary>Sends one frame, which must be of the size given at the start.</summary>
        public void Write(Bitmap frame)
        {
            var data = frame.LockBits(new Rectangle(0, 0, frame.Width, frame.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
            try
            {
                // Rows are copied one by one, since the stride may carry padding.
                for (int y = 0; y < frame.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    input.Write(row, 0, row.Length);
                }
            }
            finally { frame.UnlockBits(data); }
        }

        /// <summary>Ends the input and waits for ffmpeg to finish the file.</summary>
        public void Finish()
        {
            input.Close();
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0)
                lock (errors) throw new Exception("ffmpeg couldn't make the video: " + errors.ToString().Trim());
            finished = true;
        }

        /// <summary>A writer left without Finish stops ffmpeg and removes the half-made file.</summary>
        public void Dispose()
        {
            if (!finished)
            {
                try { ffmpeg.Kill(); ffmpeg.WaitForExit(5000); } catch { }
                try { File.Delete(path); } catch { }
            }
            ffmpeg.Dispose();
        }
    }
}
