// Stand-in for Basler's pylon .NET API (Basler.Pylon.dll), which needs the pylon runtime and a Basler camera, neither
// of which can be had here. Written from the CalteLor callers: Camera.Open opens only when the device-state file
// attaches camera=basler (else it throws, as pylon does); the stream grabber raises ImageGrabbed from its grab thread
// at the asked frame rate; PixelDataConverter writes the frame (../CameraFrames.cs) in its output format.
// Parameters: Width/Height (sensor size camera.width/height, increment camera.step), ExposureTime (µs), Gain (dB),
// AcquisitionFrameRate(Enable) (free-run camera.fps), PixelFormat Mono8/BayerBG8 (colour only if camera.iscolor=1),
// LineStatus of the selected Line1/2/3 (camera.line1..3), UserOutputValue writes camera.line2, DeviceSerialNumber,
// DeviceModelName (camera.serial, camera.model).
using System;
using System.Diagnostics;
using System.Threading;
using StubDevices;

namespace Basler.Pylon
{
    public class Camera
    {
        internal bool open;
        internal long width, height, maxW, maxH, step;
        internal double exposure = 1000, gain, frameRate, maxRate;
        internal bool frameRateEnable, color;
        internal string lineSelector = "Line1";
        readonly StreamGrabberImpl grabber;

        public Camera()
        {
            Parameters = new ParameterCollection(this);
            grabber = new StreamGrabberImpl(this);
        }

        public ParameterCollection Parameters { get; private set; }

        public IStreamGrabber StreamGrabber { get { return grabber; } }

        public void Open()
        {
            if (!CameraFrames.Attached("basler")) throw new InvalidOperationException("No device is available or no device contains the provided device info properties.");
            maxW = width = CameraFrames.Int("camera.width", 640);
            maxH = height = CameraFrames.Int("camera.height", 480);
            step = CameraFrames.Int("camera.step", 16);
            frameRate = maxRate = CameraFrames.Int("camera.fps", 100);
            open = true;
        }

        public void Close()
        {
            grabber.Stop();
            open = false;
        }

        internal void Check()
        {
            if (!open) throw new InvalidOperationException("The camera is not open.");
        }

        internal double Brightness { get { return exposure / 1000.0 * Math.Pow(10, gain / 20.0); } }

        internal double Rate { get { return frameRateEnable ? Math.Min(frameRate, maxRate) : maxRate; } }
    }

    public enum GrabStrategy { OneByOne }

    public enum GrabLoop { ProvidedByStreamGrabber }

    public enum PixelType { Mono8, BGR8packed, BayerBG8 }

    public interface IStreamGrabber
    {
        event EventHandler<ImageGrabbedEventArgs> ImageGrabbed;
        void Start(GrabStrategy strategy, GrabLoop loop);
        void Stop();
    }

    class StreamGrabberImpl : IStreamGrabber
    {
        readonly Camera cam;
        Thread thread;
        volatile bool grabbing;

        public StreamGrabberImpl(Camera cam) { this.cam = cam; }

        public event EventHandler<ImageGrabbedEventArgs> ImageGrabbed;

        public void Start(GrabStrategy strategy, GrabLoop loop)
        {
            cam.Check();
            if (grabbing) throw new InvalidOperationException("The stream grabber is already grabbing.");
            grabbing = true;
            thread = new Thread(Grab) { IsBackground = true, Name = "pylon grab loop" };
            thread.Start();
        }

        public void Stop()
        {
            grabbing = false;
            if (thread != null && thread != Thread.CurrentThread) thread.Join();
            thread = null;
        }

        void Grab()
        {
            var clock = Stopwatch.StartNew();
            long next = 0;
            while (grabbing)
            {
                long n = CameraFrames.WaitFrame(clock, ref next, cam.Rate);
                if (!grabbing) break;
                var result = new GrabResult((int)cam.width, (int)cam.height, cam.color ? PixelType.BayerBG8 : PixelType.Mono8, n, cam.Brightness);
                var handler = ImageGrabbed;
                if (handler != null) handler(this, new ImageGrabbedEventArgs(result));
            }
        }
    }

    public interface IImage
    {
    }

    public interface IGrabResult : IImage, IDisposable
    {
        bool GrabSucceeded { get; }
    }

    /// <summary>A grabbed frame: its size, format and number; the converter renders its pixels.</summary>
    class GrabResult : IGrabResult
    {
        public GrabResult(int width, int height, PixelType type, long frame, double brightness)
        {
            Width = width; Height = height; PixelTypeValue = type; Frame = frame; Brightness = brightness;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public PixelType PixelTypeValue { get; private set; }
        public long Frame { get; private set; }
        public double Brightness { get; private set; }
        public bool GrabSucceeded { get { return true; } } // the stand-in delivers every frame whole

        public void Dispose() { }
    }

    public class ImageGrabbedEventArgs : EventArgs
    {
        public ImageGrabbedEventArgs(IGrabResult result) { GrabResult = result; }

        public IGrabResult GrabResult { get; private set; }
    }

    public class PixelDataConverter
    {
        public PixelType OutputPixelFormat { get; set; } = PixelType.BGR8packed;

        /// <summary>Writes the image into the buffer in OutputPixelFormat, bufferSize / Height bytes a row.</summary>
        public void Convert(IntPtr buffer, long bufferSize, IImage image)
        {
            var frame = (GrabResult)image;
            int bpp = OutputPixelFormat == PixelType.Mono8 ? 1 : 3;
            int stride = (int)(bufferSize / frame.Height);
            if (stride < frame.Width * bpp) throw new ArgumentException("The buffer is too small for the converted image.", "bufferSize");
            CameraFrames.Render(buffer, stride, frame.Width, frame.Height, bpp, frame.Frame, frame.Brightness);
        }
    }
}
