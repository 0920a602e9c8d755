// Stand-in for AForge.NET's AForge.Video.FFMPEG.dll (2.2.5), a Windows-only wrapper of native ffmpeg DLLs that
// can't be had here. Written from the CalteLor callers: VideoFileWriter hands each frame as raw BGR24 through a pipe
// to Debian's `ffmpeg`, which encodes it (VideoCodec.MPEG4 -> mpeg4) into a real video file such as an .avi.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace AForge.Video.FFMPEG
{
    /// <summary>
    /// This stub's enum has only MPEG4, unlike AForge, whose VideoCodec also offers Default, WMV1,
    /// WMV2, FLV1, Raw and others.
    /// </summary>
    public enum VideoCodec { MPEG4 }

    public class VideoFileWriter
    {
        Process ffmpeg;
        Stream input;
        int width, height;

        public void Open(string fileName, int width, int height, int frameRate, VideoCodec codec, int bitRate)
        {
            // A second Open while a file is open throws here, unlike AForge, which closes the
            // previous file first.
            if (ffmpeg != null) throw new InvalidOperationException("A video file was already opened.");
            if (Path.DirectorySeparatorChar == '/') fileName = fileName.Replace('\\', '/'); // ffmpeg does not see MONO_IOMAP
            if (width < 1 || height < 1 || width % 2 != 0 || height % 2 != 0) throw new ArgumentException("Video file resolution must be a multiple of two.");
            var start = new ProcessStartInfo("ffmpeg", string.Format(
                "-loglevel error -y -f rawvideo -pix_fmt bgr24 -s {0}x{1} -r {2} -i - -c:v {3} -b:v {4} -pix_fmt yuv420p \"{5}\"",
                width, height, frameRate, codec.ToString().ToLowerInvariant(), bitRate, fileName))
            { UseShellExecute = false, RedirectStandardInput = true };
            ffmpeg = Process.Start(start);
            input = ffmpeg.StandardInput.BaseStream;
            this.width = width;
            this.height = height;
        }

        public void WriteVideoFrame(Bitmap frame)
        {
            if (ffmpeg == null) throw new IOException("A video file was not opened yet.");
            if (frame.Width != width || frame.Height != height) throw new ArgumentException("Bitmap size must be of the same as video size, which was specified on opening video file.");
            using (var bgr = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(bgr)) g.DrawImage(frame, 0, 0, width, height);
                BitmapData data = bgr.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var row = new byte[width * 3];
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                        input.Write(row, 0, row.Length);
                    }
                }
                finally { bgr.UnlockBits(data); }
            }
        }

        public void Close()
        {
            if (ffmpeg == null) return;
            input.Close();
            ffmpeg.WaitForExit();
            int exitCode = ffmpeg.ExitCode;
            ffmpeg.Dispose();
            ffmpeg = null;
            if (exitCode != 0) throw new IOException("ffmpeg could not write the video file (exit code " + exitCode + ").");
        }
    }
}
