// Stand-in for a DirectShow camera: its frames are the images of the folder named by the
// setting CAMERA_IMAGES, in turn. Without the setting there is no camera.
using System;
using System.Drawing;
using System.IO;

namespace DirectShow
{
    public class Camera
    {
        string[] files;
        int next;

        public static Camera Find()
        {
            string folder = Environment.GetEnvironmentVariable("CAMERA_IMAGES");
            if (String.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            string[] files = Directory.GetFiles(folder);
            Array.Sort(files);
            return files.Length == 0 ? null : new Camera { files = files };
        }

        public Image NextFrame()
        {
            return Image.FromStream(new MemoryStream(File.ReadAllBytes(files[next++ % files.Length])));
        }
    }
}
