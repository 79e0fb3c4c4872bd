/*
 * Checks CMindVision against the simulated mono camera: opening by exact name, the three OneGrab
 * overloads, SetExposure on its own, and that closing lets another instance open the camera.
 */
using HalconDotNet;
using Xunit;

namespace CameraOperation.Tests
{
    public class CMindVisionTests
    {
        public CMindVisionTests()
        {
            Cameras.Ensure();
        }

        [Fact]
        public void OpenCamera_OpensByFriendlyName()
        {
            CMindVision cam = new CMindVision();
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.GetCameraOpenStatus());
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void OneGrab_GivesTheFileAtTheExposure_TurnedWhenAsked()
        {
            CMindVision cam = new CMindVision();
            HObject image = null;
            string error;
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                // Each grab uses a different exposure, so every Exposure check shows that
                // particular overload set it: 20000 for the plain call, 30000 for the one with an
                // error message, 40000 for the rotating one.
                Assert.True(cam.OneGrab(20000, ref image));
                Cameras.AssertMono(image);
                Assert.Equal(20000, Cameras.Exposure(Cameras.Mono));
                Assert.True(cam.OneGrab(30000, ref image, out error));
                Cameras.AssertMono(image);
                // On success the error-reporting overload hands back an empty string rather than
                // null.
                Assert.Equal("", error);
                Assert.Equal(30000, Cameras.Exposure(Cameras.Mono));
                Assert.True(cam.OneGrab(40000, ref image, true));
                Cameras.AssertMono(image, true);
                Assert.Equal(40000, Cameras.Exposure(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void SetExposure_SetsTheCamerasExposure()
        {
            CMindVision cam = new CMindVision();
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                // No grab follows, so the 2500 read back comes from SetExposure alone.
                cam.SetExposure(2500);
                Assert.Equal(2500, Cameras.Exposure(Cameras.Mono));
            }
            finally
            {
                cam.CloseCamera();
            }
        }

        [Fact]
        public void CloseCamera_ClearsStatus_AndReleasesTheCamera()
        {
            CMindVision cam = new CMindVision(), other = new CMindVision();
            try
            {
                Assert.True(cam.OpenCamera(Cameras.Mono));
                Assert.True(cam.CloseCamera());
                Assert.False(cam.GetCameraOpenStatus());
                Assert.True(other.OpenCamera(Cameras.Mono));
            }
            finally
            {
                other.CloseCamera();
            }
        }

        [Fact]
        public void OpenCamera_UnknownOrPartName_False()
        {
            CMindVision cam = new CMindVision();
            Assert.False(cam.OpenCamera("NoSuchCamera"));
            // "Mono" is only the start of "Mono1" and the 80-character name matches nothing, so
            // opening has to match the whole name, not a prefix.
            Assert.False(cam.OpenCamera("Mono"));
            Assert.False(cam.OpenCamera(new string('M', 80)));
            // After three failed opens the instance must still report closed.
            Assert.False(cam.GetCameraOpenStatus());
        }
    }
}
