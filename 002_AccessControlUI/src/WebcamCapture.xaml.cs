/*
 * Shows a window that lists the video capture devices found by the WebEye camera control, starts
 * capture on the first one once loaded, and lets the user start or stop capture or take a still
 * frame. Taking a frame saves it as PNG into a MemoryStream exposed through ImageCapture, sets
 * DialogResult to true and closes, so a caller using ShowDialog gets true only after a capture and
 * can then read the stream. If capture cannot start, a message box reports it instead of an
 * exception.
 */
using VelraVia.MessageBox;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WebEye.Controls.Wpf;

namespace AccessControlUI
{
    /// <summary>
    /// Interaction logic for WebcamCapture.xaml
    /// </summary>
    public partial class WebcamCapture : Window
    {
        #region Public Properties

        /// <summary>
        /// The captured image
        /// </summary>
        public MemoryStream ImageCapture { get; private set; }
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public WebcamCapture()
        {
            InitializeComponent();

            topBar.AttachWindow(this);

            this.Loaded += WebcamCapture_Loaded;
        }

        // Loaded event
        private void WebcamCapture_Loaded(object sender, RoutedEventArgs e)
        {
            InitializeComboBox();
        }

        // Initialise the combo boxes for web cameras
        private void InitializeComboBox()
        {
            comboBox.ItemsSource = webCameraControl.GetVideoCaptureDevices();

            if (comboBox.Items.Count > 0)
            {   // Selected the first index of the combo box
                comboBox.SelectedItem = comboBox.Items[0];

                // Calls the start handler directly with null arguments; the handler reads only the
                // combo box selection, so the nulls are never used.
                OnStartButtonClick(null, null);
            }
        }
        
        // Selection changed in the combobox
        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        // Button event for start capture
        private void OnStartButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                WebCameraId cameraid = (WebCameraId)comboBox.SelectedItem;
                webCameraControl.StartCapture(cameraid);
            }
            catch
            {
                SoltedexMessageBoxV2 OCMBV2 = new SoltedexMessageBoxV2(
                    "Soltedex Access Control - User",
                    "Camera Initialisation Error",
                    "Camera is currently in use be another application or is not attached to this device, please check and try again.",
                    MessageBoxOption.OK,
                    0.8);
                OCMBV2.ShowDialog();
            }
        }

        // Button event for stop capture
        private void OnStopButtonClick(object sender, RoutedEventArgs e)
        {
            webCameraControl.StopCapture();
        }

        // Image button event for image capture
        private void OnImageButtonClick(object sender, RoutedEventArgs e)
        {
            // The stream stays open and goes to whoever reads ImageCapture; after Save its
            // position is at the end, so a reader must seek back to the start first.
            MemoryStream stream = new MemoryStream();
            using (System.Drawing.Bitmap frame = webCameraControl.GetCurrentImage())
                frame.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            ImageCapture = stream;

            this.DialogResult = true;
            this.Close();
        }
    }
}
