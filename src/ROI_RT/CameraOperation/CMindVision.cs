/*
 * Wraps a MindVision camera behind ICamera using software-triggered single frames. OpenCamera
 * finds the device by friendly name, creates a grabber, registers CameraGrabberFrameListener and
 * starts live mode. Each OneGrab sets the exposure, switches to trigger mode 1 and fires a soft
 * trigger. It then waits up to 3 s on an event that a temporary handler on
 * ManualAcquireCompleteEvent sets. The listener turns the triggered RGB frame into a grey image in
 * ho_Image and raises that event, after which the grab mirrors ho_Image by rows into the caller's
 * object.
 */
using System;
using System.Linq;
using HalconDotNet;
using System.Diagnostics;
using System.Threading;

namespace CameraOperation
{
    public class CMindVision:ICamera
    {
        public bool bOpen = false;
        /// <summary>
        /// Filled by CameraEnumerateDevice; OpenCamera picks the entry whose friendly name matches.
        /// </summary>
        protected MVSDK.tSdkCameraDevInfo[] m_DevInfo;
        protected MVSDK.tSdkFrameHead pFrameInfo;
        protected IntPtr pbyBuffer;
        ////相机句柄
        protected IntPtr m_Grabber = IntPtr.Zero;
        /// <summary>
        /// Handle taken from the grabber and used by every exposure and trigger call.
        /// </summary>
        public int m_hCamera = 0;
        /// <summary>
        /// Held in a field so the delegate handed to native code stays referenced and is not
        /// garbage-collected while the SDK can still call it.
        /// </summary>
        protected MVSDK.pfnCameraGrabberFrameListener m_FrameListener;
        protected MVSDK.pfnCameraGrabberSaveImageComplete m_SaveImageComplete;
        /// <summary>
        /// Latest grey frame, replaced by the listener on each frame taken in trigger mode 1.
        /// </summary>
        private HObject ho_Image;
        /// <summary>
        /// Raised by the listener once ho_Image is updated; OneGrab adds a handler only for the
        /// length of one wait.
        /// </summary>
        private Action ManualAcquireCompleteEvent;
        public bool GetCameraOpenStatus()
        {
            return this.bOpen;
        }
        /// <summary>
        /// Builds each friendly name by turning bytes into chars up to the first zero; for example,
        /// bytes 'C','a','m',0 give "Cam". It returns false when there are no devices or no name
        /// matches.
        /// </summary>
        public bool OpenCamera(String CamName)
        {
            m_FrameListener = new MVSDK.pfnCameraGrabberFrameListener(CameraGrabberFrameListener);
            MVSDK.MvApi.CameraEnumerateDevice(out m_DevInfo);
            int m_deviceIndex = -1;
            if (m_DevInfo != null && m_DevInfo.Length > 0)
            {
                for (int i = 0; i < m_DevInfo.Length; i++)
                {
                    String name = "";
                    for (int j = 0; j < m_DevInfo[i].acFriendlyName.Length && m_DevInfo[i].acFriendlyName[j] != 0; j++)
                    {
                        name = name + Convert.ToChar(m_DevInfo[i].acFriendlyName[j]);
                    }
                    if (name == CamName)
                    {
                        m_deviceIndex = i;
                        break;
                    }
                }
                if (m_deviceIndex < 0)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }


            int wArrSize = m_DevInfo != null ? Math.Min(m_DevInfo.Length, 2) : 0;

            // Create Grabber  
            if (MVSDK.MvApi.CameraGrabber_Create(out m_Grabber, ref m_DevInfo[m_deviceIndex]) == MVSDK.CameraSdkStatus.CAMERA_STATUS_SUCCESS)
            {
                // Get Hcamera  
                MVSDK.MvApi.CameraGrabber_GetCameraHandle(m_Grabber, out m_hCamera);
                // Register Callback Function  
                MVSDK.MvApi.CameraGrabber_SetFrameListener(m_Grabber, m_FrameListener, IntPtr.Zero);
                // Start Live  
                MVSDK.MvApi.CameraGrabber_StartLive(m_Grabber);
                // bOpen is set only on the path where the grabber was created.
                bOpen = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does work only in the after-display phase and only when the camera reports trigger mode
        /// 1, so frames in mode 0 are ignored. It always returns 1.
        /// </summary>
        private int CameraGrabberFrameListener(IntPtr Grabber, int Phase, IntPtr pFrameBuffer, ref MVSDK.tSdkFrameHead pFrameHead, IntPtr Context)
        {
            if (Phase == 0)
            {
            }
            else if (Phase == (int)MVSDK.CameraGrabberFrameListenerPhase.PHASE_PROCESS_BUF_BEFOR_DISPLAY)
            {
            }
            else if (Phase == (int)MVSDK.CameraGrabberFrameListenerPhase.PHASE_AFTER_DISPLAY)
            {
                int nWidth = pFrameHead.iWidth;
                int nHeight = pFrameHead.iHeight;
                int triggerMode = -1;
                if (MVSDK.MvApi.CameraGetTriggerMode(m_hCamera, ref triggerMode) == MVSDK.CameraSdkStatus.CAMERA_STATUS_SUCCESS)
                {
                    if (triggerMode == 1)//软触发
                    {
                        HObject image;
                        HOperatorSet.GenEmptyObj(out image);
                        image.Dispose();
                        // "rgb" reads three bytes per pixel from the frame buffer at the frame's
                        // width and height.
                        HOperatorSet.GenImageInterleaved(out image, pFrameBuffer, "rgb", nWidth, nHeight, -1, "byte", nWidth, nHeight, 0, 0, -1, 0);
                        // The previous frame is freed before ho_Image is overwritten with the grey
                        // conversion.
                        if (this.ho_Image != null)
                            this.ho_Image.Dispose();
                        HOperatorSet.Rgb1ToGray(image, out ho_Image);
                        image.Dispose();
                        // No handler is attached when no grab is waiting, so such frames only
                        // update ho_Image.
                        if (ManualAcquireCompleteEvent != null)
                            ManualAcquireCompleteEvent();
                    }
                    else if (triggerMode == 0)//自动触发
                    {
                    }
                }
                else
                { }
            }
            return 1;
        }
        /// <summary>
        /// The exposure is cast to int, so 1500.7 becomes 1500. A wait of 3000 ms without the event
        /// logs and returns false.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject m_Image)
        {
            using (ManualResetEventSlim mEvent = new ManualResetEventSlim())
            {
                MVSDK.MvApi.CameraSetExposureTime(m_hCamera, (int)d_ExposureTime);
                MVSDK.MvApi.CameraSetTriggerMode(m_hCamera, 1);
                MVSDK.MvApi.CameraSoftTrigger(m_hCamera);
                Action mAction = () => { mEvent.Set(); };
                this.ManualAcquireCompleteEvent += mAction;
                bool isSuccess = mEvent.Wait(3000);
                // The handler is removed whatever the outcome, so later frames never touch this
                // disposed event.
                this.ManualAcquireCompleteEvent -= mAction;
                if (!isSuccess)
                {
                    Trace.WriteLine("采集超时");
                    return false;
                }
                // The caller's previous image is freed before it is replaced.
                if (m_Image != null)
                {
                    m_Image.Dispose();
                }
                // "row" mirrors across the horizontal axis, turning the frame upside down.
                HOperatorSet.MirrorImage(this.ho_Image, out m_Image, "row");
                return m_Image != null && m_Image.IsInitialized();
            }
        }
        /// <summary>
        /// Same grab, but exceptions are reported through s_Error with a false result; a timeout
        /// returns false with s_Error still empty.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject m_Image,out string s_Error)
        {
            s_Error = "";
            try
            {
                using (ManualResetEventSlim mEvent = new ManualResetEventSlim())
                {
                    MVSDK.MvApi.CameraSetExposureTime(m_hCamera, (int)d_ExposureTime);
                    MVSDK.MvApi.CameraSetTriggerMode(m_hCamera, 1);
                    MVSDK.MvApi.CameraSoftTrigger(m_hCamera);
                    Action mAction = () => { mEvent.Set(); };
                    this.ManualAcquireCompleteEvent += mAction;
                    bool isSuccess = mEvent.Wait(3000);
                    this.ManualAcquireCompleteEvent -= mAction;
                    if (!isSuccess)
                    {
                        Trace.WriteLine("采集超时");
                        return false;
                    }
                    if (m_Image != null)
                    {
                        m_Image.Dispose();
                    }
                    HOperatorSet.MirrorImage(this.ho_Image, out m_Image, "row");
                    return m_Image != null && m_Image.IsInitialized();
                }
            }
            catch(Exception ex)
            {
                s_Error = ex.Message;
                return false;
            }

        }
        /// <summary>
        /// A row mirror followed by a 180 degree rotation is the same as a column mirror, so
        /// b_Rotate yields a left-right flip of the sensor frame.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject m_Image,bool b_Rotate)
        {
            using (ManualResetEventSlim mEvent = new ManualResetEventSlim())
            {
                MVSDK.MvApi.CameraSetExposureTime(m_hCamera, (int)d_ExposureTime);
                MVSDK.MvApi.CameraSetTriggerMode(m_hCamera, 1);
                MVSDK.MvApi.CameraSoftTrigger(m_hCamera);
                Action mAction = () => { mEvent.Set(); };
                this.ManualAcquireCompleteEvent += mAction;
                bool isSuccess = mEvent.Wait(3000);
                this.ManualAcquireCompleteEvent -= mAction;
                if (!isSuccess)
                {
                    Trace.WriteLine("采集超时");
                    return false;
                }
                if (m_Image != null)
                {
                    m_Image.Dispose();
                }
                HOperatorSet.MirrorImage(this.ho_Image, out m_Image, "row");
                if (b_Rotate == true)
                {
                    HOperatorSet.RotateImage(m_Image, out m_Image, 180, "constant");
                }
                return m_Image != null && m_Image.IsInitialized();
            }
        }

        /// <summary>
        /// Sets the exposure directly without touching the trigger mode.
        /// </summary>
        public void SetExposure(int i_ExposureTime)
        {
            MVSDK.MvApi.CameraSetExposureTime(m_hCamera, i_ExposureTime);
        }


        /// <summary>
        /// The camera handle is uninitialized only if a grabber was created, but bOpen is cleared
        /// in either case.
        /// </summary>
        public bool CloseCamera()
        {
            try
            {
                if (m_Grabber != IntPtr.Zero)
                {
                    MVSDK.MvApi.CameraUnInit(m_hCamera);
                }
                bOpen = false;
                return true;
            }
            catch (Exception)
            {
                Trace.WriteLine("Error*********MindVisionCloseCamera()");
                return false;
            }
        }
    }
}
