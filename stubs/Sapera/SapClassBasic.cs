// Stand-in for Sapera LT .NET (DALSA.SaperaLT.SapClassBasic): runs on the simulated cameras.
// Server 0 is "System" with no resources; then one server per camera, named after it, holding one AcqDevice.
using System;
using System.Runtime.InteropServices;
using CameraSimulation;

namespace DALSA.SaperaLT.SapClassBasic
{
    public class SapException : Exception
    {
        public SapException(string message) : base(message)
        {
        }
    }

    public static class SapManager
    {
        public enum ResourceType
        {
            Acq,
            AcqDevice
        }

        public static int GetServerCount()
        {
            return SimCamera.All().Count + 1;
        }

        public static string GetServerName(int serverIndex)
        {
            return serverIndex == 0 ? "System" : SimCamera.All()[serverIndex - 1].Name;
        }

        public static int GetResourceCount(int serverIndex, ResourceType type)
        {
            return serverIndex == 0 ? 0 : GetResourceCount(GetServerName(serverIndex), type);
        }

        public static int GetResourceCount(string serverName, ResourceType type)
        {
            return type == ResourceType.AcqDevice && SimCamera.Find(serverName) != null ? 1 : 0;
        }

        public static string GetResourceName(string serverName, ResourceType type, int resourceIndex)
        {
            if (resourceIndex < 0 || resourceIndex >= GetResourceCount(serverName, type))
            {
                throw new SapException("No resource " + resourceIndex + " on server " + serverName);
            }
            return serverName;
        }
    }

    public class SapLocation
    {
        internal readonly SimCamera Cam;

        public SapLocation(string serverName, int resourceIndex)
        {
            Cam = resourceIndex == 0 ? SimCamera.Find(serverName) : null;
        }
    }

    public class SapAcqDevice : IDisposable
    {
        readonly SimCamera m_Cam;

        /// <summary>
        /// configFile is ignored; Sapera's SapAcqDevice loads the named configuration file at
        /// Create.
        /// </summary>
        public SapAcqDevice(SapLocation location, string configFile)
        {
            m_Cam = location.Cam;
        }

        public bool Initialized { get; private set; }

        internal SimCamera Cam
        {
            get
            {
                if (!Initialized)
                {
                    throw new SapException("SapAcqDevice not created");
                }
                return m_Cam;
            }
        }

        public bool Create()
        {
            Initialized = m_Cam != null && m_Cam.Open(this);
            return Initialized;
        }

        public bool Destroy()
        {
            if (Initialized)
            {
                m_Cam.Close(this);
            }
            Initialized = false;
            return true;
        }

        public void Dispose()
        {
            Destroy();
        }

        public bool GetFeatureValue(string featureName, out string featureValue)
        {
            if (featureName != "sensorColorType")
            {
                throw new SapException("No feature " + featureName);
            }
            featureValue = Cam.IsColor ? "RGB" : "Monochrome";
            return true;
        }

        public bool SetFeatureValue(string featureName, double featureValue)
        {
            if (featureName != "ExposureTime")
            {
                throw new SapException("No feature " + featureName);
            }
            Cam.Exposure = featureValue;
            return true;
        }

        /// <summary>
        /// Features take effect as soon as they are set here, so this only reports whether the
        /// device was created; in Sapera it sends the features held back in manual update mode.
        /// </summary>
        public bool UpdateFeaturesToDevice()
        {
            return Initialized;
        }
    }

    public class SapBuffer : IDisposable
    {
        public enum MemoryType
        {
            ScatterGather,
            ScatterGatherPhysical
        }

        IntPtr m_Address;
        int m_BytesPerPixel;

        internal SapBuffer(int width, int height, int bytesPerPixel)
        {
            SetFormat(width, height, bytesPerPixel);
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Pitch { get { return Width * m_BytesPerPixel; } }
        public bool Initialized { get { return m_Address != IntPtr.Zero; } }

        public static bool IsBufferTypeSupported(SapLocation location, MemoryType type)
        {
            return location.Cam != null;
        }

        internal void SetFormat(int width, int height, int bytesPerPixel)
        {
            Width = width;
            Height = height;
            m_BytesPerPixel = bytesPerPixel;
        }

        public virtual bool Create()
        {
            m_Address = Marshal.AllocHGlobal(Pitch * Height);
            return true;
        }

        public bool GetAddress(out IntPtr address)
        {
            address = m_Address;
            return Initialized;
        }

        internal byte[] Read()
        {
            byte[] data = new byte[Pitch * Height];
            Marshal.Copy(m_Address, data, 0, data.Length);
            return data;
        }

        internal bool Write(byte[] data)
        {
            if (!Initialized || data.Length != Pitch * Height)
            {
                return false;
            }
            Marshal.Copy(data, 0, m_Address, data.Length);
            return true;
        }

        public bool Clear()
        {
            return Write(new byte[Pitch * Height]);
        }

        public bool Destroy()
        {
            Marshal.FreeHGlobal(m_Address);
            m_Address = IntPtr.Zero;
            return true;
        }

        public void Dispose()
        {
            Destroy();
        }
    }

    // The frame's size and format come from the device's camera at Create; one buffer stands for all count.
    public class SapBufferWithTrash : SapBuffer
    {
        readonly SapAcqDevice m_Device;

        public SapBufferWithTrash(int count, SapAcqDevice device, MemoryType type) : base(0, 0, 1)
        {
            m_Device = device;
        }

        public override bool Create()
        {
            if (!m_Device.Initialized)
            {
                return false;
            }
            SimFrame frame = m_Device.Cam.Grab();
            SetFormat(frame.Width, frame.Height, frame.Channels);
            return base.Create();
        }
    }

    public class SapXferPair
    {
        public enum XferEventType
        {
            EndOfFrame
        }

        public enum CycleMode
        {
            SynchronousContinuous
        }

        /// <summary>
        /// These settings are stored but change nothing here; in Sapera they select when the
        /// transfer callback fires and how buffers are cycled.
        /// </summary>
        public XferEventType EventType { get; set; }
        public CycleMode Cycle { get; set; }
    }

    public class SapXferNotifyEventArgs : EventArgs
    {
    }

    public delegate void SapXferNotifyHandler(object sender, SapXferNotifyEventArgs args);

    public class SapAcqDeviceToBuf : IDisposable
    {
        readonly SapAcqDevice m_Device;
        readonly SapBuffer m_Buffer;

        public SapAcqDeviceToBuf(SapAcqDevice device, SapBuffer buffer)
        {
            m_Device = device;
            m_Buffer = buffer;
            Pairs = new[] { new SapXferPair() };
        }

        public SapXferPair[] Pairs { get; private set; }
        public object XferNotifyContext { get; set; }
        public bool Initialized { get; private set; }
        public event SapXferNotifyHandler XferNotify;

        public bool Create()
        {
            Initialized = m_Device.Initialized && m_Buffer.Initialized;
            return Initialized;
        }

        public bool Destroy()
        {
            Initialized = false;
            return true;
        }

        public void Dispose()
        {
            Destroy();
        }

        /// <summary>
        /// Nothing runs on its own here, so there is nothing to stop; Sapera's Freeze stops a
        /// running transfer.
        /// </summary>
        public bool Freeze()
        {
            return Initialized;
        }

        // Reads the camera's frame into the buffer now, then raises XferNotify.
        public bool Snap()
        {
            // Sapera's Snap only starts the transfer and returns, with XferNotify raised later on
            // another thread when the frame ends; here both happen before Snap returns, on the
            // calling thread.
            if (!Initialized || !m_Buffer.Write(m_Device.Cam.Grab().Pixels))
            {
                return false;
            }
            if (XferNotify != null)
            {
                XferNotify(this, new SapXferNotifyEventArgs());
            }
            return true;
        }
    }

    // Converts the device's RGB buffer to a 32-bit BGRX OutputBuffer.
    public class SapColorConversion
    {
        readonly SapBuffer m_Buffer;
        bool m_Enabled;

        public SapColorConversion(SapAcqDevice device, SapBuffer buffer)
        {
            m_Buffer = buffer;
            OutputBuffer = new SapBuffer(0, 0, 4);
        }

        public SapBuffer OutputBuffer { get; private set; }

        /// <summary>
        /// useHardware is ignored, and the conversion always runs in software here.
        /// </summary>
        public bool Enable(bool enable, bool useHardware)
        {
            m_Enabled = enable;
            return true;
        }

        public bool Create()
        {
            if (!OutputBuffer.Initialized)
            {
                OutputBuffer.SetFormat(m_Buffer.Width, m_Buffer.Height, 4);
                OutputBuffer.Create();
            }
            return true;
        }

        public bool Convert()
        {
            if (!m_Enabled || !OutputBuffer.Initialized)
            {
                return false;
            }
            byte[] rgb = m_Buffer.Read();
            byte[] bgrx = new byte[rgb.Length / 3 * 4];
            for (int i = 0; i < rgb.Length / 3; i++)
            {
                bgrx[4 * i] = rgb[3 * i + 2];
                bgrx[4 * i + 1] = rgb[3 * i + 1];
                bgrx[4 * i + 2] = rgb[3 * i];
            }
            return OutputBuffer.Write(bgrx);
        }
    }
}
