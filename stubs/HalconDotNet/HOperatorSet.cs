// Stand-in for HALCON's HalconDotNet.HOperatorSet, running on the simulated cameras: the operators that
// src/ calls, working on the pixels, and the DirectShow frame grabber over the simulated cameras.
using System;
using System.Runtime.InteropServices;
using CameraSimulation;

namespace HalconDotNet
{
    public class HOperatorSet
    {
        class Framegrabber
        {
            public SimCamera Camera;
            public bool Open;
        }

        public static void GenEmptyObj(out HObject emptyObject)
        {
            emptyObject = new HObject(0, 0, null);
        }

        public static void GenImage1(out HObject image, HTuple type, HTuple width, HTuple height, HTuple pixelPointer)
        {
            CheckByte(type);
            byte[] plane = new byte[width.I * height.I];
            Marshal.Copy(pixelPointer.IP, plane, 0, plane.Length);
            image = new HObject(width.I, height.I, new[] { plane });
        }

        public static void GenImageInterleaved(out HObject imageRGB, HTuple pixelPointer, HTuple colorFormat, HTuple originalWidth, HTuple originalHeight,
            HTuple alignment, HTuple type, HTuple imageWidth, HTuple imageHeight, HTuple startRow, HTuple startColumn, HTuple bitsPerChannel, HTuple bitShift)
        {
            CheckByte(type);
            string format = colorFormat.S;
            int bytesPerPixel = format.Length;
            int[] offsets = { format.IndexOf('r'), format.IndexOf('g'), format.IndexOf('b') };
            // Only formats of one byte per channel, spelled with r, g, b and x, are taken here;
            // HALCON's gen_image_interleaved also accepts packed formats such as rgb555 and
            // rgb565, which this stub rejects.
            if (format.Trim('r', 'g', 'b', 'x').Length > 0 || Array.IndexOf(offsets, -1) >= 0 || (bitsPerChannel.I != 8 && bitsPerChannel.I != -1))
            {
                throw new ArgumentException("HALCON: unsupported interleaved format " + format);
            }
            int stride = originalWidth.I * bytesPerPixel;
            if (alignment.I > 1)
            {
                stride = (stride + alignment.I - 1) / alignment.I * alignment.I;
            }
            int width = imageWidth.I > 0 ? imageWidth.I : originalWidth.I;
            int height = imageHeight.I > 0 ? imageHeight.I : originalHeight.I;
            byte[] data = new byte[stride * originalHeight.I];
            Marshal.Copy(pixelPointer.IP, data, 0, data.Length);
            byte[][] planes = { new byte[width * height], new byte[width * height], new byte[width * height] };
            for (int r = 0; r < height; r++)
            {
                for (int c = 0; c < width; c++)
                {
                    int src = (startRow.I + r) * stride + (startColumn.I + c) * bytesPerPixel;
                    for (int ch = 0; ch < 3; ch++)
                    {
                        planes[ch][r * width + c] = data[src + offsets[ch]];
                    }
                }
            }
            imageRGB = new HObject(width, height, planes);
        }

        public static void GetImageSize(HObject image, out HTuple width, out HTuple height)
        {
            width = image.Image().Width;
            height = image.Height;
        }

        public static void GetGrayval(HObject image, HTuple row, HTuple column, out HTuple grayval)
        {
            image.Image();
            object[] values = new object[row.Length * image.Planes.Length];
            for (int i = 0; i < row.Length; i++)
            {
                for (int ch = 0; ch < image.Planes.Length; ch++)
                {
                    values[i * image.Planes.Length + ch] = (long)image.Planes[ch][row[i].I * image.Width + column[i].I];
                }
            }
            grayval = new HTuple(values);
        }

        public static void CopyImage(HObject image, out HObject dupImage)
        {
            image.Image();
            dupImage = new HObject(image.Width, image.Height, Array.ConvertAll(image.Planes, p => (byte[])p.Clone()));
        }

        /// <summary>
        /// HALCON's copy_obj copies numObj objects starting at index; this stub ignores numObj and
        /// accepts only index 1, copying the single image.
        /// </summary>
        public static void CopyObj(HObject objects, out HObject objectsSelected, HTuple index, HTuple numObj)
        {
            if (index.I != 1)
            {
                throw new ArgumentException("HALCON: object index out of range");
            }
            CopyImage(objects, out objectsSelected);
        }

        /// <summary>
        /// HALCON's rotate_image turns by any angle; this stub throws for anything but 180 degrees
        /// and ignores the interpolation.
        /// </summary>
        public static void RotateImage(HObject image, out HObject imageRotate, HTuple phi, HTuple interpolation)
        {
            if (phi.D != 180)
            {
                throw new ArgumentException("HALCON stand-in: only a rotation by 180 degrees");
            }
            imageRotate = Remap(image.Image(), (r, c) => (image.Height - 1 - r) * image.Width + image.Width - 1 - c);
        }

        /// <summary>
        /// HALCON's mirror_image also takes the column and diagonal modes; here only row is
        /// accepted.
        /// </summary>
        public static void MirrorImage(HObject image, out HObject imageMirror, HTuple mode)
        {
            if (mode.S != "row")
            {
                throw new ArgumentException("HALCON stand-in: only mirroring by rows");
            }
            imageMirror = Remap(image.Image(), (r, c) => (image.Height - 1 - r) * image.Width + c);
        }

        static HObject Remap(HObject image, Func<int, int, int> source)
        {
            byte[][] planes = new byte[image.Planes.Length][];
            for (int ch = 0; ch < planes.Length; ch++)
            {
                planes[ch] = new byte[image.Width * image.Height];
                for (int r = 0; r < image.Height; r++)
                {
                    for (int c = 0; c < image.Width; c++)
                    {
                        planes[ch][r * image.Width + c] = image.Planes[ch][source(r, c)];
                    }
                }
            }
            return new HObject(image.Width, image.Height, planes);
        }

        public static void Rgb1ToGray(HObject rGBImage, out HObject grayImage)
        {
            byte[][] p = rGBImage.Image().Planes;
            if (p.Length == 1)
            {
                CopyImage(rGBImage, out grayImage);
                return;
            }
            byte[] gray = new byte[p[0].Length];
            for (int i = 0; i < gray.Length; i++)
            {
                gray[i] = SimFrame.ToGray(p[0][i], p[1][i], p[2][i]);
            }
            grayImage = new HObject(rGBImage.Width, rGBImage.Height, new[] { gray });
        }

        public static void SetPart(HTuple windowHandle, HTuple row1, HTuple column1, HTuple row2, HTuple column2)
        {
            Window(windowHandle).SetPart(row1.I, column1.I, row2.I, column2.I);
        }

        public static void ClearWindow(HTuple windowHandle)
        {
            Window(windowHandle).Clear();
        }

        public static void DispObj(HObject objectVal, HTuple windowHandle)
        {
            Window(windowHandle).Display(objectVal.Image());
        }

        /// <summary>
        /// Only flush_graphic is known here, and its value is ignored, whereas HALCON's set_system
        /// sets many parameters.
        /// </summary>
        public static void SetSystem(HTuple systemParameter, HTuple value)
        {
            if (systemParameter.S != "flush_graphic")
            {
                throw new ArgumentException("HALCON stand-in: unknown system parameter " + systemParameter.S);
            }
        }

        /// <summary>
        /// Of these parameters only name, colorSpace and device are read; HALCON's
        /// open_framegrabber passes the rest, such as the image size, to the interface.
        /// </summary>
        public static void OpenFramegrabber(HTuple name, HTuple horizontalResolution, HTuple verticalResolution, HTuple imageWidth, HTuple imageHeight,
            HTuple startRow, HTuple startColumn, HTuple field, HTuple bitsPerChannel, HTuple colorSpace, HTuple generic, HTuple externalTrigger,
            HTuple cameraType, HTuple device, HTuple port, HTuple lineIn, out HTuple acqHandle)
        {
            if (name.S != "DirectShow" || colorSpace.S != "rgb")
            {
                throw new ArgumentException("HALCON stand-in: only the DirectShow interface in the rgb colour space");
            }
            Framegrabber grabber = new Framegrabber { Camera = SimCamera.Find(device.S) };
            if (grabber.Camera == null || !grabber.Camera.Open(grabber))
            {
                throw new InvalidOperationException("HALCON: device " + device.S + " not available");
            }
            grabber.Open = true;
            acqHandle = new HTuple(grabber);
        }

        public static void SetFramegrabberParam(HTuple acqHandle, HTuple param, HTuple value)
        {
            Framegrabber grabber = Grabber(acqHandle);
            if (param.S != "ExposureTime")
            {
                throw new ArgumentException("HALCON: unsupported frame grabber parameter " + param.S);
            }
            grabber.Camera.Exposure = value.D;
        }

        public static void GrabImage(out HObject image, HTuple acqHandle)
        {
            SimFrame frame = Grabber(acqHandle).Camera.Grab();
            byte[] rgb = frame.Rgb();
            byte[][] planes = { new byte[frame.Width * frame.Height], new byte[frame.Width * frame.Height], new byte[frame.Width * frame.Height] };
            for (int i = 0; i < rgb.Length; i++)
            {
                planes[i % 3][i / 3] = rgb[i];
            }
            image = new HObject(frame.Width, frame.Height, planes);
        }

        public static void CloseFramegrabber(HTuple acqHandle)
        {
            Framegrabber grabber = Grabber(acqHandle);
            grabber.Camera.Close(grabber);
            grabber.Open = false;
        }

        static Framegrabber Grabber(HTuple acqHandle)
        {
            Framegrabber grabber = (Framegrabber)acqHandle.O;
            if (!grabber.Open)
            {
                throw new InvalidOperationException("HALCON: frame grabber handle is closed");
            }
            return grabber;
        }

        static HWindowControl Window(HTuple windowHandle)
        {
            return (HWindowControl)windowHandle.O;
        }

        static void CheckByte(HTuple type)
        {
            if (type.S != "byte")
            {
                throw new ArgumentException("HALCON stand-in: only byte images");
            }
        }
    }
}
