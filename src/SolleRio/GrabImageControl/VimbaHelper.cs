/*
 * Wraps one Vimba API object and one camera: Startup creates and starts a Vimba instance,
 * CameraList copies its camera collection into a new list on every read, and Shutdown releases the
 * held camera and then Vimba, nulling each field.
 */
using System.Collections.Generic;
using AVT.VmbAPINET;

namespace CameraOperation
{
    public class VimbaHelper
    {
        public enum FrameInfos
        {
            Off
        }

        public Vimba m_Vimba = null;
        public Camera m_Camera = null;

        public List<Camera> CameraList
        {
            get
            {
                List<Camera> cameraList = new List<Camera>();
                // Startup must come first, since m_Vimba is null before it and after Shutdown.
                foreach (Camera camera in m_Vimba.Cameras)
                {
                    cameraList.Add(camera);
                }
                return cameraList;
            }
        }

        public void Startup()
        {
            Vimba vimba = new Vimba();
            vimba.Startup();
            m_Vimba = vimba;
        }

        public void Shutdown()
        {
            if (m_Camera != null)
            {
                // The camera is closed before Vimba is shut down, and each field is cleared so a
                // second Shutdown does nothing.
                m_Camera.Close();
                m_Camera = null;
            }
            if (m_Vimba != null)
            {
                m_Vimba.Shutdown();
                m_Vimba = null;
            }
        }
    }
}
