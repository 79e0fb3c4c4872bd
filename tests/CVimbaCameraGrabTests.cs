/*
 * Checks CVimbaCameraGrab against the simulated mono camera. Opening is confirmed on the simulated
 * camera's own state, and a grab must return the known frame at the requested exposure. A closed
 * instance must also be reopenable.
 */
using CameraSimulation;
using HalconDotNet;
using Xunit;

namespace CameraOperation.Tests
{
    public class CVimbaCameraGrabTests
    {
        public CVimbaCameraGrabTests()
        {
            Cameras.Ensure();
        }

        [Fact]
        public void OpenCamera_OpensTheNamedCamera()
        {
            CVimbaCameraGrab cam = new CVimbaCameraGrab();
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                // IsOpen is read from the simulated camera, not the grabber, so the open has to
                // reach the device.
                Assert.True(SimCamera.Find(Cameras.Mono).IsOpen);
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void OneGrab_GivesTheFrameAtTheExposure()
        {
            CVimbaCameraGrab cam = new CVimbaCameraGrab();
            HObject image = null;
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.OneGrab(4000, ref image));
                Cameras.AssertMono(image);
                Assert.Equal(4000, Cameras.Exposure(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void CloseCamera_ReleasesTheCamera()
        {
            CVimbaCameraGrab cam = new CVimbaCameraGrab();
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.GetCameraOpenStatus());
                Assert.True(cam.CloseCamera());
                Assert.False(cam.GetCameraOpenStatus());
                // Reopening the same instance after close shows CloseCamera leaves it in a state
                // that can open again.
                Assert.True(cam.OpenCamera(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        /// <summary>
        /// A null name goes through the same checks as an unknown one and must give false, not
        /// throw.
        /// </summary>
        [Theory, InlineData("Nope"), InlineData(null)]
        public void OpenCamera_NameNotThereOrNull_GivesFalse(string name)
        {
            CVimbaCameraGrab cam = new CVimbaCameraGrab();
            try
            {
                Assert.False(cam.OpenCamera(name));
                Assert.False(cam.GetCameraOpenStatus());
            }
            finally
            {
                // CloseCamera is still called after a failed open, so it has to cope with an
                // instance that never opened.
                cam.CloseCamera();
            }
        }
    }
}
