// Stand-in for XIMEA's xiApi.NET.dll (class xiCam), which needs the XIMEA driver and a XIMEA camera, neither of which
// can be had here. Written from the CalteLor callers: OpenDevice opens only when the device-state file attaches
// camera=ximea (else it throws, as xiApi does); GetImage fills the bitmap with a real frame (../CameraFrames.cs).
// Parameters: exposure (µs), gain (dB), downsampling, acq_timing_mode/framerate, imgdataformat, width, height,
// gpi_level (reads camera.line1), gpo_mode (writes camera.line2); ranges as "<name>:min"/"<name>:max".
using System;
using System.Diagnostics;
using System.Drawing;
using StubDevices;

namespace xiApi.NET
{
    public class xiCam
    {
        bool open, acquiring;
        int maxW, maxH, step, fpsMax, downsampling = 1, width, height, exposure = 1000, gain, timingMode, framerate;
        readonly Stopwatch clock = new Stopwatch();
        long next;

        public void OpenDevice(int index)
        {
            if (index != 0 || !CameraFrames.Attached("ximea")) throw new InvalidOperationException("xiOpenDevice: no XIMEA device " + index);
            maxW = width = CameraFrames.Int("camera.width", 640);
            maxH = height = CameraFrames.Int("camera.height", 480);
            step = CameraFrames.Int("camera.step", 16);
            framerate = fpsMax = CameraFrames.Int("camera.fps", 100);
            open = true;
        }

        public void CloseDevice()
        {
            acquiring = open = false;
        }

        public void StartAcquisition()
        {
            Check();
            acquiring = true;
            next = 0;
            clock.Restart();
        }

        public void StopAcquisition()
        {
            acquiring = false;
        }

        /// <summary>Waits for the next frame and writes it into bmp (its size, 8 bit grey or 24/32 bit BGR).</summary>
        public void GetImage(Bitmap bmp, int timeout)
        {
            Check();
            if (!acquiring) throw new InvalidOperationException("xiGetImage: acquisition not started");
            double fps = timingMode == 1 ? framerate : fpsMax;
            if (1000.0 / fps > timeout) throw new TimeoutException("xiGetImage: timeout");
            long n = CameraFrames.WaitFrame(clock, ref next, fps);
            CameraFrames.Fill(bmp, n, exposure / 1000.0 * Math.Pow(10, gain / 20.0));
        }

        public void SetParam(string name, int value)
        {
            Check();
            switch (name)
            {
                case "exposure": exposure = Range(name, value, 20, 1000000); break;
                case "gain": gain = Range(name, value, 0, 24); break;
                case "downsampling":
                    downsampling = Range(name, value, 1, 2);
                    width = maxW / downsampling; height = maxH / downsampling;
                    break;
                case "acq_timing_mode": timingMode = Range(name, value, 0, 1); break;
                case "framerate": framerate = Range(name, value, 1, fpsMax); break;
                case "imgdataformat": break; // GetImage writes the format of the bitmap it is given
                case "width": width = Range(name, value, step, maxW / downsampling); break;
                case "height": height = Range(name, value, step, maxH / downsampling); break;
                case "gpo_mode": CameraFrames.SetLine(2, value != 0); break;
                case "buffer_policy": case "gpi_mode": break;
                default: throw new ArgumentException("xiSetParam: unknown parameter " + name);
            }
        }

        public void GetParam(string name, out int value)
        {
            Check();
            switch (name)
            {
                case "width": value = width; break;
                case "width:min": value = step; break;
                case "width:max": value = maxW / downsampling; break;
                case "height": value = height; break;
                case "height:min": value = step; break;
                case "height:max": value = maxH / downsampling; break;
                case "gain:max": value = 24; break;
                case "exposure:min": value = 20; break;
                case "iscolor": value = CameraFrames.IsColor ? 1 : 0; break;
                case "framerate:max": value = fpsMax; break;
                case "downsampling:max": value = 2; break;
                case "gpi_level": value = CameraFrames.Line(1) ? 1 : 0; break;
                default: throw new ArgumentException("xiGetParam: unknown parameter " + name);
            }
        }

        public void GetParam(string name, out float value)
        {
            int i;
            GetParam(name, out i);
            value = i;
        }

        public void GetParam(string name, out string value)
        {
            Check();
            if (name != "device_sn") throw new ArgumentException("xiGetParam: unknown parameter " + name);
            value = CameraFrames.Serial;
        }

        void Check()
        {
            if (!open) throw new InvalidOperationException("xiApi: device not open");
        }

        static int Range(string name, int value, int min, int max)
        {
            if (value < min || value > max) throw new ArgumentOutOfRangeException(name, value, "xiSetParam: out of range " + min + ".." + max);
            return value;
        }
    }
}
