/*
 * Drives the Dalsa grabber against the simulated mono and colour cameras. Each test opens a camera
 * and grabs single frames at given exposures. It then checks the pixels and the exposure the
 * simulated camera ended up with. Opened wraps the open-run-close sequence, and the constructor's
 * Cameras.Ensure call makes the frame files exist before any camera is opened.
 */
using System;
using HalconDotNet;
using Xunit;

namespace CameraOperation.Tests
{
    public class CDalsaCameraGrabTests
    {
        public CDalsaCameraGrabTests()
        {
            Cameras.Ensure();
        }

        /// <summary>
        /// Runs a test body on a freshly opened camera; the open is asserted inside try, so even a
        /// failed open still reaches CloseCamera in finally.
        /// </summary>
        static void Opened(string name, Action<CDalsaCameraGrab> run)
        {
            CDalsaCameraGrab cam = new CDalsaCameraGrab();
            try
            {
                Assert.True(cam.OpenCamera(name));
                run(cam);
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void OneGrab_MonoCamera_GivesFrameAtExposure()
        {
            Opened(Cameras.Mono, cam =>
            {
                HObject image = null;
                Assert.True(cam.OneGrab(1500, ref image));
                Cameras.AssertMono(image);
                // The simulated camera keeps the last exposure it was given, so reading 1500 here
                // shows OneGrab passed its argument through to the device.
                Assert.Equal(1500, Cameras.Exposure(Cameras.Mono));
            });
        }

        [Fact]
        public void OneGrab_ColorCamera_GivesRgbImage()
        {
            Opened(Cameras.Color, cam =>
            {
                HObject image = null;
                Assert.True(cam.OneGrab(2500, ref image));
                Cameras.AssertColor(image);
            });
        }

        [Fact]
        public void OneGrabRotate_TurnsOnlyWhenAsked()
        {
            Opened(Cameras.Mono, cam =>
            {
                HObject image = null;
                Assert.True(cam.OneGrab(800, ref image, false));
                Cameras.AssertMono(image);
                Assert.True(cam.OneGrab(900, ref image, true));
                Cameras.AssertMono(image, true);
                // Reading 900 rather than 800 shows the second grab set the exposure again instead
                // of keeping the first value.
                Assert.Equal(900, Cameras.Exposure(Cameras.Mono));
            });
        }

        [Fact]
        public void OneGrab_FrameNeverArrives_GivesFalse()
        {
            Opened(Cameras.Mono, cam =>
            {
                HObject image = null;
                // Detaching the grabber's own transfer handler means no frame is ever delivered to
                // it, so OneGrab must report failure instead of returning an image.
                cam.m_Xfer.XferNotify -= cam.xfer_XferNotify;
                Assert.False(cam.OneGrab(1500, ref image));
            });
        }

        [Fact]
        public void CloseCamera_ClearsStatusAndReleasesCamera()
        {
            CDalsaCameraGrab cam = new CDalsaCameraGrab();
            try
            {
                Assert.False(cam.GetCameraOpenStatus());
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.GetCameraOpenStatus());
                Assert.True(cam.CloseCamera());
                Assert.False(cam.GetCameraOpenStatus());
                // A second instance can open the same camera only if the first one's CloseCamera
                // really released it.
                Opened(Cameras.Mono, other => Assert.True(other.GetCameraOpenStatus()));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void OpenCamera_UnknownName_GivesFalse()
        {
            CDalsaCameraGrab cam = new CDalsaCameraGrab();
            try
            {
                Assert.False(cam.OpenCamera("NoSuchCamera"));
                Assert.False(cam.GetCameraOpenStatus());
            }
            finally
            {
                cam.CloseCamera();
            }
        }
    }
}
