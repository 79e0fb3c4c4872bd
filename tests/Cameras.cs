/*
 * Builds the shared test fixture. On first use it writes a binary PGM for the mono camera and a
 * binary PPM for the colour camera into a fresh temp folder, with pixels computed by MonoValue and
 * Rgb, and publishes the folder in CAMERA_SIM_DIR. The assertion helpers recompute expected values
 * from the same functions, so file contents and checks cannot drift apart. Parallel runs are
 * switched off because every test works on the same simulated cameras.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using CameraSimulation;
using HalconDotNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CameraOperation.Tests
{
    // One folder of simulated cameras for the whole run: a mono and a colour camera whose pixels are known.
    public static class Cameras
    {
        public const string Mono = "Mono1";
        public const string Color = "Color1";
        public const int MonoWidth = 20, MonoHeight = 12, ColorWidth = 16, ColorHeight = 10;

        static Cameras()
        {
            // The GUID gives each run its own folder, so files left by an earlier run are never
            // picked up.
            string dir = Path.Combine(Path.GetTempPath(), "camera-sim-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Write(Path.Combine(dir, Mono + ".pgm"), "P5", MonoWidth, MonoHeight, (r, c) => new[] { MonoValue(r, c) });
            Write(Path.Combine(dir, Color + ".ppm"), "P6", ColorWidth, ColorHeight, Rgb);
            Environment.SetEnvironmentVariable("CAMERA_SIM_DIR", dir);
        }

        /// <summary>
        /// Mono and Color are constants compiled into callers and never touch the class. Calling
        /// this empty method is therefore what forces the static constructor to run before a test
        /// opens a camera.
        /// </summary>
        public static void Ensure()
        {
        }

        public static byte MonoValue(int r, int c)
        {
            // Row 3, column 7 gives 67; the largest, row 11, column 19, gives 239, so every value
            // fits a byte.
            return (byte)(20 * r + c);
        }

        public static byte[] Rgb(int r, int c)
        {
            return new[] { (byte)(16 * r + c), (byte)(200 - 5 * c), (byte)(10 + 20 * r) };
        }

        public static double Exposure(string name)
        {
            return SimCamera.Find(name).Exposure;
        }

        static void Write(string path, string magic, int width, int height, Func<int, int, byte[]> pixel)
        {
            // For the mono file the header is P5, then 20 12, then the maximum 255, each followed
            // by a newline; pixels follow row by row with no padding.
            byte[] header = System.Text.Encoding.ASCII.GetBytes(magic + "\n" + width + " " + height + "\n255\n");
            byte[] pixels = Enumerable.Range(0, height).SelectMany(r => Enumerable.Range(0, width).SelectMany(c => pixel(r, c))).ToArray();
            File.WriteAllBytes(path, header.Concat(pixels).ToArray());
        }

        // Asserts that image is the mono camera's frame, turned 180 degrees when rotated.
        public static void AssertMono(HObject image, bool rotated = false)
        {
            HTuple width, height, gray;
            HOperatorSet.GetImageSize(image, out width, out height);
            Assert.Equal(MonoWidth, width.I);
            Assert.Equal(MonoHeight, height.I);
            foreach (int[] p in new[] { new[] { 0, 0 }, new[] { 3, 7 }, new[] { MonoHeight - 1, MonoWidth - 1 } })
            {
                HOperatorSet.GetGrayval(image, p[0], p[1], out gray);
                // When rotated, the pixel read at (0, 0) must hold the source value of (11, 19),
                // which is 239.
                int r = rotated ? MonoHeight - 1 - p[0] : p[0], c = rotated ? MonoWidth - 1 - p[1] : p[1];
                Assert.Equal(MonoValue(r, c), gray.I);
            }
        }

        // Asserts that image is the colour camera's frame as three channels.
        public static void AssertColor(HObject image)
        {
            HTuple width, height, gray;
            HOperatorSet.GetImageSize(image, out width, out height);
            Assert.Equal(ColorWidth, width.I);
            Assert.Equal(ColorHeight, height.I);
            HOperatorSet.GetGrayval(image, 4, 9, out gray);
            // Pixel (4, 9) must read 73, 155 and 90 across its three channels.
            Assert.Equal(Rgb(4, 9).Select(b => (int)b), new[] { gray[0].I, gray[1].I, gray[2].I });
        }

        // The red of pixel (x, y) of what the window shows.
        public static int Shown(HWindowControl window, int x, int y)
        {
            using (Bitmap bmp = new Bitmap(window.Width, window.Height))
            {
                window.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                return bmp.GetPixel(x, y).R;
            }
        }
    }
}
