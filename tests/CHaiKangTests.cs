/*
 * Runs one set of checks against both CHaiKang and CHalconGrab through the ICamera interface, with
 * the Theory type argument picking the class. One further check covers CHaiKang only, with the
 * simulated camera marked as USB. Each test opens the shared mono camera and closes it in finally,
 * and the Cameras helpers check pixels and exposure.
 */
using System;
using CameraSimulation;
using HalconDotNet;
using Xunit;

namespace CameraOperation.Tests
{
    public class CHaiKangTests
    {
        public CHaiKangTests()
        {
            Cameras.Ensure();
        }

        /// <summary>
        /// Builds the class under test with its parameterless constructor, so each InlineData type
        /// needs one and must implement ICamera, or the cast throws.
        /// </summary>
        static ICamera New(Type type)
        {
            return (ICamera)Activator.CreateInstance(type);
        }

        [Theory, InlineData(typeof(CHaiKang)), InlineData(typeof(CHalconGrab))]
        public void OpenCamera_OpensTheNamedCamera(Type type)
        {
            ICamera cam = New(type);
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                // Checked on the simulated camera itself rather than on the grabber, so a grabber
                // that only sets its own flag would fail here.
                Assert.True(SimCamera.Find(Cameras.Mono).IsOpen);
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Theory, InlineData(typeof(CHaiKang)), InlineData(typeof(CHalconGrab))]
        public void OneGrab_GivesTheFrameAtTheExposure(Type type)
        {
            ICamera cam = New(type);
            HObject image = null;
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.OneGrab(3000, ref image));
                Cameras.AssertMono(image);
                Assert.Equal(3000, Cameras.Exposure(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void CHaiKang_OpensAUsbCamera()
        {
            CHaiKang cam = new CHaiKang();
            HObject image = null;
            // The USB flag lives on the shared simulated camera, so it is reset in finally for the
            // tests that run after this one.
            SimCamera.Find(Cameras.Mono).IsUsb = true;
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.OneGrab(3500, ref image));
                Cameras.AssertMono(image);
            }
            finally
            {
                SimCamera.Find(Cameras.Mono).IsUsb = false;
                cam.CloseCamera();
            }
        }

        [Theory, InlineData(typeof(CHaiKang)), InlineData(typeof(CHalconGrab))]
        public void CloseCamera_ReleasesTheCamera(Type type)
        {
            ICamera cam = New(type), other = New(type);
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.GetCameraOpenStatus());
                Assert.True(cam.CloseCamera());
                Assert.False(cam.GetCameraOpenStatus());
                // A second instance opening the same name proves that the first one's close
                // released the camera.
                Assert.True(other.OpenCamera(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
                other.CloseCamera();
            }
        }

        [Theory, InlineData(typeof(CHaiKang)), InlineData(typeof(CHalconGrab))]
        public void OpenCamera_NameNotThere_GivesFalse(Type type)
        {
            ICamera cam = New(type);
            Assert.False(cam.OpenCamera("Nope"));
            Assert.False(cam.GetCameraOpenStatus());
        }
    }
}
