// Stand-in for Basler's pylon .NET API (Basler.Pylon), running on the simulated cameras: each is a GigE or USB
// camera whose friendly name and serial number are its name; it delivers Mono8 (.pgm) or RGB8packed (.ppm).
using System;
using System.Collections.Generic;
using System.Linq;
using CameraSimulation;

namespace Basler.Pylon
{
    public static class DeviceType
    {
        public const string GigE = "BaslerGigE";
    }

    public static class CameraInfoKey
    {
        public const string FriendlyName = "FriendlyName";
        public const string SerialNumber = "SerialNumber";
    }

    public interface ICameraInfo
    {
        string this[string key] { get; }
    }

    class CameraInfo : ICameraInfo
    {
        internal SimCamera Device;

        public string this[string key]
        {
            // Every key returns the simulated camera's name in this stub, so FriendlyName and
            // SerialNumber read the same; pylon returns the value stored under the key asked for.
            get { return Device.Name; }
        }
    }

    public static class CameraFinder
    {
        public static List<ICameraInfo> Enumerate()
        {
            return SimCamera.All().Select(c => (ICameraInfo)new CameraInfo { Device = c }).ToList();
        }

        public static List<ICameraInfo> Enumerate(string deviceType)
        {
            List<ICameraInfo> found = new List<ICameraInfo>();
            // Only DeviceType.GigE finds anything in this stub, and any other type string gives an
            // empty list; pylon lists the devices of whatever type is asked for.
            if (deviceType == DeviceType.GigE)
            {
                found.AddRange(SimCamera.All().Where(c => !c.IsUsb).Select(c => new CameraInfo { Device = c }));
            }
            return found;
        }
    }

    public class Camera : IDisposable
    {
        readonly SimCamera m_Device;
        internal readonly Dictionary<string, string> Enums = new Dictionary<string, string>();

        public Camera(ICameraInfo info)
        {
            m_Device = ((CameraInfo)info).Device;
            Parameters = new ParameterCollection(this);
            StreamGrabber = new StreamGrabber(this);
        }

        public ParameterCollection Parameters { get; private set; }
        public StreamGrabber StreamGrabber { get; private set; }
        internal bool IsOpen { get; private set; }

        internal bool IsUsb
        {
            get { return m_Device.IsUsb; }
        }

        public void Open()
        {
            if (!m_Device.Open(this))
            {
                throw new InvalidOperationException("pylon: the device " + m_Device.Name + " is opened by another handle");
            }
            IsOpen = true;
        }

        public void Close()
        {
            m_Device.Close(this);
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        // The simulated camera, while this handle holds it open.
        internal SimCamera Device()
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("pylon: the camera is not open");
            }
            return m_Device;
        }
    }

    public class EnumName
    {
        internal readonly string Name;

        internal EnumName(string name)
        {
            Name = name;
        }
    }

    // A GigE camera has the float parameter ExposureTimeAbs, a USB camera ExposureTime: its exposure time.
    public class FloatName
    {
        internal readonly string Name;

        internal FloatName(string name)
        {
            Name = name;
        }
    }

    public static class PLCamera
    {
        public static readonly EnumName BalanceWhiteAuto = new EnumName("BalanceWhiteAuto");
        public static readonly AutoName GainAuto = new AutoName("GainAuto");
        public static readonly AutoName ExposureAuto = new AutoName("ExposureAuto");
        public static readonly TriggerSourceName TriggerSource = new TriggerSourceName();
        public static readonly TriggerModeName TriggerMode = new TriggerModeName();
        public static readonly FloatName ExposureTime = new FloatName("ExposureTime");
        public static readonly FloatName ExposureTimeAbs = new FloatName("ExposureTimeAbs");

        public class AutoName : EnumName
        {
            public readonly string Off = "Off";

            internal AutoName(string name) : base(name)
            {
            }
        }

        public class TriggerSourceName : EnumName
        {
            public readonly string Software = "Software";

            internal TriggerSourceName() : base("TriggerSource")
            {
            }
        }

        public class TriggerModeName : EnumName
        {
            public readonly string On = "On";

            internal TriggerModeName() : base("TriggerMode")
            {
            }
        }
    }

    public class ParameterCollection
    {
        readonly Camera m_Camera;

        internal ParameterCollection(Camera camera)
        {
            m_Camera = camera;
        }

        public EnumParameter this[EnumName name]
        {
            get { return new EnumParameter(m_Camera, name.Name); }
        }

        public FloatParameter this[FloatName name]
        {
            get { return new FloatParameter(m_Camera, name); }
        }

        public bool Contains(FloatName name)
        {
            return name == (m_Camera.IsUsb ? PLCamera.ExposureTime : PLCamera.ExposureTimeAbs);
        }
    }

    // Enum values are kept per camera handle.
    public class EnumParameter
    {
        readonly Camera m_Camera;
        readonly string m_Name;

        internal EnumParameter(Camera camera, string name)
        {
            m_Camera = camera;
            m_Name = name;
        }

        public bool TrySetValue(string value)
        {
            if (!m_Camera.IsOpen)
            {
                return false;
            }
            // Any value is stored while the handle is open; pylon's TrySetValue also returns false
            // for a value the enumeration does not offer.
            m_Camera.Enums[m_Name] = value;
            return true;
        }
    }

    public class FloatParameter
    {
        readonly Camera m_Camera;
        readonly FloatName m_Name;

        internal FloatParameter(Camera camera, FloatName name)
        {
            m_Camera = camera;
            m_Name = name;
        }

        public void SetValue(double value)
        {
            Device().Exposure = value;
        }

        public double GetValue()
        {
            return Device().Exposure;
        }

        SimCamera Device()
        {
            if (!m_Camera.Parameters.Contains(m_Name))
            {
                throw new InvalidOperationException("pylon: the camera has no parameter " + m_Name.Name);
            }
            return m_Camera.Device();
        }
    }

    public class StreamGrabber
    {
        readonly Camera m_Camera;

        internal StreamGrabber(Camera camera)
        {
            m_Camera = camera;
        }

        // Reads the camera's file now.
        public IGrabResult GrabOne(int timeoutMs)
        {
            // timeoutMs is ignored: the file is read at once, and a failed read throws rather than
            // waiting out a timeout as pylon does.
            return new GrabResult { Frame = m_Camera.Device().Grab() };
        }
    }

    public enum PixelType
    {
        Mono8,
        RGB8packed
    }

    public interface IGrabResult
    {
        bool GrabSucceeded { get; }
        int Width { get; }
        int Height { get; }
        PixelType PixelTypeValue { get; }
        object PixelData { get; }
    }

    class GrabResult : IGrabResult
    {
        internal SimFrame Frame;

        // A grab that fails throws; one that returns has its frame.
        public bool GrabSucceeded
        {
            // Always true in this stub, whereas pylon reports false for a failed grab.
            get { return true; }
        }

        public int Width
        {
            get { return Frame.Width; }
        }

        public int Height
        {
            get { return Frame.Height; }
        }

        public PixelType PixelTypeValue
        {
            get { return Frame.Channels == 3 ? PixelType.RGB8packed : PixelType.Mono8; }
        }

        public object PixelData
        {
            get { return Frame.Pixels; }
        }
    }

    public class PixelDataConverter
    {
        public PixelType OutputPixelFormat { get; set; }

        // Writes the result's pixels into buffer as OutputPixelFormat (RGB8packed only).
        public void Convert(byte[] buffer, IGrabResult grabResult)
        {
            if (OutputPixelFormat != PixelType.RGB8packed)
            {
                throw new ArgumentException("PixelDataConverter stand-in: output RGB8packed only");
            }
            SimFrame frame = new SimFrame { Width = grabResult.Width, Height = grabResult.Height, Pixels = (byte[])grabResult.PixelData };
            frame.Channels = grabResult.PixelTypeValue == PixelType.Mono8 ? 1 : 3;
            byte[] rgb = frame.Rgb();
            Array.Copy(rgb, buffer, rgb.Length);
        }
    }
}
