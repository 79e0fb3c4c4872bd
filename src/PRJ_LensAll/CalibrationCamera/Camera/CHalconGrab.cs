/*
 * Wraps a HALCON DirectShow frame grabber as an ICamera. OpenCamera opens a device by name and
 * stores the acquisition handle, which OneGrab and CloseCamera then use. bOpen records whether the
 * last open succeeded. OpenCamera must succeed before grabbing, since the handle starts null.
 */
using HalconDotNet;
using MvCamCtrl.NET;
using System;
using System.Windows;
using System.Windows.Forms;
using Thread = System.Threading.Thread;
using ThreadState = System.Threading.ThreadState;

namespace CameraOperation
{
    public class CHalconGrab : ICamera
    {
        public bool GetCameraOpenStatus()
        {
            return bOpen;
        }


        public bool bOpen = false;

        public bool OpenCamera(string cameraname)
        {
            try
            {
                // The device is chosen by cameraname; if this call throws, the catch repeats it
                // once before returning false.
                HOperatorSet.OpenFramegrabber("DirectShow", 1, 1, 0, 0, 0, 0, "default", 8, "rgb",
               -1, "false", "default", cameraname, 0, -1, out hvAcqHandle);

                bOpen = true;
                return true;
            }
            catch (Exception)
            {
                try
                {
                    HOperatorSet.OpenFramegrabber("DirectShow", 1, 1, 0, 0, 0, 0, "default", 8, "rgb",
               -1, "false", "default", cameraname, 0, -1, out hvAcqHandle);

                    bOpen = true;
                    return true;
                }
                catch (Exception)
                {
                    bOpen = false;
                    return false;
                }
                
            }
        }


        public bool CloseCamera()
        {
            try
            {

                // bOpen is cleared even when closing throws, so the status reads closed either
                // way.
                HOperatorSet.CloseFramegrabber(hvAcqHandle);
                bOpen = false;
                return true;
            }
            catch (Exception)
            {
                bOpen = false;
                return false;
            }
        }


        /// <summary>
        /// Null until OpenCamera succeeds, and not reset by CloseCamera.
        /// </summary>
        private  HTuple hvAcqHandle = null;
        /// <summary>
        /// 采图
        /// </summary>
        /// <param name="hoimage"></param>
        /// <returns></returns>
        public bool OneGrab(double dexporetime, ref HObject hoimage)
        {
            try
            {
                // If setting the exposure throws, the catch grabs without it, so that image keeps
                // the device's previous exposure.
                HOperatorSet.SetFramegrabberParam(hvAcqHandle, "ExposureTime", dexporetime);

                HOperatorSet.GrabImage(out hoimage, hvAcqHandle);

                return true;
            }
            catch(Exception)
            {
                try
                {
                    HOperatorSet.GrabImage(out hoimage, hvAcqHandle);
                    return true;
                }
                catch
                {
                    return false;
                }
   
            }
        }


    }
}
