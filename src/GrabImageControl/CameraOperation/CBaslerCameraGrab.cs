/*
 * Wraps the pylon C .NET API behind ICamera so that a Basler camera can be found by its
 * UserDefinedName, opened, and used for single-frame grabs that become HALCON images, optionally
 * drawn into a HWindowControl. Two fields are shared by all methods. The bOpen flag makes every
 * OpenCamera overload return early once it is set and makes every grab method refuse to run until
 * it is set; CloseCamera clears it. The hDev handle is stored by OpenCamera and reused by each
 * grab. Each grab calls DeviceGrabSingleFrame on stream channel 0 with a blocking timeout, then
 * builds the image with GenImage1 for 8-bit mono data, or converts to RGB8 packed and calls
 * GenImageInterleaved.
 */
using System;
using System.Text;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using PylonC.NET;
using HalconDotNet;

using Encoding = System.Text.Encoding;


namespace CameraOperation
{
    /// <summary>
    /// Holds one device handle, so an instance drives one camera at a time: OpenCamera returns
    /// early while bOpen is set, and a new device is only opened after CloseCamera.
    /// </summary>
    public class CBaslerCameraGrab:ICamera
    {
        const uint NUM_GRABS = 20;
        const uint NUM_BUFFERS = 5;
        PylonC.NET.PYLON_STREAMGRABBER_HANDLE hStg;

        /// <summary>
        /// Starts as an empty handle; OpenCamera replaces it with the handle from
        /// CreateDeviceByIndex, and CloseCamera checks IsValid before closing and destroying
        /// whatever it holds.
        /// </summary>
        PylonC.NET.PYLON_DEVICE_HANDLE hDev = new PYLON_DEVICE_HANDLE();

        /// <summary>
        /// Set true only at the end of a successful OpenCamera path and set false by CloseCamera or
        /// by any OpenCamera failure; each grab method tests it before touching hDev.
        /// </summary>
        public bool bOpen = false;

        public CBaslerCameraGrab()
        {
        }

        /// <summary>
        /// Reports the cached flag rather than asking the device through DeviceIsOpen, so it
        /// reflects only what OpenCamera and CloseCamera last recorded.
        /// </summary>
        public bool GetCameraOpenStatus()
        {
            return this.bOpen;
        }
        public uint GetCameraNum()
        {
            // Enumerates again on each call; the count is the index range 0..count-1 that
            // OpenCamera walks with GetDeviceInfoHandle.
            return PylonC.NET.Pylon.EnumerateDevices();
        }
        /// <summary>
        /// Opens the first camera whose UserDefinedName equals str_CamName, forces Mono8, switches
        /// off the available start triggers, applies the caller's GigE packet size and takes one
        /// 500 ms test frame. Returns false if no name matches or if any pylon call throws.
        /// </summary>
        public bool OpenCamera(string str_CamName,uint i_GevSCPSPacketSize)
        {
            try
            {
                // A repeat call after a successful open does nothing, so a different camera name
                // or packet size passed here is ignored until CloseCamera runs.
                if (this.bOpen == true)
                {
                    return true;
                }
                uint devicesCnt;

                // Starts null; DeviceGrabSingleFrame allocates or fills it through the ref
                // parameter.
                PylonBuffer<Byte> pBufferTmp = null;
                // Enumeration has to run first because GetDeviceInfoHandle and CreateDeviceByIndex
                // index into the list it builds.
                devicesCnt = PylonC.NET.Pylon.EnumerateDevices();

                for (uint i = 0; i < devicesCnt; i++)
                {
                    PYLON_DEVICE_INFO_HANDLE hDI = PylonC.NET.Pylon.GetDeviceInfoHandle(i);
                    // Plain string equality, so the match is case-sensitive and exact; if several
                    // devices share the name, the lowest index wins.
                    string sTmp = PylonC.NET.Pylon.DeviceInfoGetPropertyValueByName(hDI, "UserDefinedName");
                    if (sTmp == str_CamName)
                    {
                        this.hDev = PylonC.NET.Pylon.CreateDeviceByIndex(i);
                        // Control access is needed to write the features below and Stream access
                        // to grab frames; both are requested in one open.
                        PylonC.NET.Pylon.DeviceOpen(this.hDev, (uint)(EPylonAccessMode.Control | EPylonAccessMode.Stream));
                        // The throw below lands in this method's catch, so the caller only sees
                        // false.
                        bool bPFNAvail = PylonC.NET.Pylon.DeviceFeatureIsAvailable(this.hDev, "EnumEntry_PixelFormat_Mono8");
                        if (!bPFNAvail)
                        {
                            throw new Exception("Device doesn't support the Mono8 pixel format.");
                        }
                        // Set the pixel format to Mono8, where gray values will be output as 8 bit values for each pixel.
                        PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "PixelFormat", "Mono8");

                        // We need to disable the trigger mode in order to be able to poll the
                        // camera for images. Grabbing images continuously is only possible in trigger mode off

                        // Disable acquisition start trigger if available
                        bool bATAvail = PylonC.NET.Pylon.DeviceFeatureIsAvailable(this.hDev, "EnumEntry_TriggerSelector_AcquisitionStart");
                        // TriggerMode applies to whichever trigger TriggerSelector currently
                        // names, so each block selects its trigger first and then turns it off; a
                        // camera that lacks a given selector entry just skips that block.
                        if (bATAvail)
                        {
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerSelector", "AcquisitionStart");
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerMode", "Off");
                        }

                        // Disable frame burst start trigger if available
                        bool bFSAvail = PylonC.NET.Pylon.DeviceFeatureIsAvailable(this.hDev, "EnumEntry_TriggerSelector_FrameBurstStart");
                        if (bFSAvail)
                        {
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerSelector", "FrameBurstStart");
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerMode", "Off");
                        }

                        // Disable frame start trigger if available
                        bool bFBSAvail = PylonC.NET.Pylon.DeviceFeatureIsAvailable(this.hDev, "EnumEntry_TriggerSelector_FrameStart");
                        if (bFBSAvail)
                        {
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerSelector", "FrameStart");
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerMode", "Off");
                        }

                        // For GigE cameras, we recommend increasing the packet size for better
                        // performance. When the network adapter supports jumbo frames, set the packet
                        // size to a value > 1500, e.g., to 8192. Here the packet size passed
                        // by the caller is used.

                        // Set the GigE packet size parameter if available
                        // GigE Parameter "GevSCPSPacketSize" can be read to ascertain if network setup is good.
                        bool bIsGigE = PylonC.NET.Pylon.DeviceFeatureIsWritable (this.hDev, "GevSCPSPacketSize");
                        // Writability of GevSCPSPacketSize is used as the GigE test; devices
                        // without the feature skip the packet size setting.
                        if (bIsGigE)
                        {
                            PylonC.NET.Pylon.DeviceSetIntegerFeature(this.hDev, "GevSCPSPacketSize", i_GevSCPSPacketSize);
                        }
                        // The loop runs once: a single test grab. A timeout is only written to the
                        // console and does not stop the open from succeeding.
                        for (int j = 0; j < 1; j++)
                        {
                            // Wait for an image and then retrieve it. A timeout of 500 ms is used.
                            PylonGrabResult_t grabResult;
                            if (!PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref pBufferTmp, out grabResult, 500))
                            {
                                Console.WriteLine("Frame {0}: timeout.", j + 1);
                            }
                        }
                        // The test frame's pixels are discarded; only the grab itself was needed.
                        pBufferTmp.Dispose();
                        pBufferTmp = null;

                        this.bOpen = true;
                   
                        return true;
                    }
                }
                // Reached when the enumeration has no device with a matching name, including when
                // no devices are attached.
                this.bOpen = false;
                return false;

            }
            catch
            {
                // Any exception from enumeration, opening or feature setting ends here and leaves
                // bOpen false.
                this.bOpen = false;
                return false;
            }
        }

        /// <summary>
        /// Same open sequence as the packet-size overload, except the packet size is fixed at 1500
        /// and the test frame is kept: it is stored in m_Image and drawn into hwd_Window with the
        /// window part fitted to the full image.
        /// </summary>
        public bool OpenCamera(ref HObject m_Image, HWindowControl hwd_Window, string str_CamName)
        //打开相机
        {
            try
            {
                if (this.bOpen == true)
                {
                    return true;
                }
                uint devicesCnt;

                PylonBuffer<Byte> pBufferTmp = null;
                devicesCnt = PylonC.NET.Pylon.EnumerateDevices();

                for (uint i = 0; i < devicesCnt; i++)
                {
                    PYLON_DEVICE_INFO_HANDLE hDI = PylonC.NET.Pylon.GetDeviceInfoHandle(i);
                    string sTmp = PylonC.NET.Pylon.DeviceInfoGetPropertyValueByName(hDI, "UserDefinedName");
                    if (sTmp == str_CamName)
                    {
                        this.hDev = PylonC.NET.Pylon.CreateDeviceByIndex(i);
                        PylonC.NET.Pylon.DeviceOpen(this.hDev, (uint)(EPylonAccessMode.Control | EPylonAccessMode.Stream));
                        bool bPFNAvail = PylonC.NET.Pylon.DeviceFeatureIsAvailable(this.hDev, "EnumEntry_PixelFormat_Mono8");
                        if (!bPFNAvail)
                        {
                            throw new Exception("Device doesn't support the Mono8 pixel format.");
                        }

                        // Set the pixel format to Mono8, where gray values will be output as 8 bit values for each pixel.
                        PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "PixelFormat", "Mono8");

                        // We need to disable the trigger mode in order to be able to poll the
                        // camera for images. Grabbing images continuously is only possible in trigger mode off

                        // Disable acquisition start trigger if available
                        bool bATAvail = PylonC.NET.Pylon.DeviceFeatureIsAvailable(this.hDev, "EnumEntry_TriggerSelector_AcquisitionStart");
                        if (bATAvail)
                        {
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerSelector", "AcquisitionStart");
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerMode", "Off");
                        }

                        // Disable frame burst start trigger if available
                        bool bFSAvail = PylonC.NET.Pylon.DeviceFeatureIsAvailable(this.hDev, "EnumEntry_TriggerSelector_FrameBurstStart");
                        if (bFSAvail)
                        {
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerSelector", "FrameBurstStart");
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerMode", "Off");
                        }

                        // Disable frame start trigger if available
                        bool bFBSAvail = PylonC.NET.Pylon.DeviceFeatureIsAvailable(this.hDev, "EnumEntry_TriggerSelector_FrameStart");
                        if (bFBSAvail)
                        {
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerSelector", "FrameStart");
                            PylonC.NET.Pylon.DeviceFeatureFromString(this.hDev, "TriggerMode", "Off");
                        }

                        // For GigE cameras, we recommend increasing the packet size for better
                        // performance. When the network adapter supports jumbo frames, set the packet
                        // size to a value > 1500, e.g., to 8192. In this sample, we only set the packet size
                        // to 1500.

                        // Set the GigE packet size parameter if available
                        // GigE Parameter "GevSCPSPacketSize" can be read to ascertain if network setup is good.
                        bool bIsGigE = PylonC.NET.Pylon.DeviceFeatureIsWritable(this.hDev, "GevSCPSPacketSize");
                        if (bIsGigE)
                        {
                            // Fixed value for this overload; the other OpenCamera overload takes
                            // the packet size from its caller.
                            PylonC.NET.Pylon.DeviceSetIntegerFeature(this.hDev, "GevSCPSPacketSize", 1500);
                        }

                        for (int j = 0; j < 1; j++)
                        {
                            // Wait for an image and then retrieve it. A timeout of 500 ms is used.
                            PylonGrabResult_t grabResult;
                            if (!PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref pBufferTmp, out grabResult, 500))
                            {
                                Console.WriteLine("Frame {0}: timeout.", j + 1);
                            }
                            // The image is built from the status in grabResult, not from the
                            // boolean that DeviceGrabSingleFrame returns; only a Grabbed status
                            // produces an image.
                            if (grabResult.Status == EPylonGrabStatus.Grabbed)
                            {
                                // Creating an empty object and disposing it leaves m_Image with no
                                // live HALCON data before GenImage1 assigns the new frame.
                                HOperatorSet.GenEmptyObj(out m_Image);
                                m_Image.Dispose();
                                // GenImage1 copies the 8-bit pixels from the pylon buffer, which
                                // is why that buffer can be disposed after the loop.
                                HOperatorSet.GenImage1(out m_Image, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);

                                HTuple h, w;

                                // GetImageSize returns width before height.
                                HOperatorSet.GetImageSize(m_Image, out w, out h);

                                // Fits the window part to the whole image: for a 2592 x 1944 frame
                                // the part is rows 0..1943 and columns 0..2591, so the full frame
                                // fills the window.
                                HOperatorSet.SetPart(hwd_Window.HalconWindow, 0, 0, h - 1, w - 1);
                                HOperatorSet.ClearWindow(hwd_Window.HalconWindow);
                                HOperatorSet.DispObj(m_Image, hwd_Window.HalconWindow);

                            }
                        }
                        pBufferTmp.Dispose();
                        pBufferTmp = null;

                        this.bOpen = true;
                  
                        return true;
                    }
                }
                this.bOpen = false;
                return false;

            }
            catch
            {
                this.bOpen = false;
                return false;
            }
        }

        /// <summary>
        /// Opens the named camera with Control and Stream access but changes no features and takes
        /// no test frame, so pixel format and triggers stay as the camera has them.
        /// </summary>
        public bool OpenCamera(string CamName)
        //打开相机
        {
            if (this.bOpen == true)
                return true;
            try
            {
                // Cleared before the search so that both the no-match path and the catch path
                // leave bOpen false.
                bOpen = false;
                PylonBuffer<byte> buffer = null;
                uint devicesCnt = PylonC.NET.Pylon.EnumerateDevices();
                for (uint i = 0; i < devicesCnt; i++)
                {
                    PYLON_DEVICE_INFO_HANDLE hDI = PylonC.NET.Pylon.GetDeviceInfoHandle(i);
                    string sTmp =
                        PylonC.NET.Pylon.DeviceInfoGetPropertyValueByName(hDI, "UserDefinedName");

                    if (sTmp == CamName)
                    {
                        hDev = PylonC.NET.Pylon.CreateDeviceByIndex(i);

                        PylonC.NET.Pylon.DeviceOpen(hDev, (uint)(EPylonAccessMode.Control | EPylonAccessMode.Stream));
                        bOpen = true;
                        return true;
                    }
                }
                bOpen = false;
                return false;
            }
            catch (System.Exception ex)
            {
                // Failures are passed as message text to KiteSetting.CPublic.InsertNote instead of
                // being rethrown.
                KiteSetting.CPublic.InsertNote(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Sets the exposure, grabs one frame with a 5000 ms timeout, converts whatever pixel type
        /// arrived into RGB8 packed and returns it as a three-channel HALCON image; s_Message
        /// explains a false result.
        /// </summary>
        public bool ColorCamOneCrab(double d_ExposureTime, ref HObject m_Image, out string s_Message)
        {
            s_Message = "";
            if (!bOpen)
            {
                // Returned without touching the device when no OpenCamera call has succeeded.
                s_Message = "相机未打开";
                return false;
            }

            try
            {
                // If the exposure feature can't be written, the exception goes to the catch below
                // and its text is appended to s_Message.
                PylonC.NET.Pylon.DeviceSetFloatFeature(hDev, "ExposureTimeAbs", d_ExposureTime);//set Exposuretime 
                PylonGrabResult_t grabResult;
                PylonBuffer<Byte> pBufferGrabed = null;
                PylonBuffer<Byte> pBufferOut = null;
                PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConvert = null;
                // The return value is not checked; grabResult.Status decides what happens next.
                PylonC.NET.Pylon.DeviceGrabSingleFrame(hDev, 0, ref pBufferGrabed, out grabResult, 5000);
                if (grabResult.Status == EPylonGrabStatus.Grabbed)
                {
                    hConvert = PylonC.NET.Pylon.ImageFormatConverterCreate();

                    PylonC.NET.Pylon.ImageFormatConverterSetOutputPixelFormat(hConvert, EPylonPixelType.PixelType_RGB8packed);
                    // Padding 0 makes each output row exactly SizeX * 3 bytes, for example 3840
                    // bytes for a 1280-pixel-wide frame, which is the tight layout the interleaved
                    // image reader below is given.
                    PylonC.NET.Pylon.ImageFormatConverterSetOutputPaddingX(hConvert, 0);
                    // Input type, size and row padding come from the grab result, so the converter
                    // handles any source format it supports; TopDown keeps row 0 at the top.
                    PylonC.NET.Pylon.ImageFormatConverterConvert(hConvert, ref pBufferOut, pBufferGrabed, grabResult.PixelType,
                                                                (uint)grabResult.SizeX, (uint)grabResult.SizeY, (uint)grabResult.PaddingX, EPylonImageOrientation.ImageOrientation_TopDown);

                    HOperatorSet.GenEmptyObj(out m_Image);
                    m_Image.Dispose();
                    // Reads the packed buffer as 8-bit R, G, B channels into an image of SizeX by
                    // SizeY.
                    HOperatorSet.GenImageInterleaved(out m_Image, pBufferOut.Pointer, "rgb",
                                               grabResult.SizeX, grabResult.SizeY, 0, "byte", 0, 0, 0, 0, 8, 0);
                    // Both pylon buffers and the converter are released only after HALCON has
                    // built its own image from the converted data.
                    pBufferGrabed.Dispose();
                    pBufferOut.Dispose();
                    PylonC.NET.Pylon.ImageFormatConverterDestroy(hConvert);

                     // The result is whether m_Image ended up initialized, not just whether the
                     // grab succeeded.
                     return m_Image != null ? m_Image.IsInitialized() : false;
                }
                else
                {
                    // Covers any status other than Grabbed, such as a failed frame or a timeout.
                    s_Message = "单祯采集失败";
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                s_Message = "单祯采集错误：" + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Grabs with the exposure the camera already has, a 500 ms timeout and no change to the
        /// window part, so the frame is drawn at the window's current zoom and position.
        /// </summary>
        public bool OneGrab(ref HObject m_Image, HWindowControl hwd_Window)
        //一次采集并显示
        {
            try
            {
                if (!bOpen)
                    return false;


                PylonGrabResult_t grabResult;
                PylonBuffer<Byte> pBufferTmp = null;

  
                // The return value is ignored; a timeout shows up as a non-Grabbed status and
                // gives false.
                PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref  pBufferTmp, out grabResult, 500);

                if (grabResult.Status == EPylonGrabStatus.Grabbed)
                {
                    HOperatorSet.GenEmptyObj(out m_Image);
                    m_Image.Dispose();
                    HOperatorSet.GenImage1(out m_Image, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);
                    pBufferTmp.Dispose();

                    HOperatorSet.DispObj(m_Image, hwd_Window.HalconWindow);

                    return m_Image != null ? m_Image.IsInitialized() : false;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sets the exposure, grabs with a 5000 ms timeout and picks the conversion by the camera's
        /// current PixelFormat, giving a one-channel image for Mono8 and a three-channel RGB image
        /// otherwise.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject m_Image)
        //一次采集
        {
            if (!bOpen)
                return false;
            try
            {
                PylonC.NET.Pylon.DeviceSetFloatFeature(this.hDev, "ExposureTimeAbs", d_ExposureTime);
                PylonGrabResult_t grabResult;
                PylonBuffer<Byte> pBufferGrabed = null;
                PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref  pBufferGrabed, out grabResult, 5000); 
                if (grabResult.Status == EPylonGrabStatus.Grabbed)
                {
                    HOperatorSet.GenEmptyObj(out m_Image);
                    m_Image.Dispose();

                    // Queried on every grab, so a pixel format changed since opening is still
                    // handled; for example a value of "BayerRG8" does not contain "Mono8" and
                    // takes the RGB conversion branch.
                    if (PylonC.NET.Pylon.DeviceFeatureToString(hDev, "PixelFormat").Contains("Mono8"))
                    {
                        HOperatorSet.GenImage1(out m_Image, "byte", grabResult.SizeX, grabResult.SizeY, pBufferGrabed.Pointer);
                    }
                    else
                    {
                        // Converter and output buffer are local to this branch and released inside
                        // it.
                        PYLON_IMAGE_FORMAT_CONVERTER_HANDLE hConvert = null;
                        PylonBuffer<Byte> pBufferOut = null;

                        hConvert = PylonC.NET.Pylon.ImageFormatConverterCreate();
                        PylonC.NET.Pylon.ImageFormatConverterSetOutputPixelFormat(hConvert, EPylonPixelType.PixelType_RGB8packed);
                        PylonC.NET.Pylon.ImageFormatConverterSetOutputPaddingX(hConvert, 0);
                        PylonC.NET.Pylon.ImageFormatConverterConvert(hConvert, ref pBufferOut, pBufferGrabed, grabResult.PixelType,
                                                                  (uint)grabResult.SizeX, (uint)grabResult.SizeY, (uint)grabResult.PaddingX, EPylonImageOrientation.ImageOrientation_TopDown);

                        HOperatorSet.GenEmptyObj(out m_Image);
                        m_Image.Dispose();
                        HOperatorSet.GenImageInterleaved(out m_Image, pBufferOut.Pointer, "rgb",
                                                   grabResult.SizeX, grabResult.SizeY, 0, "byte", 0, 0, 0, 0, 8, 0);
                        pBufferOut.Dispose();

                        PylonC.NET.Pylon.ImageFormatConverterDestroy(hConvert);
                    }
                    // The grabbed buffer is released after either branch has built its image.
                    pBufferGrabed.Dispose();
                    return m_Image != null ? m_Image.IsInitialized() : false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Mono-only variant with a 500 ms timeout that reports exceptions through s_Error; s_Error
        /// stays empty when the result is false only because the camera was not open or the status
        /// was not Grabbed.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject m_Image, out string s_Error)
        //一次采集
        {
            s_Error = "";
            if (!bOpen)
                return false;
            try
            {
                PylonC.NET.Pylon.DeviceSetFloatFeature(this.hDev, "ExposureTimeAbs", d_ExposureTime);

                PylonGrabResult_t grabResult;
                PylonBuffer<Byte> pBufferTmp = null;


                PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref  pBufferTmp, out grabResult, 500); 
                if (grabResult.Status == EPylonGrabStatus.Grabbed)
                {
                    HOperatorSet.GenEmptyObj(out m_Image);
                    m_Image.Dispose();
                    HOperatorSet.GenImage1(out m_Image, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);
                    pBufferTmp.Dispose();

                    return m_Image != null ? m_Image.IsInitialized() : false;
                }
              
                return false;
            }
            catch(Exception ex)
            {
                s_Error = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Grabs one Mono8-style frame with a 500 ms timeout and, when b_Rotate is set, turns it
        /// 180 degrees before returning it.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject ho_Image, bool b_Rotate)
        //一次采集
        {
            if (!bOpen)
                return false;
            // Temporary holder for the unrotated frame so that ho_Image can receive the rotated
            // copy.
            HObject hobj = new HObject();
            HOperatorSet.GenEmptyObj(out hobj);
            // ho_Image is reset to an empty object before grabbing, so a failed grab leaves the
            // caller an empty object rather than the previous frame; when the camera is not open
            // the earlier return leaves it untouched.
            HOperatorSet.GenEmptyObj(out ho_Image);

            try
            {
                PylonC.NET.Pylon.DeviceSetFloatFeature(this.hDev, "ExposureTimeAbs", d_ExposureTime);
                PylonGrabResult_t grabResult;
                PylonBuffer<Byte> pBufferTmp = null;

               
                PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref pBufferTmp, out grabResult, 500);
                if (grabResult.Status == EPylonGrabStatus.Grabbed)
                {

                    if (b_Rotate)
                    {
                        hobj.Dispose();
                        HOperatorSet.GenImage1(out hobj, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);
                        ho_Image.Dispose();
                        // Rotates 180 degrees about the image center; "constant" is the
                        // interpolation mode passed to RotateImage.
                        HOperatorSet.RotateImage(hobj, out ho_Image, 180, "constant");
                    }
                    else
                    {
                        ho_Image.Dispose();
                        HOperatorSet.GenImage1(out ho_Image, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);
                    }
                    // The temporary is disposed on both branches; in the non-rotating branch it
                    // still holds only the empty object.
                    hobj.Dispose();
                    pBufferTmp.Dispose();
                    return ho_Image != null ? ho_Image.IsInitialized() : false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Same grab and optional rotation as the overload above, with any exception message
        /// returned in s_Error.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject ho_Image,bool b_Rotate,out string s_Error)
        //一次采集
        {
            s_Error = "";
            if (!bOpen)
                return false;
            HObject hobj = new HObject();
            HOperatorSet.GenEmptyObj(out hobj);
            HOperatorSet.GenEmptyObj(out ho_Image);

            try
            {
                PylonC.NET.Pylon.DeviceSetFloatFeature(this.hDev, "ExposureTimeAbs", d_ExposureTime);
                PylonGrabResult_t grabResult;
                PylonBuffer<Byte> pBufferTmp = null;


                PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref pBufferTmp, out grabResult, 500);
                if (grabResult.Status == EPylonGrabStatus.Grabbed)
                {

                    if (b_Rotate)
                    {
                        hobj.Dispose();
                        HOperatorSet.GenImage1(out hobj, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);
                        ho_Image.Dispose();
                        HOperatorSet.RotateImage(hobj, out ho_Image, 180, "constant");
                    }
                    else
                    {
                        ho_Image.Dispose();
                        HOperatorSet.GenImage1(out ho_Image, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);
                    }
                    hobj.Dispose();
                    pBufferTmp.Dispose();
                    return ho_Image != null ? ho_Image.IsInitialized() : false;
                }
                return false;
            }
            catch(Exception ex)
            {
                s_Error = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Sets the exposure, grabs a mono frame with a 500 ms timeout, fits the window part to the
        /// image and redraws the window with the new frame.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject m_Image, HWindowControl hwd_Window)
        //一次采集并显示
        {
            if (!bOpen)
                return false;

            try
            {
                PylonC.NET.Pylon.DeviceSetFloatFeature(this.hDev, "ExposureTimeAbs", d_ExposureTime);

                PylonGrabResult_t grabResult;
                PylonBuffer<Byte> pBufferTmp = null;


                PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref  pBufferTmp, out grabResult, 500); 
                if (grabResult.Status == EPylonGrabStatus.Grabbed)
                {
                    HOperatorSet.GenEmptyObj(out m_Image);


                    m_Image.Dispose();

                    HOperatorSet.GenImage1(out m_Image, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);
                    pBufferTmp.Dispose();
                    HTuple h, w;
                    HOperatorSet.GetImageSize(m_Image, out w, out h);

                    HOperatorSet.SetPart(hwd_Window.HalconWindow, 0, 0, h - 1, w - 1);

                    // The clear runs with flushing off so the blank window is not pushed to the
                    // screen on its own; flushing is on again before DispObj so the new frame
                    // appears in one update. flush_graphic is a global HALCON setting, so it also
                    // affects other windows while it is off.
                    HOperatorSet.SetSystem("flush_graphic", "false");
                    HOperatorSet.ClearWindow(hwd_Window.HalconWindow);
                    HOperatorSet.SetSystem("flush_graphic", "true");
                    HOperatorSet.DispObj(m_Image, hwd_Window.HalconWindow);

                    return m_Image != null ? m_Image.IsInitialized() : false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Like the overload above, but b_SetPart chooses whether to refit the window part; false
        /// keeps the caller's current zoom and pan.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject m_Image, HWindowControl hwd_Window,bool b_SetPart)
        //一次采集并显示
        {
            if (!bOpen)
                return false;

            try
            {
                PylonC.NET.Pylon.DeviceSetFloatFeature(this.hDev, "ExposureTimeAbs", d_ExposureTime);

                PylonGrabResult_t grabResult;
                PylonBuffer<Byte> pBufferTmp = null;


                PylonC.NET.Pylon.DeviceGrabSingleFrame(this.hDev, 0, ref  pBufferTmp, out grabResult, 500); 
                if (grabResult.Status == EPylonGrabStatus.Grabbed)
                {
                    HOperatorSet.GenEmptyObj(out m_Image);

                    m_Image.Dispose();
                    HOperatorSet.GenImage1(out m_Image, "byte", grabResult.SizeX, grabResult.SizeY, pBufferTmp.Pointer);
                    pBufferTmp.Dispose();
                    if (b_SetPart)
                    {
                        HTuple h, w;
                        HOperatorSet.GetImageSize(m_Image, out w, out h);

                       HOperatorSet.SetPart(hwd_Window.HalconWindow, 0, 0, h - 1, w - 1);
                    }

                    HOperatorSet.SetSystem("flush_graphic", "false");
                    HOperatorSet.ClearWindow(hwd_Window.HalconWindow);
                    HOperatorSet.SetSystem("flush_graphic", "true");
                    HOperatorSet.DispObj(m_Image, hwd_Window.HalconWindow);

                    return m_Image != null ? m_Image.IsInitialized() : false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Closes and destroys the device if the handle is valid and returns true even when nothing
        /// was open; bOpen is cleared on both the success and the exception path, so the next
        /// OpenCamera searches the devices again.
        /// </summary>
        public bool CloseCamera()
        //关闭相机
        {
            try
            {
                // 释放相机.
                if (this.hDev != null && this.hDev.IsValid)
                {
                    // close camera if it is open.
                    if (PylonC.NET.Pylon.DeviceIsOpen(this.hDev))
                    {
                        PylonC.NET.Pylon.DeviceClose(this.hDev);
                    }
                    // Destroying the device after closing it releases the handle that
                    // CreateDeviceByIndex returned.
                    PylonC.NET.Pylon.DestroyDevice(this.hDev);
                }
                this.bOpen = false;
                return true;
            }
            catch
            {
                this.bOpen = false;
                return false;
            }
             
        }
    }
}
