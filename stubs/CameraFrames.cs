// Shared by the camera stand-ins (stubs/xiApi.NET, stubs/Basler.Pylon, stubs/uEye): the attached camera's settings
// from the device-state file (DeviceFile.cs) and its frames: a moving pattern with the frame number drawn in,
// rendered at the asked size and pixel format, at the asked frame rate. No camera can be attached to this machine.
// Keys (STUB_DEVICE_FILE): camera=ximea|basler|ids, camera.serial, camera.model, camera.width/height (sensor size,
// default 640x480), camera.step (ROI increment and minimum, 16), camera.iscolor=0|1, camera.fps (free-run = maximum
// rate, 100), camera.line1 (trigger input), camera.line2 (ready output, written), camera.line3 (signal input).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace StubDevices
{
    internal static class CameraFrames
    {
        public static bool Attached(string kind) { return kind.Equals(DeviceFile.Get("camera"), StringComparison.OrdinalIgnoreCase); }

        public static int Int(string key, int def)
        {
            int v;
            return int.TryParse(DeviceFile.Get(key), out v) ? v : def;
        }

        public static string Serial { get { return DeviceFile.Get("camera.serial") ?? "00000000"; } }

        public static bool IsColor { get { return Int("camera.iscolor", 0) == 1; } }

        public static string Model(string kind) { return DeviceFile.Get("camera.model") ?? "StandIn-" + kind + (IsColor ? "c" : "m"); }

        public static bool Line(int n) { return Int("camera.line" + n, 0) != 0; }

        public static void SetLine(int n, bool on) { DeviceFile.Set("camera.line" + n, on ? "1" : "0"); }

        /// <summary>Waits for the next frame of a camera running at fps since clock started; returns its frame number
        /// (frames the reader was too slow for are dropped, as a camera does).</summary>
        public static long WaitFrame(Stopwatch clock, ref long next, double fps)
        {
            double periodMs = 1000.0 / Math.Max(fps, 0.1);
            long due = (long)Math.Max(next, Math.Floor(clock.Elapsed.TotalMilliseconds / periodMs));
            int wait = (int)(due * periodMs - clock.Elapsed.TotalMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
            next = due + 1;
            return due;
        }

        /// <summary>Renders frame n into the bitmap in the bitmap's own format (8 bit grey with a grey palette, 24 or 32 bit BGR).</summary>
        public static void Fill(Bitmap bmp, long n, double brightness)
        {
            if (bmp.PixelFormat == PixelFormat.Format8bppIndexed)
            {
                ColorPalette pal = bmp.Palette;
                for (int i = 0; i < pal.Entries.Length; i++) pal.Entries[i] = Color.FromArgb(i, i, i);
                bmp.Palette = pal;
            }
            int bpp = Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.WriteOnly, bmp.PixelFormat);
            try { Render(data.Scan0, data.Stride, bmp.Width, bmp.Height, bpp, n, brightness); }
            finally { bmp.UnlockBits(data); }
        }

        // 3x5 digits, one row of three bits each
        static readonly int[] digits = { 0x7B6F, 0x2C97, 0x73E7, 0x73CF, 0x5BC9, 0x79CF, 0x79EF, 0x7249, 0x7BEF, 0x7BCF };

        /// <summary>Writes frame n (bpp bytes a pixel: 1 grey, 3 BGR, 4 BGRA) into the rows at dst; the number at the bottom left.</summary>
        public static void Render(IntPtr dst, int stride, int width, int height, int bpp, long n, double brightness)
        {
            string text = n.ToString();
            int scale = Math.Max(2, height / 60), textW = (text.Length * 4 + 1) * scale, textH = 7 * scale;
            var row = new byte[width * bpp];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int v = (int)(((x + y + 4 * n) & 255) * brightness);
                    if (v > 255) v = 255;
                    int b = v, g = (x * 255) / Math.Max(1, width - 1), r = 255 - v;
                    if (x < textW && y >= height - textH)
                    {
                        int cx = x / scale - 1, cy = (y - height + textH) / scale - 1, d = cx / 4, col = cx % 4;
                        bool on = cx >= 0 && cy >= 0 && cy < 5 && col < 3 && d < text.Length
                            && (digits[text[d] - '0'] >> ((4 - cy) * 3 + (2 - col)) & 1) == 1;
                        v = b = g = r = on ? 0 : 255;
                    }
                    int o = x * bpp;
                    if (bpp == 1) row[o] = (byte)v;
                    else { row[o] = (byte)b; row[o + 1] = (byte)g; row[o + 2] = (byte)r; if (bpp == 4) row[o + 3] = 255; }
                }
                Marshal.Copy(row, 0, dst + y * stride, row.Length);
            }
        }
    }
}
