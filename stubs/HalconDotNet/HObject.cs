// Stand-in for HALCON's HalconDotNet.HObject, running on the simulated cameras: an image of width x
// height pixels with 1 or 3 byte channels (one plane each), or an empty object.
using System;

namespace HalconDotNet
{
    public class HObject : IDisposable
    {
        internal int Width;
        internal int Height;
        internal byte[][] Planes;
        bool m_Initialized;

        public HObject()
        {
        }

        public HObject(HObject obj)
        {
            Width = obj.Width;
            Height = obj.Height;
            Planes = obj.Planes;
            m_Initialized = obj.m_Initialized;
        }

        internal HObject(int width, int height, byte[][] planes)
        {
            Width = width;
            Height = height;
            Planes = planes;
            m_Initialized = true;
        }

        public bool IsInitialized()
        {
            return m_Initialized;
        }

        public void Dispose()
        {
            m_Initialized = false;
            Planes = null;
        }

        internal HObject Image()
        {
            if (Planes == null)
            {
                throw new InvalidOperationException("HALCON: object is not an image");
            }
            return this;
        }
    }
}
