// Stand-in for Hikvision's MvCamCtrl.NET (MVS SDK), running on the simulated cameras (stubs/CameraSimulation):
// each one is listed as a GigE or USB3 device whose user-defined name is the camera's name.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using CameraSimulation;

namespace MvCamCtrl.NET
{
    public class MyCamera
    {
        public const uint MV_GIGE_DEVICE = 0x1;
        public const uint MV_USB_DEVICE = 0x4;
        public const int MV_OK = 0;
        /// <summary>
        /// These error codes are small negatives of the stub's own; the MVS SDK uses other values,
        /// so only MV_OK, 0, matches a real result.
        /// </summary>
        const int MV_E_CALLORDER = -1;
        const int MV_E_PARAMETER = -2;
        const int MV_E_BUFOVER = -3;
        const int MV_E_ACCESS_DENIED = -4;
        const int NAME_SIZE = 64;
        const int MV_MAX_DEVICE_NUM = 256;

        // The device information of the last enumeration, freed by the next one; zero past the devices found.
        static IntPtr[] s_DeviceInfos = new IntPtr[MV_MAX_DEVICE_NUM];

        SimCamera m_Camera;
        bool m_bOpen;
        bool m_bGrabbing;

        public enum MvGvspPixelType
        {
            PixelType_Gvsp_Undefined,
            PixelType_Gvsp_Mono8,
            PixelType_Gvsp_RGB8_Packed
        }

        public struct MV_CC_DEVICE_INFO_LIST
        {
            public uint nDeviceNum;
            public IntPtr[] pDeviceInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_CC_DEVICE_INFO
        {
            public uint nTLayerType;
            public SPECIAL_INFO SpecialInfo;

            [StructLayout(LayoutKind.Sequential)]
            public struct SPECIAL_INFO
            {
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = NAME_SIZE)]
                public byte[] stGigEInfo;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = NAME_SIZE)]
                public byte[] stUsb3VInfo;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_GIGE_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAME_SIZE)]
            public string chUserDefinedName;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_USB3_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAME_SIZE)]
            public string chUserDefinedName;
        }

        public struct MVCC_INTVALUE
        {
            public uint nCurValue;
        }

        public struct MV_FRAME_OUT_INFO_EX
        {
            public uint nWidth;
            public uint nHeight;
            public uint nFrameLen;
            public MvGvspPixelType enPixelType;
        }

        public static int MV_CC_EnumDevices_NET(uint nTLayerType, ref MV_CC_DEVICE_INFO_LIST stDevList)
        {
            foreach (IntPtr p in s_DeviceInfos)
            {
                Marshal.FreeHGlobal(p);
            }
            List<SimCamera> cameras = SimCamera.All().FindAll(c => (nTLayerType & LayerType(c)) != 0);
            s_DeviceInfos = new IntPtr[MV_MAX_DEVICE_NUM];
            for (int i = 0; i < cameras.Count; i++)
            {
                // The transport layer's information as bytes first, then the device information holding them:
                // a GigE device fills stGigEInfo, a USB3 device stUsb3VInfo, and the other stays zero.
                IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MV_CC_DEVICE_INFO)));
                Marshal.StructureToPtr(new MV_GIGE_DEVICE_INFO { chUserDefinedName = cameras[i].Name }, p, false);
                MV_CC_DEVICE_INFO device = new MV_CC_DEVICE_INFO { nTLayerType = LayerType(cameras[i]) };
                device.SpecialInfo.stGigEInfo = new byte[NAME_SIZE];
                device.SpecialInfo.stUsb3VInfo = new byte[NAME_SIZE];
                Marshal.Copy(p, device.nTLayerType == MV_USB_DEVICE ? device.SpecialInfo.stUsb3VInfo : device.SpecialInfo.stGigEInfo, 0, NAME_SIZE);
                Marshal.StructureToPtr(device, p, false);
                s_DeviceInfos[i] = p;
            }
            stDevList.nDeviceNum = (uint)cameras.Count;
            stDevList.pDeviceInfo = s_DeviceInfos;
            return MV_OK;
        }

        static uint LayerType(SimCamera camera)
        {
            return camera.IsUsb ? MV_USB_DEVICE : MV_GIGE_DEVICE;
        }

        public static object ByteToStruct(byte[] bytes, Type type)
        {
            IntPtr p = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, p, bytes.Length);
                return Marshal.PtrToStructure(p, type);
            }
            finally
            {
                Marshal.FreeHGlobal(p);
            }
        }

        public int MV_CC_CreateDevice_NET(ref MV_CC_DEVICE_INFO stDevInfo)
        {
            string name = stDevInfo.nTLayerType == MV_USB_DEVICE
                ? ((MV_USB3_DEVICE_INFO)ByteToStruct(stDevInfo.SpecialInfo.stUsb3VInfo, typeof(MV_USB3_DEVICE_INFO))).chUserDefinedName
                : ((MV_GIGE_DEVICE_INFO)ByteToStruct(stDevInfo.SpecialInfo.stGigEInfo, typeof(MV_GIGE_DEVICE_INFO))).chUserDefinedName;
            m_Camera = SimCamera.Find(name);
            return m_Camera != null ? MV_OK : MV_E_PARAMETER;
        }

        public int MV_CC_OpenDevice_NET()
        {
            if (m_Camera == null)
            {
                return MV_E_CALLORDER;
            }
            if (!m_Camera.Open(this))
            {
                return MV_E_ACCESS_DENIED;
            }
            m_bOpen = true;
            return MV_OK;
        }

        public int MV_CC_CloseDevice_NET()
        {
            if (!m_bOpen)
            {
                return MV_E_CALLORDER;
            }
            m_Camera.Close(this);
            m_bOpen = m_bGrabbing = false;
            return MV_OK;
        }

        public int MV_CC_DestroyDevice_NET()
        {
            MV_CC_CloseDevice_NET();
            m_Camera = null;
            return MV_OK;
        }

        // Acquisition, trigger, exposure and gain modes: the simulated camera has only the one.
        public int MV_CC_SetEnumValue_NET(string strKey, uint nValue)
        {
            // Any key and value succeed once the device is open; the SDK rejects a key or value
            // the camera lacks.
            return m_bOpen ? MV_OK : MV_E_CALLORDER;
        }

        public int MV_CC_SetFloatValue_NET(string strKey, float fValue)
        {
            if (!m_bOpen)
            {
                return MV_E_CALLORDER;
            }
            // Only ExposureTime is accepted in this stub; the SDK sets any float feature the
            // camera has, such as Gain.
            if (strKey != "ExposureTime")
            {
                return MV_E_PARAMETER;
            }
            m_Camera.Exposure = fValue;
            return MV_OK;
        }

        public int MV_CC_GetIntValue_NET(string strKey, ref MVCC_INTVALUE pstValue)
        {
            if (!m_bOpen)
            {
                return MV_E_CALLORDER;
            }
            // Only PayloadSize is known here, and it is found by reading the camera's whole file;
            // the SDK reads any integer feature.
            if (strKey != "PayloadSize")
            {
                return MV_E_PARAMETER;
            }
            pstValue.nCurValue = (uint)m_Camera.Grab().Pixels.Length;
            return MV_OK;
        }

        public int MV_CC_StartGrabbing_NET()
        {
            m_bGrabbing = m_bOpen;
            return m_bOpen ? MV_OK : MV_E_CALLORDER;
        }

        /// <summary>
        /// nMsec is ignored in this stub: the frame is read from file at once, whereas the SDK
        /// waits up to that many milliseconds for one.
        /// </summary>
        public int MV_CC_GetOneFrameTimeout_NET(IntPtr pData, uint nDataSize, ref MV_FRAME_OUT_INFO_EX pFrameInfo, int nMsec)
        {
            if (!m_bGrabbing)
            {
                return MV_E_CALLORDER;
            }
            SimFrame frame = m_Camera.Grab();
            if (frame.Pixels.Length > nDataSize)
            {
                return MV_E_BUFOVER;
            }
            Marshal.Copy(frame.Pixels, 0, pData, frame.Pixels.Length);
            pFrameInfo.nWidth = (uint)frame.Width;
            pFrameInfo.nHeight = (uint)frame.Height;
            pFrameInfo.nFrameLen = (uint)frame.Pixels.Length;
            pFrameInfo.enPixelType = frame.Channels == 3 ? MvGvspPixelType.PixelType_Gvsp_RGB8_Packed : MvGvspPixelType.PixelType_Gvsp_Mono8;
            return MV_OK;
        }
    }
}
