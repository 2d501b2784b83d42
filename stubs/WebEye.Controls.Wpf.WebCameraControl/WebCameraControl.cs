// STAND-IN for the WebEye.Controls.Wpf.WebCameraControl package: a plain stand-in for a camera
// device. It lists one camera and, once capture has started, gives a plain grey frame as the
// current image, so the application's photo window can take and save a photo; capturing before
// the camera has started fails as it would on the device.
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
        private WebCameraId capturing;

        public IEnumerable<WebCameraId> GetVideoCaptureDevices()
        {
            return new List<WebCameraId> { new WebCameraId("Stand-in Camera") };
        }

        public void StartCapture(WebCameraId camera)
        {
            capturing = camera ?? throw new ArgumentNullException(nameof(camera));
        }

        public void StopCapture()
        {
            capturing = null;
        }

        public Bitmap GetCurrentImage()
        {
            if (capturing == null)
                throw new InvalidOperationException("No camera is capturing.");
            var frame = new Bitmap(320, 240);
            using (Graphics graphics = Graphics.FromImage(frame))
            {
                graphics.Clear(Color.Gray);
            }
            return frame;
        }
    }
}
