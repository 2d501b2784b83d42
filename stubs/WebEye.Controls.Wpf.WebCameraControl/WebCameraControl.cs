// STAND-IN for the WebEye.Controls.Wpf.WebCameraControl package: a plain stand-in for a camera
// device. It finds no cameras, so the application's photo window offers none; capturing without
// a camera fails as it would with the camera unplugged.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Controls;

namespace WebEye.Controls.Wpf
{
    /// <summary>A camera the control can capture from.</summary>
    public class WebCameraId
    {
        public string Name { get; }

        public WebCameraId(string name)
        {
            Name = name;
        }
    }

    public class WebCameraControl : UserControl
    {
        public IEnumerable<WebCameraId> GetVideoCaptureDevices()
        {
            return new List<WebCameraId>();
        }

        public void StartCapture(WebCameraId camera)
        {
            throw new InvalidOperationException("No camera is attached: " + camera?.Name);
        }

        public void StopCapture()
        {
        }

        public Bitmap GetCurrentImage()
        {
            throw new InvalidOperationException("No camera is capturing.");
        }
    }
}
