// Stand-in for the MindVision camera SDK (MVSDK.MvApi), running on the simulated cameras
// (stubs/CameraSimulation): the friendly name is the file name; each grabber has its own thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using CameraSimulation;

namespace MVSDK
{
    public enum CameraSdkStatus
    {
        CAMERA_STATUS_SUCCESS = 0,
        CAMERA_STATUS_INVALID_HANDLE = -1,
        CAMERA_STATUS_NO_DEVICE_FOUND = -2,
        CAMERA_STATUS_DEVICE_IS_OPENED = -3,
        CAMERA_STATUS_NOT_SUPPORTED = -4
    }

    public enum CameraGrabberFrameListenerPhase
    {
        PHASE_PROCESS_BUF_BEFOR_DISPLAY = 1,
        PHASE_AFTER_DISPLAY = 2
    }

    public struct tSdkCameraDevInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] acFriendlyName;
    }

    public struct tSdkFrameHead
    {
        public int iWidth;
        public int iHeight;
    }

    public delegate int pfnCameraGrabberFrameListener(IntPtr Grabber, int Phase, IntPtr pFrameBuffer, ref tSdkFrameHead pFrameHead, IntPtr Context);

    public delegate void pfnCameraGrabberSaveImageComplete(IntPtr Grabber, IntPtr Image, CameraSdkStatus Status, IntPtr Context);

    public static class MvApi
    {
        class Grabber
        {
            public SimCamera Cam;
            public int TriggerMode;
            public pfnCameraGrabberFrameListener Listener;
            public IntPtr Context;
            public Thread Thread;
            public volatile bool Live;
            public readonly AutoResetEvent Trigger = new AutoResetEvent(false);
        }

        static readonly Dictionary<int, Grabber> s_Grabbers = new Dictionary<int, Grabber>();
        static int s_LastHandle;

        static Grabber Get(int hCamera)
        {
            lock (s_Grabbers)
            {
                Grabber g;
                return s_Grabbers.TryGetValue(hCamera, out g) ? g : null;
            }
        }

        static CameraSdkStatus Do(int hCamera, Action<Grabber> action)
        {
            Grabber g = Get(hCamera);
            if (g == null)
            {
                return CameraSdkStatus.CAMERA_STATUS_INVALID_HANDLE;
            }
            action(g);
            return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
        }

        public static CameraSdkStatus CameraEnumerateDevice(out tSdkCameraDevInfo[] pCameraList)
        {
            pCameraList = SimCamera.All().Select(c =>
            {
                byte[] name = new byte[64], ascii = Encoding.ASCII.GetBytes(c.Name);
                Array.Copy(ascii, name, Math.Min(ascii.Length, 63));
                return new tSdkCameraDevInfo { acFriendlyName = name };
            }).ToArray();
            return pCameraList.Length > 0 ? CameraSdkStatus.CAMERA_STATUS_SUCCESS : CameraSdkStatus.CAMERA_STATUS_NO_DEVICE_FOUND;
        }

        public static CameraSdkStatus CameraGrabber_Create(out IntPtr Grabber, ref tSdkCameraDevInfo pDevInfo)
        {
            Grabber = IntPtr.Zero;
            SimCamera cam = SimCamera.Find(Encoding.ASCII.GetString(pDevInfo.acFriendlyName).TrimEnd('\0'));
            if (cam == null)
            {
                return CameraSdkStatus.CAMERA_STATUS_NO_DEVICE_FOUND;
            }
            Grabber g = new Grabber { Cam = cam };
            if (!cam.Open(g))
            {
                return CameraSdkStatus.CAMERA_STATUS_DEVICE_IS_OPENED;
            }
            lock (s_Grabbers)
            {
                s_Grabbers[++s_LastHandle] = g;
                Grabber = new IntPtr(s_LastHandle);
            }
            return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
        }

        public static CameraSdkStatus CameraGrabber_GetCameraHandle(IntPtr Grabber, out int hCamera)
        {
            hCamera = Grabber.ToInt32();
            return Do(hCamera, g => { });
        }

        public static CameraSdkStatus CameraGrabber_SetFrameListener(IntPtr Grabber, pfnCameraGrabberFrameListener Listener, IntPtr Context)
        {
            return Do(Grabber.ToInt32(), g => { g.Listener = Listener; g.Context = Context; });
        }

        /// <summary>
        /// Frames come only per soft trigger in this stub, so with trigger mode 0, which the
        /// MindVision SDK treats as continuous acquisition, no frame ever reaches the listener.
        /// </summary>
        public static CameraSdkStatus CameraGrabber_StartLive(IntPtr Grabber)
        {
            return Do(Grabber.ToInt32(), g =>
            {
                if (g.Thread == null)
                {
                    g.Live = true;
                    g.Thread = new Thread(() => Run(Grabber, g)) { IsBackground = true };
                    g.Thread.Start();
                }
            });
        }

        // The grabber's thread: per soft trigger, waits out the exposure, then hands the frame to the
        // listener as RGB interleaved, rows bottom-up.
        static void Run(IntPtr grabber, Grabber g)
        {
            while (true)
            {
                g.Trigger.WaitOne();
                if (!g.Live)
                {
                    return;
                }
                Thread.Sleep((int)(g.Cam.Exposure / 1000));
                SimFrame frame = g.Cam.Grab();
                byte[] rgb = frame.Rgb(), buffer = new byte[rgb.Length];
                int stride = frame.Width * 3;
                for (int r = 0; r < frame.Height; r++)
                {
                    Array.Copy(rgb, r * stride, buffer, (frame.Height - 1 - r) * stride, stride);
                }
                tSdkFrameHead head = new tSdkFrameHead { iWidth = frame.Width, iHeight = frame.Height };
                GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                try
                {
                    g.Listener?.Invoke(grabber, (int)CameraGrabberFrameListenerPhase.PHASE_AFTER_DISPLAY, pin.AddrOfPinnedObject(), ref head, g.Context);
                }
                finally
                {
                    pin.Free();
                }
            }
        }

        public static CameraSdkStatus CameraGetTriggerMode(int hCamera, ref int piMode)
        {
            int mode = 0;
            CameraSdkStatus status = Do(hCamera, g => mode = g.TriggerMode);
            piMode = mode;
            return status;
        }

        /// <summary>
        /// Any value is stored without a check, and only 1 lets CameraSoftTrigger work; the
        /// MindVision SDK uses 0 for continuous, 1 for soft and 2 for hardware trigger.
        /// </summary>
        public static CameraSdkStatus CameraSetTriggerMode(int hCamera, int iModeSel)
        {
            return Do(hCamera, g => g.TriggerMode = iModeSel);
        }

        public static CameraSdkStatus CameraSetExposureTime(int hCamera, double fExposureTime)
        {
            return Do(hCamera, g => g.Cam.Exposure = fExposureTime);
        }

        public static CameraSdkStatus CameraSoftTrigger(int hCamera)
        {
            Grabber g = Get(hCamera);
            if (g == null)
            {
                return CameraSdkStatus.CAMERA_STATUS_INVALID_HANDLE;
            }
            if (g.TriggerMode != 1 || !g.Live)
            {
                return CameraSdkStatus.CAMERA_STATUS_NOT_SUPPORTED;
            }
            g.Trigger.Set();
            return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
        }

        // Stops the grabber's thread and releases the camera.
        public static CameraSdkStatus CameraUnInit(int hCamera)
        {
            Grabber g;
            lock (s_Grabbers)
            {
                if (!s_Grabbers.TryGetValue(hCamera, out g))
                {
                    return CameraSdkStatus.CAMERA_STATUS_INVALID_HANDLE;
                }
                s_Grabbers.Remove(hCamera);
            }
            g.Live = false;
            g.Trigger.Set();
            if (g.Thread != null && g.Thread != Thread.CurrentThread)
            {
                g.Thread.Join();
            }
            g.Cam.Close(g);
            return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
        }
    }
}
