using System.Drawing;
using System.IO;
using CameraSimulation;
using HalconDotNet;
using Xunit;

namespace CameraOperation.Tests
{
    public class CBaslerCameraGrabTests
    {
        public CBaslerCameraGrabTests()
        {
            Cameras.Ensure();
        }

        [Fact]
        public void CountsOpensWithPacketSizeAndCloses()
        {
            CBaslerCameraGrab cam = new CBaslerCameraGrab();
            // The count is taken before any camera is open.
            Assert.Equal(2u, cam.GetCameraNum());
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Color, 8192));
                Assert.True(cam.GetCameraOpenStatus());
                HObject img = null;
                Assert.True(cam.OneGrab(1000, ref img));
                HTuple gray;
                HOperatorSet.GetGrayval(img, 4, 9, out gray);
                byte[] rgb = Cameras.Rgb(4, 9);
                Assert.Equal(1, gray.Length);
                // Through OneGrab the colour camera gives a single-channel image whose value is
                // SimFrame.ToGray of the RGB pixel at row 4, column 9.
                Assert.Equal(SimFrame.ToGray(rgb[0], rgb[1], rgb[2]), gray.I);
            }
            finally
            {
                // CloseCamera must return true after a successful open.
                Assert.True(cam.CloseCamera());
            }
            Assert.False(cam.GetCameraOpenStatus());
            CBaslerCameraGrab other = new CBaslerCameraGrab();
            try
            {
                // A fresh instance can open the camera only if CloseCamera above released it.
                Assert.True(other.OpenCamera(Cameras.Color));
            }
            finally
            {
                other.CloseCamera();
            }
        }

        [Fact]
        public void GrabsMonoAtExposureAndTurned()
        {
            CBaslerCameraGrab cam = new CBaslerCameraGrab();
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono, 1500));
                HObject img = null;
                string error;
                Assert.True(cam.OneGrab(100, ref img));
                Cameras.AssertMono(img);
                Assert.Equal(100, Cameras.Exposure(Cameras.Mono));
                Assert.True(cam.OneGrab(200, ref img, out error));
                Cameras.AssertMono(img);
                Assert.Equal("", error);
                Assert.True(cam.OneGrab(300, ref img, true));
                Cameras.AssertMono(img, true);
                Assert.True(cam.OneGrab(300, ref img, false));
                Cameras.AssertMono(img);
                Assert.True(cam.OneGrab(400, ref img, true, out error));
                Cameras.AssertMono(img, true);
                Assert.Equal(400, Cameras.Exposure(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void GrabsColourThroughConverter()
        {
            CBaslerCameraGrab cam = new CBaslerCameraGrab();
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Color));
                HObject img = null;
                string message;
                Assert.True(cam.OneGrab(700, ref img));
                Cameras.AssertColor(img);
                Assert.True(cam.ColorCamOneCrab(800, ref img, out message));
                Cameras.AssertColor(img);
                Assert.Equal(800, Cameras.Exposure(Cameras.Color));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void ShowsFramesInWindow()
        {
            CBaslerCameraGrab cam = new CBaslerCameraGrab();
            using (HWindowControl win = new HWindowControl { Size = new Size(40, 24) })
            {
                try
                {
                    HObject img = null;
                    Assert.True(cam.OpenCamera(ref img, win, Cameras.Mono));
                    Cameras.AssertMono(img);
                    // OpenCamera with a window shows the first frame fitted to the 40x24 window:
                    // pixel (10, 15) lands at x 15*2+1 = 31, y 10*2+1 = 21.
                    Assert.Equal(Cameras.MonoValue(10, 15), Cameras.Shown(win, 31, 21));
                    // part twice the image: drawn 1:1, the rest cleared
                    HOperatorSet.SetPart(win.HalconWindow, 0, 0, 23, 39);
                    Assert.True(cam.OneGrab(500, ref img, win, false));
                    Assert.Equal(Cameras.MonoValue(3, 7), Cameras.Shown(win, 7, 3));
                    // With false the window keeps the part set above, so the frame is drawn 1:1,
                    // and x 31, y 21 lies outside it and stays cleared.
                    Assert.Equal(0, Cameras.Shown(win, 31, 21));
                    Assert.Equal(500, Cameras.Exposure(Cameras.Mono));
                    Assert.True(cam.OneGrab(600, ref img, win, true));
                    // With true the frame is fitted again despite the part set above.
                    Assert.Equal(Cameras.MonoValue(10, 15), Cameras.Shown(win, 31, 21));
                    HOperatorSet.SetPart(win.HalconWindow, 0, 0, 23, 39);
                    Assert.True(cam.OneGrab(700, ref img, win));
                    // The overload without a bool fits the frame as well.
                    Assert.Equal(Cameras.MonoValue(10, 15), Cameras.Shown(win, 31, 21));
                    HOperatorSet.SetPart(win.HalconWindow, 0, 0, 23, 39);
                    Assert.True(cam.OneGrab(ref img, win));
                    // The overload with no exposure keeps the part that was set, so the frame is
                    // drawn 1:1.
                    Assert.Equal(Cameras.MonoValue(3, 7), Cameras.Shown(win, 7, 3));
                    Cameras.AssertMono(img);
                }
                finally
                {
                    cam.CloseCamera();
                }
            }
        }

        [Fact]
        public void GrabsFreeTheirFrameBuffers()
        {
            CBaslerCameraGrab mono = new CBaslerCameraGrab(), color = new CBaslerCameraGrab();
            HObject img = null;
            string error;
            // Every grab below has to free the buffers it allocates, so the live count must come
            // back to this starting value.
            int live = PylonC.NET.PylonBuffer<byte>.Live;
            using (HWindowControl win = new HWindowControl { Size = new Size(40, 24) })
            {
                try
                {
                    Assert.True(mono.OpenCamera(Cameras.Mono));
                    Assert.True(color.OpenCamera(Cameras.Color));
                    Assert.True(mono.OneGrab(ref img, win));
                    Assert.True(mono.OneGrab(100, ref img, win));
                    Assert.True(mono.OneGrab(100, ref img, win, false));
                    Assert.True(mono.OneGrab(100, ref img));
                    Assert.True(mono.OneGrab(100, ref img, out error));
                    Assert.True(mono.OneGrab(100, ref img, true));
                    Assert.True(mono.OneGrab(100, ref img, false, out error));
                    Assert.True(color.OneGrab(100, ref img));
                    Assert.True(color.ColorCamOneCrab(100, ref img, out error));
                    Assert.Equal(live, PylonC.NET.PylonBuffer<byte>.Live);
                }
                finally
                {
                    mono.CloseCamera();
                    color.CloseCamera();
                }
            }
        }

        [Fact]
        public void UnknownNameGivesFalse()
        {
            CBaslerCameraGrab cam = new CBaslerCameraGrab();
            HObject img = null;
            Assert.False(cam.OpenCamera("NoSuchCamera"));
            Assert.False(cam.OpenCamera("NoSuchCamera", 1500));
            Assert.False(cam.OpenCamera(ref img, new HWindowControl(), "NoSuchCamera"));
            Assert.False(cam.GetCameraOpenStatus());
        }

        [Fact]
        public void SecondInstanceFailsAndNotes()
        {
            string log = KiteSetting.CPublic.s_NotePath;
            // The note file may not exist yet, and then zero lines count as already there.
            int before = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            CBaslerCameraGrab first = new CBaslerCameraGrab(), second = new CBaslerCameraGrab();
            try
            {
                Assert.True(first.OpenCamera(Cameras.Mono));
                Assert.False(second.OpenCamera(Cameras.Mono));
                string[] lines = File.ReadAllLines(log);
                Assert.Equal(before + 1, lines.Length);
                // The failed open appends exactly one line, and it names the camera.
                Assert.Contains(Cameras.Mono, lines[before]);
            }
            finally
            {
                second.CloseCamera();
                first.CloseCamera();
            }
        }

        [Fact]
        public void GrabBeforeOpenGivesFalse()
        {
            CBaslerCameraGrab cam = new CBaslerCameraGrab();
            HObject img = null;
            string message;
            Assert.False(cam.OneGrab(100, ref img));
            Assert.False(cam.OneGrab(100, ref img, true));
            Assert.False(cam.ColorCamOneCrab(100, ref img, out message));
            // The not-open message is set even though nothing was grabbed.
            Assert.Equal("相机未打开", message);
        }
    }
}
