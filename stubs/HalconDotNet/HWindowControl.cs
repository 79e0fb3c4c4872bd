// Stand-in for HALCON's HalconDotNet.HWindowControl, running on the simulated cameras: a WinForms control
// whose HalconWindow handle the window operators draw into; it paints what was displayed.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HalconDotNet
{
    public class HWindowControl : UserControl
    {
        Bitmap m_Display;
        int[] m_Part;

        public HTuple HalconWindow
        {
            // HalconWindow is an HTuple wrapping the control itself in this stub, whereas HALCON's
            // HWindowControl returns an HWindow.
            get { return new HTuple(this); }
        }

        internal void SetPart(int row1, int column1, int row2, int column2)
        {
            m_Part = new[] { row1, column1, row2, column2 };
        }

        internal void Clear()
        {
            using (Graphics g = Graphics.FromImage(Display()))
            {
                g.Clear(Color.Black);
            }
            Invalidate();
        }

        // Draws the part rectangle of the image scaled into the whole window.
        internal void Display(HObject image)
        {
            Bitmap bmp = Display();
            int[] part = m_Part ?? new[] { 0, 0, bmp.Height - 1, bmp.Width - 1 };
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            int[] pixels = new int[bmp.Width * bmp.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            for (int y = 0; y < bmp.Height; y++)
            {
                int r = part[0] + y * (part[2] - part[0] + 1) / bmp.Height;
                for (int x = 0; x < bmp.Width; x++)
                {
                    int c = part[1] + x * (part[3] - part[1] + 1) / bmp.Width;
                    if (r < 0 || c < 0 || r >= image.Height || c >= image.Width)
                    {
                        continue;
                    }
                    int i = r * image.Width + c;
                    byte[][] p = image.Planes;
                    pixels[y * bmp.Width + x] = Color.FromArgb(p[0][i], p[p.Length / 2][i], p[p.Length - 1][i]).ToArgb();
                }
            }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bmp.UnlockBits(data);
            Invalidate();
        }

        Bitmap Display()
        {
            if (m_Display == null || m_Display.Size != ClientSize)
            {
                m_Display = new Bitmap(ClientSize.Width, ClientSize.Height);
                using (Graphics g = Graphics.FromImage(m_Display))
                {
                    g.Clear(Color.Black);
                }
            }
            return m_Display;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawImageUnscaled(Display(), 0, 0);
        }
    }
}
