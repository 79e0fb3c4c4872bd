// Stand-in for Basler's pylon C .NET (PylonC.NET.dll), running on the simulated cameras: the handles,
// buffer, grab result and enums that src/ uses.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CameraSimulation;

namespace PylonC.NET
{
    [Flags]
    public enum EPylonAccessMode
    {
        Control = 1,
        Stream = 2
    }

    public enum EPylonGrabStatus
    {
        Failed,
        Grabbed
    }

    public enum EPylonPixelType
    {
        PixelType_Mono8,
        PixelType_RGB8packed
    }

    public enum EPylonImageOrientation
    {
        ImageOrientation_TopDown
    }

    public class PYLON_DEVICE_INFO_HANDLE
    {
        internal SimCamera Camera;
    }

    // A device: its camera, whether this handle has it open, its feature values and enum entries.
    public class PYLON_DEVICE_HANDLE
    {
        internal SimCamera Camera;
        internal bool Open;
        internal Dictionary<string, string> Features;
        internal HashSet<string> Entries;

        public bool IsValid
        {
            get { return Camera != null; }
        }
    }

    public class PYLON_STREAMGRABBER_HANDLE
    {
    }

    public class PYLON_IMAGE_FORMAT_CONVERTER_HANDLE
    {
        internal EPylonPixelType OutputFormat;
        internal uint PaddingX;
    }

    public struct PylonGrabResult_t
    {
        public EPylonGrabStatus Status;
        public int SizeX;
        public int SizeY;
        public int PaddingX;
        public EPylonPixelType PixelType;
    }

    // Unmanaged memory holding a frame.
    public class PylonBuffer<T> : IDisposable where T : struct
    {
        internal readonly int Size;

        public IntPtr Pointer { get; private set; }

        // The buffers allocated and not yet disposed, which tests may read.
        public static int Live { get; private set; }

        internal PylonBuffer(byte[] data)
        {
            Size = data.Length;
            Pointer = Marshal.AllocHGlobal(Size);
            Marshal.Copy(data, 0, Pointer, Size);
            Live++;
        }

        internal byte[] Bytes()
        {
            byte[] data = new byte[Size];
            Marshal.Copy(Pointer, data, 0, Size);
            return data;
        }

        public void Dispose()
        {
            if (Pointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(Pointer);
                Pointer = IntPtr.Zero;
                Live--;
            }
        }
    }
}
