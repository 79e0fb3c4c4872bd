/*
 * Camera contract: open by name, grab one image at an exposure, close, and query the open state.
 */
using HalconDotNet;

namespace CameraOperation
{
    public interface ICamera
    {
        bool GetCameraOpenStatus();
        bool OpenCamera(string str_CamName);
        bool OneGrab(double d_ExposureTime, ref HObject ho_Image);
        bool CloseCamera();
    }
}
