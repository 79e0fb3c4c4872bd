// Stand-in for Basler's pylon C .NET (PylonC.NET.dll), running on the simulated cameras: the Pylon calls
// that src/ makes. A device's features live in its handle; the camera's state in SimCamera.
using System;
using System.Collections.Generic;
using CameraSimulation;

namespace PylonC.NET
{
    public static class Pylon
    {
        static List<SimCamera> s_Devices = new List<SimCamera>();

        public static uint EnumerateDevices()
        {
            s_Devices = SimCamera.All();
            return (uint)s_Devices.Count;
        }

        public static PYLON_DEVICE_INFO_HANDLE GetDeviceInfoHandle(uint index)
        {
            return new PYLON_DEVICE_INFO_HANDLE { Camera = s_Devices[(int)index] };
        }

        public static string DeviceInfoGetPropertyValueByName(PYLON_DEVICE_INFO_HANDLE hDi, string name)
        {
            if (name != "UserDefinedName")
            {
                throw new ArgumentException("pylon stand-in: unknown device info property " + name);
            }
            return hDi.Camera.Name;
        }

        public static PYLON_DEVICE_HANDLE CreateDeviceByIndex(uint index)
        {
            SimCamera cam = s_Devices[(int)index];
            PYLON_DEVICE_HANDLE hDev = new PYLON_DEVICE_HANDLE { Camera = cam };
            hDev.Features = new Dictionary<string, string>
            {
                { "PixelFormat", cam.IsColor ? "RGB8Packed" : "Mono8" },
                { "TriggerSelector", "FrameStart" },
                { "TriggerMode", "Off" },
                { "GevSCPSPacketSize", "1500" }
            };
            hDev.Entries = new HashSet<string>
            {
                "EnumEntry_PixelFormat_Mono8",
                "EnumEntry_TriggerSelector_FrameStart",
                "EnumEntry_TriggerMode_On",
                "EnumEntry_TriggerMode_Off"
            };
            if (cam.IsColor)
            {
                hDev.Entries.Add("EnumEntry_PixelFormat_RGB8Packed");
            }
            return hDev;
        }

        public static void DeviceOpen(PYLON_DEVICE_HANDLE hDev, uint accessMode)
        {
            if (!hDev.Camera.Open(hDev))
            {
                throw new InvalidOperationException("The device " + hDev.Camera.Name + " is opened by another client.");
            }
            hDev.Open = true;
        }

        public static bool DeviceIsOpen(PYLON_DEVICE_HANDLE hDev)
        {
            return hDev.Open;
        }

        public static void DeviceClose(PYLON_DEVICE_HANDLE hDev)
        {
            Opened(hDev).Camera.Close(hDev);
            hDev.Open = false;
        }

        public static void DestroyDevice(PYLON_DEVICE_HANDLE hDev)
        {
            hDev.Camera = null;
        }

        public static bool DeviceFeatureIsAvailable(PYLON_DEVICE_HANDLE hDev, string name)
        {
            return Opened(hDev).Features.ContainsKey(name) || hDev.Entries.Contains(name);
        }

        public static bool DeviceFeatureIsWritable(PYLON_DEVICE_HANDLE hDev, string name)
        {
            return Opened(hDev).Features.ContainsKey(name);
        }

        public static void DeviceFeatureFromString(PYLON_DEVICE_HANDLE hDev, string name, string value)
        {
            if (!Opened(hDev).Entries.Contains("EnumEntry_" + name + "_" + value))
            {
                throw new ArgumentException("pylon: " + value + " is not a value of " + name);
            }
            hDev.Features[name] = value;
        }

        public static string DeviceFeatureToString(PYLON_DEVICE_HANDLE hDev, string name)
        {
            return Opened(hDev).Features[name];
        }

        /// <summary>
        /// Any integer is stored here; pylon also checks the feature's minimum, maximum and
        /// increment and throws on a value outside them.
        /// </summary>
        public static void DeviceSetIntegerFeature(PYLON_DEVICE_HANDLE hDev, string name, long value)
        {
            long old;
            if (!DeviceFeatureIsWritable(hDev, name) || !long.TryParse(hDev.Features[name], out old))
            {
                throw new ArgumentException("pylon: no integer feature " + name);
            }
            hDev.Features[name] = value.ToString();
        }

        public static void DeviceSetFloatFeature(PYLON_DEVICE_HANDLE hDev, string name, double value)
        {
            if (name != "ExposureTimeAbs")
            {
                throw new ArgumentException("pylon: no float feature " + name);
            }
            Opened(hDev).Camera.Exposure = value;
        }

        // Reads the camera's file now: Mono8 gives gray bytes, the colour format RGB bytes.
        public static bool DeviceGrabSingleFrame(PYLON_DEVICE_HANDLE hDev, uint channel, ref PylonBuffer<byte> buffer, out PylonGrabResult_t grabResult, uint timeout)
        {
            // The channel and timeout are ignored and the result is always true; pylon's
            // DeviceGrabSingleFrame returns false when the timeout passes with no frame ready.
            SimFrame frame = Opened(hDev).Camera.Grab();
            bool mono = hDev.Features["PixelFormat"] == "Mono8";
            buffer = new PylonBuffer<byte>(mono ? frame.Gray() : frame.Rgb());
            grabResult = new PylonGrabResult_t
            {
                Status = EPylonGrabStatus.Grabbed,
                SizeX = frame.Width,
                SizeY = frame.Height,
                PixelType = mono ? EPylonPixelType.PixelType_Mono8 : EPylonPixelType.PixelType_RGB8packed
            };
            return true;
        }

        public static PYLON_IMAGE_FORMAT_CONVERTER_HANDLE ImageFormatConverterCreate()
        {
            return new PYLON_IMAGE_FORMAT_CONVERTER_HANDLE();
        }

        public static void ImageFormatConverterSetOutputPixelFormat(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv, EPylonPixelType pixelType)
        {
            hConv.OutputFormat = pixelType;
        }

        public static void ImageFormatConverterSetOutputPaddingX(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv, uint paddingX)
        {
            hConv.PaddingX = paddingX;
        }

        // Mono8 or RGB8packed lines in, RGB8packed lines out (each line followed by its padding).
        public static void ImageFormatConverterConvert(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv, ref PylonBuffer<byte> outBuffer, PylonBuffer<byte> inBuffer,
            EPylonPixelType inPixelType, uint width, uint height, uint paddingX, EPylonImageOrientation orientation)
        {
            // pylon's converter also produces formats such as Mono8 and BGRA8packed; here any
            // output format but RGB8packed throws.
            if (hConv.OutputFormat != EPylonPixelType.PixelType_RGB8packed)
            {
                throw new ArgumentException("pylon stand-in: converts to RGB8packed only");
            }
            int ch = inPixelType == EPylonPixelType.PixelType_Mono8 ? 1 : 3;
            int inStride = (int)(width * ch + paddingX), outStride = (int)(width * 3 + hConv.PaddingX);
            byte[] src = inBuffer.Bytes();
            byte[] dst = new byte[outStride * height];
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width * 3; c++)
                {
                    dst[r * outStride + c] = src[r * inStride + c / 3 * ch + c % 3 * (ch / 3)];
                }
            }
            outBuffer = new PylonBuffer<byte>(dst);
        }

        public static void ImageFormatConverterDestroy(PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConv)
        {
        }

        static PYLON_DEVICE_HANDLE Opened(PYLON_DEVICE_HANDLE hDev)
        {
            if (!hDev.Open)
            {
                throw new InvalidOperationException("pylon: the device is not open");
            }
            return hDev;
        }
    }
}
