// Stand-in for the enumerations and value types of IDS's uEye .NET API (see Camera.cs) that CalteLor uses.
namespace uEye.Defines
{
    public enum Status { Success = 0, NoSuccess = -1 }

    public enum ExtendedRangeMode { Off = 0, On = 1 }

    [System.Flags]
    public enum SubsamplingMode { Disable = 0, Vertical2X = 1, Horizontal2X = 2 }

    public enum ColorMode { Mono8, BGR8Packed }
}

namespace uEye.Defines.IO
{
    public enum GPIO { GPIO1 = 1, GPIO2 = 2 }

    public enum GPIOConfiguration { Input, Output }

    public enum State { Off = 0, On = 1 }
}

namespace uEye.Types
{
    public struct CameraInfo
    {
        public string SerialNumber;
    }

    public struct Range<T>
    {
        public Range(T maximum) { Maximum = maximum; }

        public T Maximum { get; private set; }
    }
}
