// Stand-in for Allied Vision's AVT.VmbAPINET (Vimba .NET API), running on the simulated cameras
// (stubs/CameraSimulation): each one is a camera whose Name is its name and whose Id is "DEV_" + name.
using System;
using System.Collections.Generic;
using System.Linq;
using CameraSimulation;

namespace AVT.VmbAPINET
{
    public enum VmbAccessModeType
    {
        VmbAccessModeNone,
        VmbAccessModeFull
    }

    public class Vimba
    {
        bool m_bStarted;

        public void Startup()
        {
            m_bStarted = true;
        }

        public void Shutdown()
        {
            m_bStarted = false;
        }

        public Camera[] Cameras
        {
            get
            {
                if (!m_bStarted)
                {
                    throw new InvalidOperationException("Vimba: the system is not started");
                }
                return SimCamera.All().Select(c => new Camera(c)).ToArray();
            }
        }

        public Camera OpenCameraByID(string id, VmbAccessModeType accessMode)
        {
            Camera camera = Cameras.FirstOrDefault(c => c.Id == id);
            if (camera == null)
            {
                // An unknown ID gives an ArgumentException here, where the Vimba API throws a
                // VimbaException.
                throw new ArgumentException("Vimba: no camera " + id);
            }
            camera.Open();
            return camera;
        }
    }

    public class Camera
    {
        readonly SimCamera m_Sim;
        bool m_bOpen;

        internal Camera(SimCamera sim)
        {
            m_Sim = sim;
            // Only the ExposureTimeAbs feature exists in this stub, while the Vimba API lists
            // every feature the camera offers.
            Features = new Dictionary<string, Feature> { { "ExposureTimeAbs", new Feature(this) } };
        }

        public string Name
        {
            get { return m_Sim.Name; }
        }

        public string Id
        {
            get { return "DEV_" + m_Sim.Name; }
        }

        public VmbAccessModeType PermittedAccess
        {
            get { return m_Sim.IsOpen ? VmbAccessModeType.VmbAccessModeNone : VmbAccessModeType.VmbAccessModeFull; }
        }

        public Dictionary<string, Feature> Features { get; private set; }

        internal void Open()
        {
            if (!m_Sim.Open(this))
            {
                throw new InvalidOperationException("Vimba: camera " + Id + " is held by another handle");
            }
            m_bOpen = true;
        }

        public void Close()
        {
            m_Sim.Close(this);
            m_bOpen = false;
        }

        /// <summary>
        /// This stub ignores the timeout argument, whereas the Vimba API waits at most that many
        /// milliseconds for the frame.
        /// </summary>
        public void AcquireSingleImage(ref Frame frame, int timeout)
        {
            SimFrame sim = Device().Grab();
            frame = new Frame { Buffer = sim.Pixels, Width = sim.Width, Height = sim.Height };
        }

        internal SimCamera Device()
        {
            if (!m_bOpen)
            {
                throw new InvalidOperationException("Vimba: camera " + Id + " is not open");
            }
            return m_Sim;
        }
    }

    public class Feature
    {
        readonly Camera m_Camera;

        internal Feature(Camera camera)
        {
            m_Camera = camera;
        }

        public double FloatValue
        {
            get { return m_Camera.Device().Exposure; }
            set { m_Camera.Device().Exposure = value; }
        }
    }

    public class Frame
    {
        public byte[] Buffer { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }
}
