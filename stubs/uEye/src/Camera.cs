// Stand-in for IDS's uEye .NET API (uEyeDotNet.dll), which needs the IDS driver and a uEye camera, neither of which
// can be had here. Written from the CalteLor callers; every method returns a Status, as the real one does.
// Init succeeds only when the device-state file attaches camera=ids (else NoSuccess and GetCameraInfo leaves the
// serial number null); Acquisition.Capture raises EventFrame from a capture thread at the frame rate asked (free-run
// camera.fps); Memory.CopyToArray gives the active frame (../CameraFrames.cs) at the AOI size in the colour mode
// (Mono8, or BGR8 on a colour camera). Exposure in ms (maximum 1000/frame rate), hardware gain 0..100,
// subsampling 2x halves the sensor size (camera.width/height, increment camera.step). IO: Trigger.GetStatus reads
// camera.line1, GPIO1 is camera.line2 (ready output, written), GPIO2 is camera.line3 (signal input).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using StubDevices;
using uEye.Defines;

namespace uEye
{
    public class Camera
    {
        bool open, color;
        int maxW, maxH, step, sub = 1, gain, memId;
        double exposure = 1, fps, maxFps;
        Rectangle aoi;
        Thread thread;
        volatile bool capturing;
        long frame = -1;

        public Camera()
        {
            Timing = new TimingPart(this);
            Gain = new GainPart(this);
            Size = new SizePart(this);
            Information = new InformationPart(this);
            Memory = new MemoryPart(this);
            IO = new IOPart(this);
            PixelFormat = new PixelFormatPart(this);
            Trigger = new TriggerPart(this);
            Acquisition = new AcquisitionPart(this);
        }

        public event EventHandler EventFrame;

        public TimingPart Timing { get; private set; }
        public GainPart Gain { get; private set; }
        public SizePart Size { get; private set; }
        public InformationPart Information { get; private set; }
        public MemoryPart Memory { get; private set; }
        public IOPart IO { get; private set; }
        public PixelFormatPart PixelFormat { get; private set; }
        public TriggerPart Trigger { get; private set; }
        public AcquisitionPart Acquisition { get; private set; }

        public Status Init()
        {
            if (!CameraFrames.Attached("ids")) return Status.NoSuccess;
            maxW = CameraFrames.Int("camera.width", 640);
            maxH = CameraFrames.Int("camera.height", 480);
            step = CameraFrames.Int("camera.step", 16);
            fps = maxFps = CameraFrames.Int("camera.fps", 100);
            color = CameraFrames.IsColor;
            aoi = new Rectangle(0, 0, maxW, maxH);
            return Ok(open = true);
        }

        public Status Exit()
        {
            Acquisition.Stop();
            // memId is kept, so after a new Init the old image memory still counts as allocated
            // and Capture works without Allocate. A real uEye exit releases the image memory.
            open = false;
            return Status.Success;
        }

        static Status Ok(bool done) { return done ? Status.Success : Status.NoSuccess; }

        void Capture()
        {
            var clock = Stopwatch.StartNew();
            long next = 0;
            while (capturing)
            {
                long n = CameraFrames.WaitFrame(clock, ref next, fps);
                if (!capturing) break;
                Interlocked.Exchange(ref frame, n);
                var handler = EventFrame;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        public class Part
        {
            internal readonly Camera cam;
            internal Part(Camera cam) { this.cam = cam; }
        }

        public class TimingPart : Part
        {
            internal TimingPart(Camera cam) : base(cam) { Exposure = new ExposurePart(cam); Framerate = new FrameratePart(cam); PixelClock = new PixelClockPart(cam); }
            public ExposurePart Exposure { get; private set; }
            public FrameratePart Framerate { get; private set; }
            public PixelClockPart PixelClock { get; private set; }
        }

        public class ExposurePart : Part
        {
            internal ExposurePart(Camera cam) : base(cam) { }

            public Status Set(double ms)
            {
                double min, max, inc;
                GetRange(out min, out max, out inc);
                if (!cam.open || ms < min || ms > max) return Status.NoSuccess;
                cam.exposure = ms;
                return Status.Success;
            }

            public Status GetRange(out double min, out double max, out double increment)
            {
                // The minimum and increment are fixed here. On a real uEye camera they depend on
                // the sensor and the pixel clock.
                min = 0.02; increment = 0.01;
                max = Math.Round(1000.0 / cam.fps, 2);
                return Ok(cam.open);
            }
        }

        public class FrameratePart : Part
        {
            internal FrameratePart(Camera cam) : base(cam) { }

            /// <summary>Sets the frame rate; a rate above the maximum gives the maximum.</summary>
            public Status Set(double fps)
            {
                if (!cam.open || fps <= 0) return Status.NoSuccess;
                cam.fps = Math.Min(fps, cam.maxFps);
                return Status.Success;
            }

            public Status GetFrameRateRange(out uEye.Types.Range<double> range)
            {
                range = new uEye.Types.Range<double>(cam.maxFps);
                return Ok(cam.open);
            }
        }

        public class PixelClockPart : Part
        {
            internal PixelClockPart(Camera cam) : base(cam) { ExtendedRange = new ExtendedRangePart(cam); }
            public ExtendedRangePart ExtendedRange { get; private set; }
            /// <summary>
            /// Any positive value is accepted, and it changes nothing else. On a real uEye camera
            /// the pixel clock limits the frame rate and exposure ranges, but here they stay at
            /// camera.fps.
            /// </summary>
            public Status Set(int mhz) { return Ok(cam.open && mhz > 0); }
        }

        public class ExtendedRangePart : Part
        {
            internal ExtendedRangePart(Camera cam) : base(cam) { }
            /// <summary>
            /// The mode is ignored. On a real uEye camera the extended range allows exposures
            /// longer than one frame time, but here GetRange stays capped at 1000 divided by the
            /// frame rate.
            /// </summary>
            public Status Set(ExtendedRangeMode mode) { return Ok(cam.open); }
        }

        public class GainPart : Part
        {
            internal GainPart(Camera cam) : base(cam) { Hardware = new HardwarePart(cam); }
            public HardwarePart Hardware { get; private set; }
        }

        public class HardwarePart : Part
        {
            internal HardwarePart(Camera cam) : base(cam) { Scaled = new ScaledPart(cam); }
            public ScaledPart Scaled { get; private set; }
        }

        public class ScaledPart : Part
        {
            internal ScaledPart(Camera cam) : base(cam) { }

            public Status SetMaster(int gain)
            {
                if (!cam.open || gain < 0 || gain > 100) return Status.NoSuccess;
                cam.gain = gain;
                return Status.Success;
            }
        }

        public class SizePart : Part
        {
            internal SizePart(Camera cam) : base(cam) { Subsampling = new SubsamplingPart(cam); AOI = new AOIPart(cam); }
            public SubsamplingPart Subsampling { get; private set; }
            public AOIPart AOI { get; private set; }
        }

        public class SubsamplingPart : Part
        {
            internal SubsamplingPart(Camera cam) : base(cam) { }

            /// <summary>Disable, or Vertical2X | Horizontal2X: halves the image; the AOI becomes the whole (subsampled) sensor.</summary>
            public Status Set(SubsamplingMode mode)
            {
                if (!cam.open || (mode != SubsamplingMode.Disable && mode != (SubsamplingMode.Vertical2X | SubsamplingMode.Horizontal2X))) return Status.NoSuccess;
                cam.sub = mode == SubsamplingMode.Disable ? 1 : 2;
                cam.aoi = new Rectangle(0, 0, cam.maxW / cam.sub, cam.maxH / cam.sub);
                return Status.Success;
            }
        }

        public class AOIPart : Part
        {
            internal AOIPart(Camera cam) : base(cam) { }

            public Status Get(out Rectangle rect)
            {
                rect = cam.aoi;
                return Ok(cam.open);
            }

            public Status Set(Rectangle rect)
            {
                int minW, minH, maxW, maxH, incW, incH;
                GetSizeRange(out minW, out minH, out maxW, out maxH, out incW, out incH);
                if (!cam.open || rect.X < 0 || rect.Y < 0 || rect.Width < minW || rect.Height < minH || rect.Right > maxW || rect.Bottom > maxH
                    || rect.Width % incW != 0 || rect.Height % incH != 0) return Status.NoSuccess;
                cam.aoi = rect;
                return Status.Success;
            }

            public Status GetSizeRange(out int minWidth, out int minHeight, out int maxWidth, out int maxHeight, out int incWidth, out int incHeight)
            {
                minWidth = minHeight = incWidth = incHeight = cam.step;
                maxWidth = cam.maxW / cam.sub;
                maxHeight = cam.maxH / cam.sub;
                return Ok(cam.open);
            }
        }

        public class InformationPart : Part
        {
            internal InformationPart(Camera cam) : base(cam) { }

            public Status GetCameraInfo(out uEye.Types.CameraInfo info)
            {
                info = new uEye.Types.CameraInfo();
                if (!cam.open) return Status.NoSuccess;
                info.SerialNumber = CameraFrames.Serial;
                return Status.Success;
            }
        }

        public class MemoryPart : Part
        {
            internal MemoryPart(Camera cam) : base(cam) { }

            public Status Allocate()
            {
                if (!cam.open) return Status.NoSuccess;
                cam.memId = 1;
                return Status.Success;
            }

            /// <summary>The id of the image memory that holds the latest frame.</summary>
            public Status GetActive(out int memId)
            {
                memId = cam.memId;
                return Ok(cam.open && memId != 0);
            }

            /// <summary>A copy of the frame in memory memId: AOI size, rows of width x (1 grey | 3 BGR) bytes, no padding.</summary>
            public Status CopyToArray(int memId, out byte[] data)
            {
                data = null;
                long n = Interlocked.Read(ref cam.frame);
                if (!cam.open || memId != cam.memId || memId == 0 || n < 0) return Status.NoSuccess;
                int bpp = cam.color ? 3 : 1, width = cam.aoi.Width, height = cam.aoi.Height;
                data = new byte[width * bpp * height];
                GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
                try { CameraFrames.Render(pin.AddrOfPinnedObject(), width * bpp, width, height, bpp, n, cam.exposure * (1 + 3 * cam.gain / 100.0)); }
                finally { pin.Free(); }
                return Status.Success;
            }
        }

        public class IOPart : Part
        {
            internal IOPart(Camera cam) : base(cam) { Gpio = new GpioPart(cam); }
            public GpioPart Gpio { get; private set; }
        }

        public class GpioPart : Part
        {
            readonly Defines.IO.GPIOConfiguration[] config = new Defines.IO.GPIOConfiguration[3];
            internal GpioPart(Camera cam) : base(cam) { }

            public Status SetConfiguration(Defines.IO.GPIO gpio, Defines.IO.GPIOConfiguration configuration)
            {
                if (!cam.open) return Status.NoSuccess;
                config[(int)gpio] = configuration;
                return Status.Success;
            }

            /// <summary>Sets an output pin: GPIO1 writes camera.line2, GPIO2 camera.line3.</summary>
            public Status SetState(Defines.IO.GPIO gpio, Defines.IO.State state)
            {
                if (!cam.open || config[(int)gpio] != Defines.IO.GPIOConfiguration.Output) return Status.NoSuccess;
                CameraFrames.SetLine((int)gpio + 1, state == Defines.IO.State.On);
                return Status.Success;
            }

            public Status GetState(Defines.IO.GPIO gpio, out Defines.IO.State state)
            {
                state = cam.open && CameraFrames.Line((int)gpio + 1) ? Defines.IO.State.On : Defines.IO.State.Off;
                return Ok(cam.open);
            }
        }

        public class PixelFormatPart : Part
        {
            internal PixelFormatPart(Camera cam) : base(cam) { }

            public Status Set(ColorMode mode)
            {
                if (!cam.open || (mode == ColorMode.BGR8Packed && !CameraFrames.IsColor)) return Status.NoSuccess;
                cam.color = mode == ColorMode.BGR8Packed;
                return Status.Success;
            }
        }

        public class TriggerPart : Part
        {
            internal TriggerPart(Camera cam) : base(cam) { }

            /// <summary>The level of the trigger input (camera.line1).</summary>
            public Status GetStatus(out int level)
            {
                level = cam.open && CameraFrames.Line(1) ? 1 : 0;
                return Ok(cam.open);
            }
        }

        public class AcquisitionPart : Part
        {
            internal AcquisitionPart(Camera cam) : base(cam) { }

            public Status Capture()
            {
                if (!cam.open || cam.memId == 0 || cam.capturing) return Status.NoSuccess;
                cam.capturing = true;
                cam.thread = new Thread(cam.Capture) { IsBackground = true, Name = "uEye capture" };
                cam.thread.Start();
                return Status.Success;
            }

            public Status Stop()
            {
                cam.capturing = false;
                if (cam.thread != null && cam.thread != Thread.CurrentThread) cam.thread.Join();
                cam.thread = null;
                return Status.Success;
            }
        }
    }
}
