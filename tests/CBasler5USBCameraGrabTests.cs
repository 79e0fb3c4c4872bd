/*
 * xUnit tests for CBasler5USBCameraGrab, run against the simulated cameras behind the pylon,
 * HALCON and camera-simulation stubs. Each test builds grabbers, opens a camera by name or serial
 * number, grabs with a given exposure, and checks the image size, its pixel values, what an
 * HWindowControl shows and the exposure the simulation recorded. SimCamera keeps owners, exposures
 * and USB flags in static tables keyed by camera name, so every test closes its grabbers and
 * undoes any IsUsb change in finally; otherwise a camera left open or flagged would break the
 * tests that run after it.
 */
using System.Drawing;
using CameraSimulation;
using HalconDotNet;
using Xunit;

namespace CameraOperation.Tests
{
    public class CBasler5USBCameraGrabTests
    {
        public CBasler5USBCameraGrabTests()
        {
            // xUnit builds a new instance for every test, so Cameras.Ensure runs before each one.
            Cameras.Ensure();
        }

        [Fact]
        public void GetCameraNumCountsTheGigECameras()
        {
            // The count comes back as a uint, hence 2u; a camera still flagged IsUsb would drop
            // out of the stub's GigE enumeration and change this count.
            Assert.Equal(2u, new CBasler5USBCameraGrab().GetCameraNum());
        }

        [Fact]
        public void OpenCameraAndOpenColorCamFeedColorCamOneCrab()
        {
            CBasler5USBCameraGrab mono = new CBasler5USBCameraGrab(), color = new CBasler5USBCameraGrab();
            HObject image = null;
            HTuple width, height, rgb;
            string error;
            try
            {
                // OpenCamera: part of the friendly name; a Mono8 frame goes through PixelDataConverter.
                Assert.True(mono.OpenCamera("Mono"));
                Assert.True(mono.GetCameraOpenStatus());
                Assert.True(mono.ColorCamOneCrab(1000, ref image, out error));
                HOperatorSet.GetImageSize(image, out width, out height);
                Assert.Equal(new[] { Cameras.MonoWidth, Cameras.MonoHeight }, new[] { width.I, height.I });
                // GetGrayval takes row 3 and column 7 and returns one value per channel.
                HOperatorSet.GetGrayval(image, 3, 7, out rgb);
                int v = Cameras.MonoValue(3, 7);
                // A Mono8 frame becomes RGB through SimFrame.Rgb, which copies each byte into all
                // three channels, so a grey value v reads back as (v, v, v).
                Assert.Equal(new[] { v, v, v }, new[] { rgb[0].I, rgb[1].I, rgb[2].I });
                // OpenColorCam: the serial number; an RGB8packed frame as it is.
                Assert.True(color.OpenColorCam(Cameras.Color));
                Assert.True(color.ColorCamOneCrab(1700, ref image, out error));
                // A successful grab leaves the error text empty rather than null.
                Assert.Equal("", error);
                // Exposure reads the per-name value that FloatParameter.SetValue stored, so it
                // shows what the grab set.
                Assert.Equal(1700, Cameras.Exposure(Cameras.Color));
                Cameras.AssertColor(image);
            }
            finally
            {
                mono.CloseCamera();
                color.CloseCamera();
            }
        }

        [Fact]
        public void OneGrabSetsTheExposureAndTurnsWhenAsked()
        {
            CBasler5USBCameraGrab cam = new CBasler5USBCameraGrab();
            HObject image = null;
            string error;
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.OneGrab(1500, ref image));
                Cameras.AssertMono(image);
                Assert.Equal(1500, Cameras.Exposure(Cameras.Mono));
                Assert.True(cam.OneGrab(2500, ref image, out error));
                Cameras.AssertMono(image);
                Assert.Equal(2500, Cameras.Exposure(Cameras.Mono));
                // The extra true asks for the turned image, and AssertMono is told to expect it.
                Assert.True(cam.OneGrab(3500, ref image, true));
                Cameras.AssertMono(image, true);
                Assert.Equal(3500, Cameras.Exposure(Cameras.Mono));
                Assert.True(cam.OneGrab(4500, ref image, false, out error));
                Cameras.AssertMono(image);
                Assert.True(cam.OneGrab(5500, ref image, true, out error));
                Cameras.AssertMono(image, true);
                Assert.Equal(5500, Cameras.Exposure(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void OneGrabSetsTheExposureOfAUsbCamera()
        {
            CBasler5USBCameraGrab cam = new CBasler5USBCameraGrab();
            HObject image = null;
            string error;
            HWindowControl window = new HWindowControl { Size = new Size(40, 24) };
            // Flagged as USB, the camera offers ExposureTime instead of ExposureTimeAbs, and
            // FloatParameter throws if the other name is used, so these grabs pass only if the
            // grabber picks the name the camera has.
            SimCamera.Find(Cameras.Mono).IsUsb = true;
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.OneGrab(1100, ref image, out error));
                Assert.Equal(1100, Cameras.Exposure(Cameras.Mono));
                Assert.True(cam.OneGrab(1200, ref image, true));
                Cameras.AssertMono(image, true);
                Assert.True(cam.OneGrab(1300, ref image, false, out error));
                Assert.True(cam.OneGrab(1400, ref image, window));
                Assert.True(cam.OneGrab(1500, ref image, window, true));
                Assert.Equal(1500, Cameras.Exposure(Cameras.Mono));
            }
            finally
            {
                SimCamera.Find(Cameras.Mono).IsUsb = false;
                cam.CloseCamera();
                window.Dispose();
            }
        }

        [Fact]
        public void OneGrabShowsTheImageInTheWindow()
        {
            CBasler5USBCameraGrab cam = new CBasler5USBCameraGrab();
            HObject image = null;
            HWindowControl plain = new HWindowControl { Size = new Size(40, 24) };
            HWindowControl part = new HWindowControl { Size = new Size(40, 24) };
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                // No part set: the image at its own scale.
                Assert.True(cam.OneGrab(ref image, plain));
                Cameras.AssertMono(image);
                // Shown takes the window's x and then y, while MonoValue takes row and then
                // column. With no part set, Display maps window (7, 3) to row 3*24/24 = 3 and
                // column 7*40/40 = 7.
                Assert.Equal(Cameras.MonoValue(3, 7), Cameras.Shown(plain, 7, 3));
                Assert.True(cam.OneGrab(2000, ref image, plain, false));
                Assert.Equal(Cameras.MonoValue(5, 11), Cameras.Shown(plain, 11, 5));
                // SetPart to the image: it fills the 40x24 window, twice its size.
                Assert.True(cam.OneGrab(3000, ref image, part, true));
                // With the part set to the 20x12 image, window (15, 7) maps to column 15*20/40 = 7
                // and row 7*12/24 = 3.
                Assert.Equal(Cameras.MonoValue(3, 7), Cameras.Shown(part, 15, 7));
                Assert.True(cam.OneGrab(4000, ref image, plain));
                // Window (22, 10) maps to row 5 and column 11 only if plain's part now spans the
                // image (10*12/24 = 5, 22*20/40 = 11); at its own scale it would show row 10,
                // column 22.
                Assert.Equal(Cameras.MonoValue(5, 11), Cameras.Shown(plain, 22, 10));
                Assert.Equal(4000, Cameras.Exposure(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
                plain.Dispose();
                part.Dispose();
            }
        }

        [Fact]
        public void CloseCameraReleasesTheCamera()
        {
            CBasler5USBCameraGrab first = new CBasler5USBCameraGrab(), second = new CBasler5USBCameraGrab();
            try
            {
                Assert.True(first.OpenCamera(Cameras.Mono));
                // SimCamera refuses a second owner, so pylon's Camera.Open throws for the second
                // handle, and OpenCamera is expected to report that as false.
                Assert.False(second.OpenCamera(Cameras.Mono));
                Assert.True(first.CloseCamera());
                Assert.False(first.GetCameraOpenStatus());
                // CloseCamera removed first's owner entry, so the same camera now opens for
                // another handle.
                Assert.True(second.OpenCamera(Cameras.Mono));
            }
            finally
            {
                first.CloseCamera();
                second.CloseCamera();
            }
        }

        [Fact]
        public void AMissingNameOpensNothingAndGrabsFail()
        {
            CBasler5USBCameraGrab cam = new CBasler5USBCameraGrab();
            HObject image = null;
            string error;
            Assert.False(cam.OpenCamera("Nope"));
            // The stub's serial number is the camera's name, so this fails only while no simulated
            // camera is named exactly "Color".
            Assert.False(cam.OpenColorCam("Color"));
            Assert.False(cam.GetCameraOpenStatus());
            Assert.False(cam.OneGrab(1000, ref image));
            Assert.False(cam.ColorCamOneCrab(1000, ref image, out error));
            // The text expected when no camera is open means "camera not open".
            Assert.Equal("相机未打开", error);
        }
    }
}
