// Simulated cameras: the device behind every SDK stand-in in stubs/. Each <name>.pgm (binary P5) in the
// folder named by CAMERA_SIM_DIR (else ./cameras) is a mono camera, each <name>.ppm (binary P6) a colour one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CameraSimulation
{
    public class SimFrame
    {
        public int Width;
        public int Height;
        public int Channels;
        public byte[] Pixels;

        public byte[] Gray()
        {
            if (Channels == 1)
            {
                return Pixels;
            }
            byte[] gray = new byte[Width * Height];
            for (int i = 0; i < gray.Length; i++)
            {
                gray[i] = ToGray(Pixels[3 * i], Pixels[3 * i + 1], Pixels[3 * i + 2]);
            }
            return gray;
        }

        public byte[] Rgb()
        {
            if (Channels == 3)
            {
                return Pixels;
            }
            byte[] rgb = new byte[Width * Height * 3];
            for (int i = 0; i < Pixels.Length; i++)
            {
                rgb[3 * i] = rgb[3 * i + 1] = rgb[3 * i + 2] = Pixels[i];
            }
            return rgb;
        }

        public static byte ToGray(int r, int g, int b)
        {
            return (byte)((299 * r + 587 * g + 114 * b + 500) / 1000);
        }
    }

    public class SimCamera
    {
        static readonly Dictionary<string, object> s_Owners = new Dictionary<string, object>();
        static readonly Dictionary<string, double> s_Exposures = new Dictionary<string, double>();
        static readonly HashSet<string> s_Usb = new HashSet<string>();

        public string Name { get; private set; }
        public string FilePath { get; private set; }
        public bool IsColor { get; private set; }

        public static string Folder
        {
            get { return Environment.GetEnvironmentVariable("CAMERA_SIM_DIR") ?? "cameras"; }
        }

        public static List<SimCamera> All()
        {
            if (!Directory.Exists(Folder))
            {
                return new List<SimCamera>();
            }
            return Directory.GetFiles(Folder)
                .Where(f => f.EndsWith(".pgm") || f.EndsWith(".ppm"))
                .Select(f => new SimCamera { Name = Path.GetFileNameWithoutExtension(f), FilePath = f, IsColor = f.EndsWith(".ppm") })
                .OrderBy(c => c.Name, StringComparer.Ordinal)
                .ToList();
        }

        public static SimCamera Find(string name)
        {
            return All().FirstOrDefault(c => c.Name == name);
        }

        // Open for one owner at a time: false while another owner holds the camera.
        public bool Open(object owner)
        {
            lock (s_Owners)
            {
                object holder;
                if (s_Owners.TryGetValue(Name, out holder) && holder != owner)
                {
                    return false;
                }
                s_Owners[Name] = owner;
                return true;
            }
        }

        public void Close(object owner)
        {
            lock (s_Owners)
            {
                object holder;
                if (s_Owners.TryGetValue(Name, out holder) && holder == owner)
                {
                    s_Owners.Remove(Name);
                }
            }
        }

        public bool IsOpen
        {
            get { lock (s_Owners) { return s_Owners.ContainsKey(Name); } }
        }

        // The exposure time last set, in µs (0 before any).
        public double Exposure
        {
            get { lock (s_Exposures) { double d; return s_Exposures.TryGetValue(Name, out d) ? d : 0; } }
            set { lock (s_Exposures) { s_Exposures[Name] = value; } }
        }

        // Attached through USB rather than GigE (false until set), which tests may set.
        public bool IsUsb
        {
            get { lock (s_Usb) { return s_Usb.Contains(Name); } }
            set { lock (s_Usb) { if (value) s_Usb.Add(Name); else s_Usb.Remove(Name); } }
        }

        public SimFrame Grab()
        {
            byte[] file = File.ReadAllBytes(FilePath);
            int pos = 0;
            string magic = Token(file, ref pos);
            int width = int.Parse(Token(file, ref pos));
            int height = int.Parse(Token(file, ref pos));
            int maxval = int.Parse(Token(file, ref pos));
            int channels = magic == "P6" ? 3 : 1;
            if ((magic != "P5" && magic != "P6") || maxval != 255)
            {
                throw new InvalidDataException(FilePath + ": not a binary 8-bit PGM/PPM file");
            }
            pos++;
            byte[] pixels = new byte[width * height * channels];
            Array.Copy(file, pos, pixels, 0, pixels.Length);
            return new SimFrame { Width = width, Height = height, Channels = channels, Pixels = pixels };
        }

        static string Token(byte[] file, ref int pos)
        {
            while (file[pos] == '#' || char.IsWhiteSpace((char)file[pos]))
            {
                if (file[pos] == '#')
                {
                    while (file[pos] != '\n') pos++;
                }
                pos++;
            }
            StringBuilder sb = new StringBuilder();
            while (!char.IsWhiteSpace((char)file[pos]))
            {
                sb.Append((char)file[pos++]);
            }
            return sb.ToString();
        }
    }
}
