/*
 * Wraps a Vimba camera as an ICamera and turns its 8-bit frames into HALCON images. OpenCamera
 * must run first: it starts a fresh VimbaHelper, opens the first camera whose name matches, and
 * sets IsConnect and bOpen, which gate the grab paths. OneGrab takes one frame synchronously,
 * while GetImage passes frames to ImageGrabbed only when IsLive is also set. Both grab paths copy
 * the frame buffer into unmanaged memory so GenImage1 can build the image from a pointer.
 * CloseCamera clears the flags and shuts down the helper.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing.Imaging;


using HalconDotNet;
using AVT.VmbAPINET;

namespace CameraOperation
{
    public class CVimbaCameraGrab : ICamera
    {
        public bool bOpen = false;

        string CameraID = "";
        private bool IsSingleGrab = false;
        public bool IsLive = false;
        public bool IsConnect = false;
        /// <summary>
        /// Holds the latest single-grab image; each new grab disposes the previous one before
        /// replacing it.
        /// </summary>
        HObject ho_image = null;
        private VimbaHelper m_VimbaHelper = null;
        private VimbaHelper.FrameInfos ShowFrameInfos = VimbaHelper.FrameInfos.Off;

        public bool GetCameraOpenStatus()
        {
            return this.bOpen;
        }

        public event Action<HObject> ImageGrabbed;
        public bool OpenCamera(string CameraName)
        {
            bool status = false;
            try
            {
                // A new helper is created and started on every call, before the name is checked,
                // so even the null-name path leaves a started helper for CloseCamera to shut down.
                m_VimbaHelper = new VimbaHelper();

                m_VimbaHelper.Startup();
              
                if (CameraName == null)//没有相机
                {
                    status = false;
                    IsConnect = status;
                    CameraID = "";
                    // Returning here skips the bOpen assignment after the finally block, so bOpen
                    // keeps its earlier value while the finally block still sets IsConnect to
                    // false.
                    return status;
                }
                List<Camera> m_CameraCollection = new List<Camera>(m_VimbaHelper.CameraList);

                if (m_CameraCollection.Count < 0)
                {
                    status = false;//没有相机
                }
                // The break stops at the first camera whose name matches; if none matches, status
                // stays false and no camera is opened.
                foreach (var item in m_CameraCollection)
                {
                    VmbAccessModeType rtnAccessMode = item.PermittedAccess;
                    if (CameraName == item.Name)//比较名称
                    {
                        status = true;
                        CameraID = item.Id;              
                        m_VimbaHelper.m_Camera = m_VimbaHelper.m_Vimba.OpenCameraByID(CameraID, VmbAccessModeType.VmbAccessModeFull); /*  以完整权限访问打开相机： 可读取和写入相机的属性。其他应用程序不能通过此相机访问相机参数   */
                        if (m_VimbaHelper.m_Camera == null)
                        {
                            throw new NullReferenceException("No camera retrieved.");
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the null-camera exception thrown above, ends as a false
                // result with CameraID cleared.
                string strerror = "";
                strerror = ex.Message;
                status = false;
                CameraID = "";
            }
            finally
            {
                IsConnect = status;
            }
            bOpen=status;
            return status;
        }

        private void GetImage(Frame frame)
        {
            try
            {
                // Frames are dropped unless the camera is both connected and in live mode.
                if (false == IsConnect)
                {
                    return;
                }

                if (false == IsLive)
                {
                    return;
                }

                HObject image = null;
 
                HOperatorSet.GenEmptyObj(out image);

                // The managed frame buffer is copied to unmanaged memory because GenImage1 takes a
                // pointer, and GenImage1 copies the pixels into the HALCON image, so the memory
                // can be freed right after. The "byte" type expects one byte per pixel, so the
                // buffer should hold Width times Height bytes.
                IntPtr b = Marshal.AllocHGlobal(frame.Buffer.Length);
                Marshal.Copy(frame.Buffer, 0, b, frame.Buffer.Length);
                HOperatorSet.GenImage1(out image, "byte", frame.Width, frame.Height, b);
                Marshal.FreeHGlobal(b);

                if (ImageGrabbed != null)
                {
                    ImageGrabbed(image);
                }
                if(IsSingleGrab == true)
                {
                    HOperatorSet.CopyObj(image, out ho_image, 1, -1);
                    this.IsSingleGrab = false;
                }
            }
            catch (Exception ex)
            {
                string strErrore = ex.Message;            
            }
         
        }
        /// <summary>
        /// 对应bpp24
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="image"></param>
        private void Bitmap2HObjectBpp24(Bitmap bmp, out HObject image)
        {
            try
            {
                Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                BitmapData bitmapData = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                // The "bgr" order matches how GDI+ lays out 24-bit pixels in memory.
                HOperatorSet.GenImageInterleaved(out image, bitmapData.Scan0, "bgr", bmp.Width, bmp.Height, 0, "byte", 0, 0, 0, 0, -1, 0);
                bmp.UnlockBits(bitmapData);
            }
            catch (Exception ex)
            {
                image = null;
            }
        }

        private void Bitmap2HObjectBpp8(Bitmap bmp, out HObject image)
        {
            try
            {
                Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                BitmapData bitmapData = bmp.LockBits(rect, ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                // The raw palette indices are taken directly as gray values, and the bitmap's
                // palette is not applied.
                HOperatorSet.GenImage1(out image, "byte", bmp.Width, bmp.Height, bitmapData.Scan0);
                bmp.UnlockBits(bitmapData);
            }
            catch (Exception ex)
            {
                image = null;
            }
        }

        public bool OneGrab(double d_ExposureTime, ref HObject hoImage)
        {
            hoImage = null;

            HOperatorSet.GenEmptyObj(out hoImage);
            try
            {
                if (IsConnect == false)
                {
                    return false;
                }

                try
                {
                    // If this feature cannot be set, the error is ignored and the capture uses the
                    // camera's current exposure.
                    m_VimbaHelper.m_Camera.Features["ExposureTimeAbs"].FloatValue = d_ExposureTime;
                }
                catch (Exception ex) { }

                Frame frame = null;

                // The cast binds before the multiplication, so an exposure of 2.7 gives 2 * 1000 =
                // 2000 as the timeout argument.
                m_VimbaHelper.m_Camera.AcquireSingleImage(ref frame, (Int32)d_ExposureTime * 1000);
                if (ho_image != null)
                {
                    ho_image.Dispose();
                }

                HOperatorSet.GenEmptyObj(out ho_image);

                IntPtr b = Marshal.AllocHGlobal(frame.Buffer.Length);
                Marshal.Copy(frame.Buffer, 0, b, frame.Buffer.Length);
                HOperatorSet.GenImage1(out ho_image, "byte", frame.Width, frame.Height, b);
                Marshal.FreeHGlobal(b);

                // The caller receives a new HObject built from ho_image, so the camera class and
                // the caller each hold their own reference.
                hoImage = new HObject(ho_image);

            }
            catch (Exception ex)
            {
                string strError = ex.Message;
                return false;
            }

            // Once the copy step completes, hoImage is not null, so this path returns true.
            return hoImage != null ? true : false;
        }

        public bool CloseCamera()
        {
            try
            {
                if (IsConnect == false)
                {
                    // The finally block below still runs on this early return, so the helper is
                    // shut down even when no camera was connected.
                    return false;
                }
                CameraID = null;
               
                IsConnect = false;
                IsLive = false;
                bOpen = false;
                return true;
            }
            catch (Exception ex)
            {
                string strErro = ex.Message;
                return false;
            }
            finally
            {
                try
                {
                    if (m_VimbaHelper != null)
                    {
                        m_VimbaHelper.Shutdown();
                        m_VimbaHelper = null;
                    }
                }
                catch (Exception ex)
                {
                    string strError = ex.Message;
                }
            }
        }
    }
}
