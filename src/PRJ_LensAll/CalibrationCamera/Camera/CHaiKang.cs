/*
 * Opens a GigE or USB3 camera through the MvCamCtrl.NET SDK by matching its user-defined name,
 * grabs single frames into an unmanaged buffer and wraps them as Halcon images, and closes the
 * device. OpenCamera fills the shared device list, creates and opens the matching device on
 * m_MyCamera and sets bOpen. OneGrab and CloseCamera then act on that same handle, so OpenCamera
 * must succeed first. The grab buffer and its size are kept between grabs, and a new buffer is
 * allocated only when a frame's payload is larger than the current one.
 */
using HalconDotNet;
using MvCamCtrl.NET;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace CameraOperation
{
    public class CHaiKang : ICamera
    {
        public bool GetCameraOpenStatus()
        {
            // Reports the flag kept by OpenCamera and CloseCamera; it does not query the device.
            return bOpen;
        }



        /* 枚举、打开设备*/

        bool bOpen = false;
        MyCamera m_MyCamera = new MyCamera();


        /// <summary>
        /// 枚举海康设备
        /// </summary>
        bool DeviceListAcq()
        {
            // ch:创建设备列表 | en:Create Device List
            m_stDeviceList.nDeviceNum = 0;

            // ch:枚举子网内所有设备 | en:Enumerate all devices within subnet
            int nRet = MyCamera.MV_CC_EnumDevices_NET(MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_stDeviceList);
            // On success m_stDeviceList holds nDeviceNum pointers to device info structures.
            if (MyCamera.MV_OK != nRet)
            {
                return false;
            }

            return true;
        }



        /// <summary>
        /// 链接海康相机
        /// </summary>
        /// <param name="camName"></param>
        /// <returns></returns>
        public bool OpenCamera(string camName)
        {
            try
            {

                // Refills the shared device list, and the loop below is bounded by its device
                // count.
                int nRet = MyCamera.MV_CC_EnumDevices_NET(MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_stDeviceList);

                //ch:选择相机
                //en:Select device
                for (int i = 0; i < m_stDeviceList.nDeviceNum; i++)
                {



                    MyCamera.MV_CC_DEVICE_INFO device =
                        (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(m_stDeviceList.pDeviceInfo[i],
                                                                      typeof(MyCamera.MV_CC_DEVICE_INFO));


                    // Both the GigE and USB3 views are decoded from each device, but only one is
                    // used.
                    MyCamera.MV_GIGE_DEVICE_INFO gigeInfo = (MyCamera.MV_GIGE_DEVICE_INFO)MyCamera.ByteToStruct(device.SpecialInfo.stGigEInfo, typeof(MyCamera.MV_GIGE_DEVICE_INFO));

                    MyCamera.MV_USB3_DEVICE_INFO usbInfo = (MyCamera.MV_USB3_DEVICE_INFO)MyCamera.ByteToStruct(device.SpecialInfo.stUsb3VInfo, typeof(MyCamera.MV_USB3_DEVICE_INFO));
                    // Any transport layer other than USB is read as GigE.
                    string chUserDefNameSt = device.nTLayerType == MyCamera.MV_USB_DEVICE ? usbInfo.chUserDefinedName : gigeInfo.chUserDefinedName;


                    // Substring match, first hit wins: camName "Cam1" also matches a device named
                    // "Cam10", and an empty camName matches the first device listed.
                    if (chUserDefNameSt.Contains(camName))
                    {
                        nRet = m_MyCamera.MV_CC_CreateDevice_NET(ref device);
                        if (MyCamera.MV_OK == nRet)
                        {
                            nRet = m_MyCamera.MV_CC_OpenDevice_NET();
                            if (MyCamera.MV_OK != nRet)
                            {
                                // Releases the created handle when opening fails, so a later
                                // OpenCamera starts from no device.
                                m_MyCamera.MV_CC_DestroyDevice_NET();
                                bOpen = false;
                                return false;
                            }
                            //set trigger mode as off
                            m_MyCamera.MV_CC_SetEnumValue_NET("AcquisitionMode", 2);

                            // The return codes of both parameter writes are not checked, so open
                            // still reports success if they fail.
                            m_MyCamera.MV_CC_SetEnumValue_NET("TriggerMode", 0);
                            bOpen = true;
                            return true;
                        }

                    }

                }

                // Reached when no name matched or device creation failed.
                bOpen = false;
                return false;
            }
            catch (Exception)
            {
                bOpen = false;
                return false;
            }
        }

        uint m_nGrabBufSize = 0;                // ch:抓图缓存大小 | en:Buffer size
        IntPtr m_pGrabBuf = IntPtr.Zero;                      // ch:抓图缓存 | en:Buffer pointer
        MyCamera.MV_FRAME_OUT_INFO_EX m_stFrameInfo = new MyCamera.MV_FRAME_OUT_INFO_EX();
        // ch:设备信息列表结构体变量，用来存储设备列表
        // en:Device information list
        MyCamera.MV_CC_DEVICE_INFO_LIST m_stDeviceList = new MyCamera.MV_CC_DEVICE_INFO_LIST();

        /// <summary>
        /// Sets the exposure, grabs one frame and returns it as a single-channel byte image in
        /// image; false if no buffer exists or an exception is thrown.
        /// </summary>
        public bool OneGrab(double exposureTimeToSet, ref HObject image)
        {

            HOperatorSet.GenEmptyObj(out image);
            int nRet = 0;
            try
            {
                m_MyCamera.MV_CC_SetEnumValue_NET("ExposureAuto", 0);
                nRet= m_MyCamera.MV_CC_SetFloatValue_NET("ExposureTime", (float)exposureTimeToSet);
                if (MyCamera.MV_OK != nRet)
                {

                }
                MyCamera.MVCC_INTVALUE stParam = new MyCamera.MVCC_INTVALUE();

                nRet = m_MyCamera.MV_CC_GetIntValue_NET("PayloadSize", ref stParam);
                //关闭增益
                m_MyCamera.MV_CC_SetEnumValue_NET("GainAuto", 0);



                uint nPayloadSize = stParam.nCurValue;
                // Example: a first payload of 5,000,000 bytes allocates that size; later frames of
                // equal or smaller size reuse the same buffer.
                if (nPayloadSize > m_nGrabBufSize)
                {
                    m_nGrabBufSize = nPayloadSize;
                    m_pGrabBuf = Marshal.AllocHGlobal((Int32)m_nGrabBufSize);
                }

                if (m_pGrabBuf == IntPtr.Zero)
                {
                    return false;
                }

                MyCamera.MV_FRAME_OUT_INFO_EX pFrameInfo = new MyCamera.MV_FRAME_OUT_INFO_EX();

                m_stFrameInfo.nFrameLen = 0;//取流之前先清除帧长度								
                m_stFrameInfo.enPixelType = MyCamera.MvGvspPixelType.PixelType_Gvsp_Undefined;//取流之前先清除像素类型


                nRet = m_MyCamera.MV_CC_StartGrabbing_NET();
                // The exposure value, truncated to int, is also passed as the frame timeout.
                nRet = m_MyCamera.MV_CC_GetOneFrameTimeout_NET(m_pGrabBuf, nPayloadSize, ref pFrameInfo, (int)exposureTimeToSet);
                uint nMainWidth = pFrameInfo.nWidth;
                uint nMainHeight = pFrameInfo.nHeight;
                HOperatorSet.GenEmptyObj(out image);
                image.Dispose();
                // Builds a byte image of width by height pixels from the buffer, which fits one
                // byte per pixel; for 1280 by 1024 that is 1,310,720 bytes.
                HOperatorSet.GenImage1(out image, "byte",
                               nMainWidth, nMainHeight, m_pGrabBuf);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }



        public bool CloseCamera()
        {
            try
            {
                // Only closes the device; bOpen is cleared even when closing throws.
                m_MyCamera.MV_CC_CloseDevice_NET();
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
