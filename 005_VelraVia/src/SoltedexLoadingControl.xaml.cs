using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VelraVia
{
    /// <summary>
    /// Busy indicator: an arc that turns while started. Showing or hiding it is left to the page.
    /// </summary>
    public partial class SoltedexLoadingControl : UserControl
    {
        public SoltedexLoadingControl()
        {
            InitializeComponent();
        }

        public void Start()
        {
            var turn = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever };
            spin.BeginAnimation(RotateTransform.AngleProperty, turn);
        }

        public void Stop()
        {
            spin.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }
}
