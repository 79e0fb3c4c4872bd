/*
 * Picks an ICamera implementation by name through reflection and drives it through open, one grab
 * and close, returning 2 on bad usage, 1 on a failed open or grab, and 0 on success.
 */
using System;
using CameraOperation;
using HalconDotNet;

// Example <class name> <camera name> <exposure in µs>: opens the camera, grabs once, prints the image's
// width, height and centre gray value(s), closes.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("usage: Example <class name> <camera name> <exposure in µs>");
            return 2;
        }
        // "CameraOperation." is prefixed and the type is looked up only in ICamera's assembly; an
        // unknown name throws, and the class needs a public parameterless constructor.
        ICamera camera = (ICamera)Activator.CreateInstance(typeof(ICamera).Assembly.GetType("CameraOperation." + args[0], true));
        if (!camera.OpenCamera(args[1]))
        {
            Console.WriteLine("OpenCamera failed: " + args[1]);
            return 1;
        }
        // The try starts only after a successful open, so CloseCamera runs on every later exit,
        // including a failed grab or an exception from double.Parse.
        try
        {
            HObject image = null;
            if (!camera.OneGrab(double.Parse(args[2]), ref image))
            {
                Console.WriteLine("OneGrab failed: " + args[1]);
                return 1;
            }
            HTuple width, height, gray;
            HOperatorSet.GetImageSize(image, out width, out height);
            // Row comes before column: a 640 x 480 image is read at row 240, column 320.
            HOperatorSet.GetGrayval(image, height.I / 2, width.I / 2, out gray);
            Console.Write("{0}: {1} x {2}, centre", args[1], width.I, height.I);
            for (int i = 0; i < gray.Length; i++)
            {
                Console.Write(" " + gray[i].I);
            }
            Console.WriteLine();
            return 0;
        }
        finally
        {
            camera.CloseCamera();
        }
    }
}
