/*
 * Wraps a Sapera LT acquisition device behind ICamera and turns each captured frame into a HALCON
 * image. OpenCamera searches the Sapera servers for a device resource whose name matches the
 * request. It then builds a device, a two-buffer set and a device-to-buffer transfer, creates them
 * and reads the sensor colour type to decide whether a colour converter is needed. OneGrab sets
 * the exposure, clears isCapture and calls Snap. The end-of-frame handler xfer_XferNotify fills
 * hoImage and sets isCapture, which the grab polls every 10 ms for about one second. CloseCamera
 * destroys the Sapera objects in transfer, buffer, device order.
 */
using System;
using System.Linq;
using System.Text;
using DALSA.SaperaLT.SapClassBasic;
using System.Runtime.InteropServices;
using System.Drawing;
using HalconDotNet;


namespace CameraOperation
{
    public unsafe class CDalsaCameraGrab : ICamera
    {
        /// <summary>
        /// Set to true only at the very end of a successful OpenCamera and back to false by
        /// CloseCamera; GetCameraOpenStatus reports it.
        /// </summary>
        public bool bOpen = false;
        /// <summary>
        /// Filter for the server search in OpenCamera; nothing in this class changes it, so it
        /// stays ServerAll and both the Acq and AcqDevice branches can apply.
        /// </summary>
        private ServerCategory m_ServerCategory = ServerCategory.ServerAll;
        public enum ServerCategory
        {
            ServerAll,
            ServerAcq,
            ServerAcqDevice
        }


        /// <summary>
        /// Set by OpenCamera to the server on which the requested device name was found.
        /// </summary>
        public String _ServerName = null;
        public String _ResourceName =null;
        public SapAcqDevice m_AcqDevice;
        /// <summary>
        /// Created in OpenCamera as two buffers with a trash buffer; the mono path of
        /// xfer_XferNotify reads frames straight from it.
        /// </summary>
        private SapBuffer m_Buffers;
        public SapAcqDeviceToBuf m_Xfer;
        private SapLocation m_ServerLocation;
        /// <summary>
        /// Written by xfer_XferNotify on each frame; OneGrab copies it out and then disposes it.
        /// </summary>
        public HObject hoImage;
        /// <summary>
        /// Chosen in OpenCamera from sensorColorType and can be overridden through IsColor; it
        /// picks the branch xfer_XferNotify takes.
        /// </summary>
        private bool _iscolor = false;
        /// <summary>
        /// Handshake between xfer_XferNotify, which sets it after hoImage is built, and OneGrab,
        /// which clears it before Snap and polls it.
        /// </summary>
        private bool isCapture = false;

        private SapColorConversion m_ColorConv;

        public bool GetCameraOpenStatus()
        {
            return this.bOpen;
        }

        /// <summary>
        /// Called on each end-of-frame event; any SapException is swallowed, which leaves isCapture
        /// false so the waiting OneGrab runs into its timeout.
        /// </summary>
        public void xfer_XferNotify(object sender, SapXferNotifyEventArgs argsNotify)
        {
            try
            {
                if (_iscolor == true)
                {
                    // The converter reads the acquired buffer and writes the converted frame into
                    // its own output buffer, which is read below.
                    this.m_ColorConv.Create();
                    this.m_ColorConv.Convert();
                    IntPtr pAddress;
                    SapBuffer buffer = this.m_ColorConv.OutputBuffer;
                    buffer.GetAddress(out pAddress);
                    System.Drawing.Imaging.PixelFormat fm = System.Drawing.Imaging.PixelFormat.Format32bppRgb;
                    // This Bitmap constructor wraps the converter's memory at the given pitch
                    // rather than copying it, and LockBits then yields a pointer to those pixels.
                    Bitmap img = new Bitmap(buffer.Width, buffer.Height, buffer.Pitch, fm, pAddress);
                    Rectangle ImageLock = new Rectangle(0, 0, img.Width, img.Height);
                    System.Drawing.Imaging.BitmapData bmpData = img.LockBits(ImageLock, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
                    IntPtr pmQueueFrameAddress = bmpData.Scan0;

                    // With "bgrx", each pixel is read as four bytes and the fourth is dropped, so
                    // hoImage becomes a new three-channel byte image of the buffer's size.
                    HOperatorSet.GenImageInterleaved(out this.hoImage, pmQueueFrameAddress, "bgrx", img.Width, img.Height, -1, "byte", 0, 0, 0, 0, -1, 0);
                    this.isCapture = true;
                }
                else
                {
                    IntPtr address = new IntPtr();
                    IntPtr address2;
                    m_Buffers.GetAddress(out address2);
                    Byte[] managedBuffer = new Byte[m_Buffers.Width * m_Buffers.Height];

                    Marshal.Copy(address2, managedBuffer, 0, m_Buffers.Width * m_Buffers.Height);

                    fixed (Byte* pData = managedBuffer)
                    {
                        address = (IntPtr)pData;
                        Marshal.Copy(managedBuffer, 0, address, m_Buffers.Width * m_Buffers.Height);


                        // GenImage1 reads Width*Height bytes from the Sapera buffer address. For
                        // example, a 2048×1536 buffer is read as 3,145,728 bytes, so one byte per
                        // pixel and rows without padding are assumed.
                        HOperatorSet.GenImage1(out hoImage, "byte", m_Buffers.Width, m_Buffers.Height, address2);
                        isCapture = true;
                    }
                    return;
                }
            }
            catch(SapException s)
            {
                return;
            }
            
            
        }

        /// <summary>
        /// Returns true only when the device is found and every Sapera object is created; any
        /// exception is caught and gives false.
        /// </summary>
        public bool OpenCamera(string s_CamName)
        {
            string strServerName = "";
            bool Isfind = false;
            try
            {
                int serverCount = SapManager.GetServerCount();
                // With exactly one server reported, no search is made at all.
                if (serverCount == 1)
                {
                    return false;
                }

                for (int serverIndex = 0; serverIndex < serverCount; serverIndex++)
                {
                    // Check the server features
                    int resAcqCount = SapManager.GetResourceCount(serverIndex, SapManager.ResourceType.Acq);
                    // A server that has any Acq resource takes the first branch, so the AcqDevice
                    // branch runs only for servers with AcqDevice resources and no Acq resources.
                    bool boolAcq = ((m_ServerCategory == ServerCategory.ServerAcq) || (m_ServerCategory == ServerCategory.ServerAll))
                              && ((SapManager.GetResourceCount(serverIndex, SapManager.ResourceType.Acq) > 0));
                    int resAcqDevCount = SapManager.GetResourceCount(serverIndex, SapManager.ResourceType.AcqDevice);
                    bool boolAcqDevice = ((m_ServerCategory == ServerCategory.ServerAcqDevice)
                         || (m_ServerCategory == ServerCategory.ServerAll))
                         && ((SapManager.GetResourceCount(serverIndex, SapManager.ResourceType.AcqDevice) > 0));
                    if (boolAcq)
                    {
                        // Check if the device name is in the server
                        strServerName = SapManager.GetServerName(serverIndex);
                        int numDevices = SapManager.GetResourceCount(strServerName, SapManager.ResourceType.AcqDevice);
                        for (int deviceIndex = 0; deviceIndex < numDevices; deviceIndex++)
                        {
                            string strResName = SapManager.GetResourceName(strServerName, SapManager.ResourceType.AcqDevice, deviceIndex);
                            if (s_CamName == strResName)
                            {
                                _ServerName = strServerName;
                                Isfind = true;
                                break;
                            }
                        }

                    }
                    else if (boolAcqDevice)
                    {
                        strServerName = SapManager.GetServerName(serverIndex);
                        // Servers whose name contains "CameraLink_" are skipped in this branch.
                        if (!strServerName.Contains("CameraLink_"))
                        {
                            int numDevices = SapManager.GetResourceCount(strServerName, SapManager.ResourceType.AcqDevice);
                            for (int deviceIndex = 0; deviceIndex < numDevices; deviceIndex++)
                            {
                                string strResName = SapManager.GetResourceName(strServerName, SapManager.ResourceType.AcqDevice, deviceIndex);
                                if (s_CamName == strResName)
                                {
                                    _ServerName = strServerName;
                                    Isfind = true;
                                    break;
                                }
                            }
                        }
                    }
                    // Stops at the first server holding a matching name.
                    if (Isfind == true)
                    {
                        break;
                    }
                }

                // A match leaves strServerName equal to _ServerName. On a new object with no
                // match, _ServerName is still null while strServerName is "" or the last server
                // inspected, so false is returned. The same happens with zero servers.
                if (strServerName != _ServerName)
                {
                    return false;
                }

                // Index 0 selects the first resource on the chosen server, and the empty string
                // means no configuration file is loaded.
                m_ServerLocation = new SapLocation(_ServerName, 0);
                m_AcqDevice = new SapAcqDevice(m_ServerLocation, "");
                // Scatter-gather memory is used when the server supports it; otherwise the
                // physical variant is requested.
                if (SapBuffer.IsBufferTypeSupported(m_ServerLocation, SapBuffer.MemoryType.ScatterGather) == true)
                {
                    m_Buffers = new SapBufferWithTrash(2, m_AcqDevice, SapBuffer.MemoryType.ScatterGather);
                }
                else
                        m_Buffers = new SapBufferWithTrash(2, m_AcqDevice, SapBuffer.MemoryType.ScatterGatherPhysical);
                m_Xfer = new SapAcqDeviceToBuf(m_AcqDevice, m_Buffers);
                // Notifications fire once per completed frame, which is what xfer_XferNotify
                // relies on.
                m_Xfer.Pairs[0].EventType = SapXferPair.XferEventType.EndOfFrame;
                m_Xfer.XferNotify += new SapXferNotifyHandler(this.xfer_XferNotify);
                m_Xfer.XferNotifyContext = this;

              
                // On failure the objects are disposed and their references set to null, so the
                // object needs a new OpenCamera before use.
                if (!CreateObjects())
                {
                    this.DisposeObjects();
                    return false;
                }

                // Leaves the transfer idle so that frames are taken one at a time through Snap in
                // OneGrab.
                m_Xfer.Freeze();


                ///////判断是否是彩色
                string strcolor = "";
                m_AcqDevice.GetFeatureValue("sensorColorType", out strcolor);

                // Any value containing "Mono" counts as monochrome; any other value, including an
                // empty one, selects the colour path.
                if (strcolor.IndexOf("Mono") != -1)
                {
                    this._iscolor = false;
                }
                else
                {
                    this._iscolor = true;
                }

                if (this._iscolor == true)
                {
                    // The converter is attached to the same device and buffers, so its output
                    // follows each acquired frame.
                    m_ColorConv =new SapColorConversion(m_AcqDevice, m_Buffers);
                    m_ColorConv.Enable(true, false);
                }
                this.bOpen = true;
                return true;
            }
            catch
            {
                return false;
            }
        }

       /// <summary>
       /// Sends the exposure to the device before snapping. It clears isCapture first so a flag
       /// left from an earlier frame cannot be taken as this frame. If the frame takes more than
       /// 1000 ms it returns false, and if Snap fails it throws. Every exception is rethrown as a
       /// plain Exception that keeps only the message.
       /// </summary>
       public bool OneGrab(double d_ExposureTime,ref HObject ho_Image)
      {
            try
            {
                this.m_AcqDevice.SetFeatureValue("ExposureTime", d_ExposureTime);
                this.m_AcqDevice.UpdateFeaturesToDevice();
                this.isCapture = false;
                DateTime dt1 = DateTime.Now;
                if (m_Xfer.Snap() == true)
                {
                    while (true)
                    {
                        if (this.isCapture == true)
                        {
                            HOperatorSet.CopyImage(this.hoImage, out ho_Image);
                            // The caller gets an independent copy, so the shared hoImage can be
                            // freed before the next frame replaces it.
                            this.hoImage.Dispose();
                            GC.Collect();
                            return true;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(10);
                            DateTime dt2 = DateTime.Now;
                            if ((dt2 - dt1).TotalMilliseconds > 1000)
                            {
                                return false;
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception("m_Xfer.Snap()=false");
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Same flow, but ho_Image starts as an empty object, failures return false instead of
        /// throwing, and b_Rotate turns the copy by 180 degrees, filling uncovered pixels with a
        /// constant.
        /// </summary>
        public bool OneGrab(double d_ExposureTime, ref HObject ho_Image,bool b_Rotate)
        {
            HOperatorSet.GenEmptyObj(out ho_Image);
            try
            {
                this.m_AcqDevice.SetFeatureValue("ExposureTime", d_ExposureTime);
                this.m_AcqDevice.UpdateFeaturesToDevice();
                this.isCapture = false;
                DateTime dt1 = DateTime.Now;
                if (m_Xfer.Snap() == true)
                {
                    while (true)
                    {
                        if (this.isCapture == true)
                        {
                            HOperatorSet.CopyImage(this.hoImage, out ho_Image);
                            this.hoImage.Dispose();
                            GC.Collect();
                            if (b_Rotate)
                            {
                                HOperatorSet.RotateImage(ho_Image, out ho_Image, 180, "constant");
                            }
                            return true;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(10);
                            DateTime dt2 = DateTime.Now;
                            if ((dt2 - dt1).TotalMilliseconds > 1000)
                            {
                                return false;
                            }

                        }
                    }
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
        /// Write-only; it overrides the colour decision made by OpenCamera, but the colour
        /// converter is only built when OpenCamera detected colour.
        /// </summary>
        public bool IsColor
        {
            set
            {
                this._iscolor = value;
            }
        }




        /// <summary>
        /// Releases the Sapera resources through DestroyObjects, while the object references stay
        /// set.
        /// </summary>
        public bool CloseCamera()
        {
            try
            {
                DestroyObjects();
                this.bOpen = false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates in dependency order: the device first, then the buffers sized from it, then the
        /// transfer. The cycle mode is set before the transfer is created and read back to confirm
        /// the device accepted it. Any failed step destroys whatever was already created.
        /// </summary>
        private bool CreateObjects()
        {
            try
            {
                if (m_AcqDevice != null && !m_AcqDevice.Initialized)
                {
                    if (!m_AcqDevice.Create())
                    {
                        DestroyObjects();
                        return false;
                    }
                }
                if (m_Buffers != null && !m_Buffers.Initialized)
                {
                    if (!m_Buffers.Create())
                    {
                        DestroyObjects();
                        return false;
                    }
                    // Newly created buffers are cleared so that stale memory is never read as a
                    // frame.
                    m_Buffers.Clear();
                }
                if (m_Xfer != null && m_Xfer.Pairs[0] != null)
                {
                    m_Xfer.Pairs[0].Cycle = SapXferPair.CycleMode.SynchronousContinuous;
                    if (m_Xfer.Pairs[0].Cycle != SapXferPair.CycleMode.SynchronousContinuous)
                    {
                        DestroyObjects();
                        return false;
                    }
                }
                if (m_Xfer != null && !m_Xfer.Initialized)
                {
                    if (!m_Xfer.Create())
                    {

                        DestroyObjects();
                        return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes the transfer, buffers and device in that order and nulls each reference, so
        /// later null checks see them as gone.
        /// </summary>
        private void DisposeObjects()
        {
            if (m_Xfer != null)
            {
                m_Xfer.Dispose();
                m_Xfer = null;
            }
            if (m_Buffers != null)
            {
                m_Buffers.Dispose();
                m_Buffers = null;
            }
            if (m_AcqDevice != null)
            {
                m_AcqDevice.Dispose();
                m_AcqDevice = null;
            }

        }
        /// <summary>
        /// Only objects that are initialized are destroyed, so calling this after a partial
        /// CreateObjects is harmless.
        /// </summary>
        private void DestroyObjects()
        {
            if ((m_Xfer != null) && m_Xfer.Initialized)
                m_Xfer.Destroy();
            if ((m_Buffers != null) && m_Buffers.Initialized)
                m_Buffers.Destroy();
            if ((m_AcqDevice != null) && m_AcqDevice.Initialized)
                m_AcqDevice.Destroy();
            return;
        }




    }
}
