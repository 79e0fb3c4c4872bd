/*
 * Wraps one Basler camera for single-frame capture into HALCON images. OpenCamera or OpenColorCam
 * must succeed first. Each picks a device from the pylon enumeration, opens it, turns off
 * automatic white balance, gain and exposure, selects the software trigger source and grabs one
 * warm-up frame. It then sets bOpen, which every grab method checks before touching myCamera.
 * Every grab method but the first OneGrab overload writes the exposure, calls GrabOne with a 5000
 * ms timeout, wraps the pixel buffer as a HALCON image by its address and may draw it into a
 * HALCON window control. CloseCamera releases the device and clears the flag, and an exception
 * while opening also ends in CloseCamera.
 */
using Basler.Pylon;
using System;
using System.Collections.Generic;
using System.Diagnostics;
namespace CameraOperation
{
    /// <summary>
    /// Implements ICamera and holds at most one opened device at a time, in myCamera.
    /// </summary>
    public class CBasler5USBCameraGrab : ICamera
    {
        /// <summary>
        /// Device list from the last open attempt; the matching entry's index picks the camera that
        /// is opened.
        /// </summary>
        private List<ICameraInfo> allCameras = null;
        /// <summary>
        /// Set by OpenCamera or OpenColorCam and cleared by CloseCamera; grab methods use it only
        /// while bOpen is true.
        /// </summary>
        private Camera myCamera = null;
        private PixelDataConverter converter = new PixelDataConverter();
        private const uint NUM_BUFFERS = 5;
        /// <summary>
        /// Guard flag, true only after an open method has finished its warm-up grab; while it is
        /// false every grab method returns false at once.
        /// </summary>
        private bool bOpen = false;
        public bool GetCameraOpenStatus()
        {
            return bOpen;
        }
        // The exposure parameter the camera has: ExposureTimeAbs on older GigE cameras, else ExposureTime.
        private FloatName ExposureParameter
        {
            get { return myCamera.Parameters.Contains(PLCamera.ExposureTimeAbs) ? PLCamera.ExposureTimeAbs : PLCamera.ExposureTime; }
        }
        /// <summary>
        /// Counts only GigE devices, while OpenCamera enumerates every device type, so this count
        /// can be lower than the number of devices OpenCamera can choose from.
        /// </summary>
        public uint GetCameraNum()
        {
            return (uint)CameraFinder.Enumerate(DeviceType.GigE).Count;
        }
        /// <summary>
        /// Opens the first enumerated camera whose friendly name contains str_CamName as a
        /// substring, so "Cam1" also matches a device named "Cam10" if that one is listed first.
        /// </summary>
        public bool OpenCamera(string str_CamName)
        {
            try
            {
                // A call while a camera is already open returns true without looking at
                // str_CamName, so the device opened earlier stays in use.
                if (bOpen == true)
                {
                    bOpen = true;
                    return true;
                }

                allCameras = CameraFinder.Enumerate();
                int nSize = allCameras.Count;
                for(int i=0;i<nSize;i++)
                {
                    string str_Name = allCameras[i][CameraInfoKey.FriendlyName];
                    if (str_Name.Contains(str_CamName))
                    {
                        myCamera = new Camera(allCameras[i]);
                        myCamera.Open();

                        // TrySetValue skips a parameter the model lacks or cannot write instead of
                        // throwing, so cameras without white balance still open.
                        myCamera.Parameters[PLCamera.BalanceWhiteAuto].TrySetValue("Off");
                        myCamera.Parameters[PLCamera.GainAuto].TrySetValue(PLCamera.GainAuto.Off);
                        myCamera.Parameters[PLCamera.ExposureAuto].TrySetValue(PLCamera.ExposureAuto.Off);
                        // Together with TriggerMode On, the software trigger source makes the
                        // camera wait for a software trigger instead of running freely.
                        myCamera.Parameters[PLCamera.TriggerSource].TrySetValue(PLCamera.TriggerSource.Software);
                        myCamera.Parameters[PLCamera.TriggerMode].TrySetValue(PLCamera.TriggerMode.On);

                        // The loop runs once, grabbing one frame with a 5000 ms timeout before the
                        // camera is reported open.
                        for (int j = 0; j < 1; j++)
                        {
                            IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                        }
                        bOpen = true;
                        return true;
                    }
                }
                // No enumerated name contained str_CamName, so nothing was opened.
                bOpen = false;
                return false;
            }
            catch(Exception ex)
            {
                string str_Err = ex.ToString();
                bOpen = false;
                // Releases a camera that may have been opened before the exception, so the next
                // open attempt starts from a closed device.
                CloseCamera();
                return false;
            }
        }
        /// <summary>
        /// Like OpenCamera, but it searches only GigE devices, needs an exact serial-number match,
        /// and sets the trigger source while leaving TriggerMode as the device already has it.
        /// </summary>
        public bool OpenColorCam(string str_CamName)
        {
            try
            {
                if (bOpen == true)
                    return true;
                allCameras = CameraFinder.Enumerate(DeviceType.GigE);
                int nSize = allCameras.Count;
                for (int i = 0; i < nSize; i++)
                {
                    string str_Name = allCameras[i][CameraInfoKey.SerialNumber];
                    if (str_Name == str_CamName)
                    {
                        myCamera = new Camera(allCameras[i]);
                        myCamera.Open();

                        myCamera.Parameters[PLCamera.BalanceWhiteAuto].TrySetValue("Off");
                        myCamera.Parameters[PLCamera.GainAuto].TrySetValue(PLCamera.GainAuto.Off);
                        myCamera.Parameters[PLCamera.ExposureAuto].TrySetValue(PLCamera.ExposureAuto.Off);
                        myCamera.Parameters[PLCamera.TriggerSource].TrySetValue(PLCamera.TriggerSource.Software);
                        for (int j = 0; j < 1; j++)
                        {
                            IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                            // A failed warm-up grab is only written to the console; the camera is
                            // still reported open.
                            if (!grabResult.GrabSucceeded)
                            {
                                // Error handling.
                                Console.WriteLine("Frame {0}: timeout.", j + 1);
                            }
                        }
                        bOpen = true;
                        return true;
                    }
                }

                bOpen = false;
                return false;
            }
            catch (Exception ex)
            {
                string str_Err = ex.ToString();
                bOpen = false;
                CloseCamera();
                return false;
            }
        }

        /// <summary>
        /// Grabs one frame at d_ExposureTime and returns it as a three-channel HALCON image.
        /// s_Message holds a text after a closed camera, a failed grab or an exception, and stays
        /// empty when image creation itself returns false.
        /// </summary>
        public bool ColorCamOneCrab(double d_ExposureTime, ref HalconDotNet.HObject m_Image, out string s_Message)
        {
            s_Message = "";
            if (bOpen == false)
            {
                s_Message = "相机未打开";
                return false;
            }
            try
            {
                // The exposure goes through ExposureParameter, so its unit and range are those of
                // whichever parameter the camera exposes.
                myCamera.Parameters[ExposureParameter].SetValue(d_ExposureTime);
                IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                if (grabResult.GrabSucceeded)
                {
                    // Any format other than packed RGB8 is converted first, so HALCON always gets
                    // three bytes per pixel in R, G, B order.
                    if (grabResult.PixelTypeValue!= PixelType.RGB8packed)
                    {
                        IntPtr intPtr;
                        // Three bytes per pixel: a 1920 x 1080 frame needs 1920*1080*3 = 6,220,800
                        // bytes.
                        byte[] buffer = new byte[grabResult.Width * grabResult.Height * 3];
                        PixelDataConverter converter = new PixelDataConverter();
                        converter.OutputPixelFormat = PixelType.RGB8packed;
                        converter.Convert(buffer, grabResult);

                        intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);

                        HalconDotNet.HOperatorSet.GenEmptyObj(out m_Image);
                        m_Image.Dispose();
                        // The interleaved "rgb" input with 8 bits per channel becomes a
                        // three-channel byte image of the grab's width and height.
                        HalconDotNet.HOperatorSet.GenImageInterleaved(out m_Image, intPtr, "rgb", grabResult.Width, grabResult.Height, 0, "byte", 0, 0, 0, 0, 8, 0);
                        GC.Collect();
                        if (m_Image != null && m_Image.IsInitialized())
                        {
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        // The frame is already packed RGB8, so the camera's own pixel array goes
                        // to HALCON without conversion.
                        byte[] buffer = grabResult.PixelData as byte[];
                        IntPtr intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);

                        HalconDotNet.HOperatorSet.GenEmptyObj(out m_Image);
                        m_Image.Dispose();
                        HalconDotNet.HOperatorSet.GenImageInterleaved(out m_Image, intPtr, "rgb", grabResult.Width, grabResult.Height, 0, "byte", 0, 0, 0, 0, 8, 0);
                        GC.Collect();
                        if (m_Image != null && m_Image.IsInitialized())
                        {
                            return true;
                        }
                        return false;
                    }
                }
                s_Message = "单祯采集失败";
                return false;
            }
            catch (Exception ex)
            {
                s_Message = string.Format("单祯采集错误：{0}", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Grabs at whatever exposure the camera already has, builds a single-channel byte image
        /// and draws it into the window without clearing the window or fitting its visible part.
        /// </summary>
        public bool OneGrab(ref HalconDotNet.HObject m_Image, HalconDotNet.HWindowControl hwd_Window)
        {
            if (bOpen == false)   return false;
            try
            {
                IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                if (grabResult.GrabSucceeded)
                {
                    HalconDotNet.HOperatorSet.GenEmptyObj(out m_Image);
                    m_Image.Dispose();
                    byte[] buffer = grabResult.PixelData as byte[];
                    IntPtr intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
                    // GenImage1 reads one byte per pixel, which suits 8-bit mono frames: a 640 x
                    // 480 frame is read as 307,200 bytes.
                    HalconDotNet.HOperatorSet.GenImage1(out m_Image, "byte", grabResult.Width, grabResult.Height, intPtr);
                    // The frame is drawn into the window's current part, so the view stays as it
                    // was set earlier.
                    HalconDotNet.HOperatorSet.DispObj(m_Image, hwd_Window.HalconWindow);
                    GC.Collect();
                    if (m_Image != null && m_Image.IsInitialized())
                    {
                        return true;
                    }
                        return false;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Writes the exposure to ExposureTimeAbs or ExposureTime, whichever the camera has, then
        /// grabs a mono byte image. The grab runs only if less than 20000 ms have passed since the
        /// stopwatch started; otherwise the method returns false.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HalconDotNet.HObject m_Image)
        {
            if (bOpen == false) return false;
            try
            {
                Stopwatch watch = new Stopwatch();
                watch.Start();
                double d_Exposure = myCamera.Parameters[ExposureParameter].GetValue();
                if (myCamera.Parameters.Contains(PLCamera.ExposureTimeAbs))
                {
                    myCamera.Parameters[PLCamera.ExposureTimeAbs].SetValue(d_ExposureTime);
                }
                else
                {
                    myCamera.Parameters[PLCamera.ExposureTime].SetValue(d_ExposureTime);
                }
                d_Exposure = myCamera.Parameters[ExposureParameter].GetValue();

                if (watch.ElapsedMilliseconds < 20000)
                {
                    IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                    if (grabResult.GrabSucceeded)
                    {
                        HalconDotNet.HOperatorSet.GenEmptyObj(out m_Image);
                        m_Image.Dispose();
                        byte[] buffer = grabResult.PixelData as byte[];
                        IntPtr intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
                        HalconDotNet.HOperatorSet.GenImage1(out m_Image, "byte", grabResult.Width, grabResult.Height, intPtr);
                        GC.Collect();
                        if (m_Image != null && m_Image.IsInitialized())
                        {
                            return true;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                string str_Err = ex.ToString();
                return false;
            }
        }
        /// <summary>
        /// Same grab as the other exposure overloads, but an exception's message goes to s_Error; a
        /// closed camera or a failed grab returns false with s_Error empty.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HalconDotNet.HObject m_Image,out string s_Error)
        {
            s_Error = "";
            if (bOpen == false) return false;
            try
            {
                myCamera.Parameters[ExposureParameter].SetValue(d_ExposureTime);
                IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                if (grabResult.GrabSucceeded)
                {
                    HalconDotNet.HOperatorSet.GenEmptyObj(out m_Image);
                    m_Image.Dispose();
                    byte[] buffer = grabResult.PixelData as byte[];
                    IntPtr intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
                    HalconDotNet.HOperatorSet.GenImage1(out m_Image, "byte", grabResult.Width, grabResult.Height, intPtr);
                    GC.Collect();
                    if (m_Image != null && m_Image.IsInitialized())
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                s_Error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Once the camera is open, ho_Image is replaced by an empty object before the grab, so a
        /// failed grab leaves it empty rather than holding the last frame. On a closed camera the
        /// caller's image stays untouched.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HalconDotNet.HObject ho_Image,bool b_Rotate)
        {
            if (bOpen == false) return false;
            HalconDotNet.HObject ho_OriginImage;
            HalconDotNet.HOperatorSet.GenEmptyObj(out ho_OriginImage);
            HalconDotNet.HOperatorSet.GenEmptyObj(out ho_Image);
            try
            {
                myCamera.Parameters[ExposureParameter].SetValue(d_ExposureTime);
                IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                if (grabResult.GrabSucceeded)
                {
                    byte[] buffer = grabResult.PixelData as byte[];
                    IntPtr intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
                    // With b_Rotate the frame is first built in ho_OriginImage and then turned by
                    // 180 degrees into ho_Image.
                    if (b_Rotate == true)
                    {
                        ho_OriginImage.Dispose();
                        HalconDotNet.HOperatorSet.GenImage1(out ho_OriginImage, "byte", grabResult.Width, grabResult.Height, intPtr);
                        ho_Image.Dispose();
                        // A 180 degree turn keeps the width and height, so ho_Image has the grab's
                        // size.
                        HalconDotNet.HOperatorSet.RotateImage(ho_OriginImage, out ho_Image, 180, "constant");
                    }
                    else
                    {
                        ho_Image.Dispose();
                        HalconDotNet.HOperatorSet.GenImage1(out ho_Image, "byte", grabResult.Width, grabResult.Height, intPtr);
                    }
                    GC.Collect();
                    if (ho_Image != null && ho_Image.IsInitialized())
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as the rotation overload above, but s_Error gets the exception's full ToString
        /// text, stack trace included.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HalconDotNet.HObject ho_Image, bool b_Rotate,out string s_Error)
        {
            s_Error = "";
            if (bOpen == false) return false;
            HalconDotNet.HObject ho_OriginImage;
            HalconDotNet.HOperatorSet.GenEmptyObj(out ho_OriginImage);
            HalconDotNet.HOperatorSet.GenEmptyObj(out ho_Image);
            try
            {
                myCamera.Parameters[ExposureParameter].SetValue(d_ExposureTime);
                IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                if (grabResult.GrabSucceeded)
                {
                    byte[] buffer = grabResult.PixelData as byte[];
                    IntPtr intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
                    if (b_Rotate == true)
                    {
                        ho_OriginImage.Dispose();
                        HalconDotNet.HOperatorSet.GenImage1(out ho_OriginImage, "byte", grabResult.Width, grabResult.Height, intPtr);
                        ho_Image.Dispose();
                        HalconDotNet.HOperatorSet.RotateImage(ho_OriginImage, out ho_Image, 180, "constant");
                    }
                    else
                    {
                        ho_Image.Dispose();
                        HalconDotNet.HOperatorSet.GenImage1(out ho_Image, "byte", grabResult.Width, grabResult.Height, intPtr);
                    }
                    GC.Collect();
                    if (ho_Image != null && ho_Image.IsInitialized())
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                s_Error = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Grabs at d_ExposureTime, fits the window's visible part to the whole image, clears the
        /// window and then draws the frame.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HalconDotNet.HObject m_Image, HalconDotNet.HWindowControl hwd_Window)
        {
            if (bOpen == false) return false;
            try
            {
                myCamera.Parameters[ExposureParameter].SetValue(d_ExposureTime);
                IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                if (grabResult.GrabSucceeded)
                {
                    HalconDotNet.HOperatorSet.GenEmptyObj(out m_Image);
                    m_Image.Dispose();
                    HalconDotNet.HTuple htWidth, htHeight;
                    byte[] buffer = grabResult.PixelData as byte[];
                    IntPtr intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
                    HalconDotNet.HOperatorSet.GenImage1(out m_Image, "byte", grabResult.Width, grabResult.Height, intPtr);
                    HalconDotNet.HOperatorSet.GetImageSize(m_Image, out htWidth, out htHeight);
                    // Part corners are inclusive pixel coordinates: a 2592 x 1944 image gives rows
                    // 0 to 1943 and columns 0 to 2591.
                    HalconDotNet.HOperatorSet.SetPart(hwd_Window.HalconWindow, 0, 0, htHeight - 1, htWidth - 1);

                    HalconDotNet.HOperatorSet.SetSystem("flush_graphic", "false");      //加载的时候先不刷新
                    HalconDotNet.HOperatorSet.ClearWindow(hwd_Window.HalconWindow);
                    // Flushing is turned back on before DispObj, so the cleared window and the new
                    // frame show up together.
                    HalconDotNet.HOperatorSet.SetSystem("flush_graphic", "true");

                    HalconDotNet.HOperatorSet.DispObj(m_Image, hwd_Window.HalconWindow);
                    GC.Collect();
                    if (m_Image != null && m_Image.IsInitialized())
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Same as the overload above, but with b_SetPart false the window keeps whatever part it
        /// already shows instead of fitting the new image.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HalconDotNet.HObject m_Image, HalconDotNet.HWindowControl hwd_Window, bool b_SetPart)
        {
            if (bOpen == false) return false;
            try
            {
                myCamera.Parameters[ExposureParameter].SetValue(d_ExposureTime);
                IGrabResult grabResult = myCamera.StreamGrabber.GrabOne(5000);
                if (grabResult.GrabSucceeded)
                {
                    HalconDotNet.HOperatorSet.GenEmptyObj(out m_Image);
                    m_Image.Dispose();
                    HalconDotNet.HTuple htWidth, htHeight;
                    byte[] buffer = grabResult.PixelData as byte[];
                    IntPtr intPtr = System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0);
                    HalconDotNet.HOperatorSet.GenImage1(out m_Image, "byte", grabResult.Width, grabResult.Height, intPtr);
                    if (b_SetPart)
                    {
                        HalconDotNet.HOperatorSet.GetImageSize(m_Image, out htWidth, out htHeight);
                        // The part is fitted only here, so the window shows the full frame
                        // whatever zoom it had before.
                        HalconDotNet.HOperatorSet.SetPart(hwd_Window.HalconWindow, 0, 0, htHeight - 1, htWidth - 1);
                    }

                    HalconDotNet.HOperatorSet.SetSystem("flush_graphic", "false");      //加载的时候先不刷新
                    HalconDotNet.HOperatorSet.ClearWindow(hwd_Window.HalconWindow);
                    HalconDotNet.HOperatorSet.SetSystem("flush_graphic", "true");

                    HalconDotNet.HOperatorSet.DispObj(m_Image, hwd_Window.HalconWindow);
                    GC.Collect();
                    if (m_Image != null && m_Image.IsInitialized())
                    {
                        return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Closes and disposes the device if there is one. bOpen ends false in every case, and
        /// false is returned only when Close or Dispose throws.
        /// </summary>
        public bool CloseCamera()
        {
            try
            {
                if (myCamera != null)
                {
                    myCamera.Close();
                    myCamera.Dispose();
                    // Cleared so that the next open creates a new Camera object, and the null
                    // check above skips a second close.
                    myCamera = null;
                }
                bOpen = false;
                return true;
            }
            catch
            {
                bOpen = false;
                return false;
            }
        }
    }
}
