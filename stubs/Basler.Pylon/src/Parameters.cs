// Stand-in for the parameter part of Basler's pylon .NET API (see Camera.cs): the parameter names CalteLor uses
// (PLCamera) and the typed parameters of Camera.Parameters, each reading and writing the stand-in camera's state.
using System;
using StubDevices;

namespace Basler.Pylon
{
    public class IntegerName { internal readonly string Name; public IntegerName(string name) { Name = name; } }
    public class FloatName { internal readonly string Name; public FloatName(string name) { Name = name; } }
    public class BooleanName { internal readonly string Name; public BooleanName(string name) { Name = name; } }
    public class StringName { internal readonly string Name; public StringName(string name) { Name = name; } }
    public class EnumName { internal readonly string Name; public EnumName(string name) { Name = name; } }

    public static class PLCamera
    {
        public static readonly IntegerName Width = new IntegerName("Width"), Height = new IntegerName("Height");
        public static readonly FloatName ExposureTime = new FloatName("ExposureTime"), Gain = new FloatName("Gain"),
            AcquisitionFrameRate = new FloatName("AcquisitionFrameRate");
        public static readonly BooleanName AcquisitionFrameRateEnable = new BooleanName("AcquisitionFrameRateEnable"),
            UserOutputValue = new BooleanName("UserOutputValue"), LineStatus = new BooleanName("LineStatus");
        public static readonly StringName DeviceSerialNumber = new StringName("DeviceSerialNumber"), DeviceModelName = new StringName("DeviceModelName");
        public static readonly EnumName LineSelector = new EnumName("LineSelector"), LineSource = new EnumName("LineSource"),
            LineMode = new EnumName("LineMode"), SensorReadoutMode = new EnumName("SensorReadoutMode"), UserOutputSelector = new EnumName("UserOutputSelector");
        public static readonly AcquisitionModeEnum AcquisitionMode = new AcquisitionModeEnum();
        public static readonly PixelFormatEnum PixelFormat = new PixelFormatEnum();

        public class AcquisitionModeEnum : EnumName { public readonly string Continuous = "Continuous"; public AcquisitionModeEnum() : base("AcquisitionMode") { } }
        public class PixelFormatEnum : EnumName { public readonly string Mono8 = "Mono8", BayerBG8 = "BayerBG8"; public PixelFormatEnum() : base("PixelFormat") { } }
    }

    public class ParameterCollection
    {
        readonly Camera cam;
        internal ParameterCollection(Camera cam) { this.cam = cam; }

        public IntegerParameter this[IntegerName name] { get { return new IntegerParameter(cam, name.Name); } }
        public FloatParameter this[FloatName name] { get { return new FloatParameter(cam, name.Name); } }
        public BooleanParameter this[BooleanName name] { get { return new BooleanParameter(cam, name.Name); } }
        public StringParameter this[StringName name] { get { return new StringParameter(cam, name.Name); } }
        public EnumParameter this[EnumName name] { get { return new EnumParameter(cam, name.Name); } }
    }

    public abstract class Parameter
    {
        internal readonly Camera cam;
        internal readonly string name;
        internal Parameter(Camera cam, string name) { cam.Check(); this.cam = cam; this.name = name; }

        internal Exception OutOfRange(object value) { return new ArgumentOutOfRangeException(name, value, "Value out of range or not a valid increment."); }
    }

    public sealed class IntegerParameter : Parameter
    {
        internal IntegerParameter(Camera cam, string name) : base(cam, name) { }

        bool IsWidth { get { return name == "Width"; } }
        /// <summary>
        /// The minimum here is just the increment, and the maximum is the size the device-state
        /// file gave at Open; pylon reports the camera model's own limits.
        /// </summary>
        public long GetMinimum() { return cam.step; }
        public long GetMaximum() { return IsWidth ? cam.maxW : cam.maxH; }
        public long GetIncrement() { return cam.step; }
        public long GetValue() { return IsWidth ? cam.width : cam.height; }

        public void SetValue(long value)
        {
            if (value < GetMinimum() || value > GetMaximum() || value % cam.step != 0) throw OutOfRange(value);
            if (IsWidth) cam.width = value; else cam.height = value;
        }
    }

    public sealed class FloatParameter : Parameter
    {
        internal FloatParameter(Camera cam, string name) : base(cam, name) { }

        /// <summary>
        /// In this stub the exposure and gain limits are fixed numbers, and the frame rate runs
        /// from 1 to the file's camera.fps; pylon reads each limit from the camera.
        /// </summary>
        public double GetMinimum() { return name == "ExposureTime" ? 20 : name == "Gain" ? 0 : 1; }
        public double GetMaximum() { return name == "ExposureTime" ? 1000000 : name == "Gain" ? 24 : cam.maxRate; }

        public void SetValue(double value)
        {
            if (value < GetMinimum() || value > GetMaximum()) throw OutOfRange(value);
            if (name == "ExposureTime") cam.exposure = value;
            else if (name == "Gain") cam.gain = value;
            else cam.frameRate = value;
        }
    }

    public sealed class BooleanParameter : Parameter
    {
        internal BooleanParameter(Camera cam, string name) : base(cam, name) { }

        public bool GetValue()
        {
            if (name == "LineStatus") return CameraFrames.Line(cam.lineSelector[cam.lineSelector.Length - 1] - '0');
            return name == "AcquisitionFrameRateEnable" ? cam.frameRateEnable : CameraFrames.Line(2);
        }

        public void SetValue(bool value)
        {
            if (name == "AcquisitionFrameRateEnable") cam.frameRateEnable = value;
            else if (name == "UserOutputValue") CameraFrames.SetLine(2, value);
            else throw new InvalidOperationException(name + " is read-only.");
        }
    }

    public sealed class StringParameter : Parameter
    {
        internal StringParameter(Camera cam, string name) : base(cam, name) { }

        public string GetValue() { return name == "DeviceSerialNumber" ? CameraFrames.Serial : CameraFrames.Model("basler"); }
    }

    public sealed class EnumParameter : Parameter
    {
        internal EnumParameter(Camera cam, string name) : base(cam, name) { }

        /// <summary>
        /// Only BayerBG8 on a mono camera gives false here; any other value SetValue doesn't know
        /// throws, whereas pylon's TrySetValue returns false for a value it cannot set.
        /// </summary>
        public bool TrySetValue(string value)
        {
            if (name == "PixelFormat" && value == "BayerBG8" && !CameraFrames.IsColor) return false;
            SetValue(value);
            return true;
        }

        public void SetValue(string value)
        {
            switch (name + "=" + value)
            {
                case "LineSelector=Line1": case "LineSelector=Line2": case "LineSelector=Line3": cam.lineSelector = value; break;
                case "PixelFormat=Mono8": cam.color = false; break;
                case "PixelFormat=BayerBG8": if (!CameraFrames.IsColor) throw OutOfRange(value); cam.color = true; break;
                case "LineSource=UserOutput1": case "LineMode=Input": case "SensorReadoutMode=Fast":
                case "UserOutputSelector=UserOutput1": case "AcquisitionMode=Continuous": break;
                default: throw OutOfRange(value);
            }
        }
    }
}
