using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelraVia.Debug
{
    /// <summary>
    /// Interaction logic for ConsoleRedirection.xaml
    /// </summary>
    public partial class ConsoleRedirection : Window
    {
        public ConsoleRedirection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The newest line goes to index 0, so the oldest sits at the end and is the one trimmed.
        /// </summary>
        public void AddItemToConsole(string item, Color colour)
        {
            // Adding new items to the console.
            lbConsole.Items.Insert(0, new Label()
            {
                Content = $"[{DateTime.Now}]\t{item}",
                Foreground = new SolidColorBrush(colour)
            });
        }

        /// <summary>
        /// At most one item is removed per layout pass, so a burst of lines can briefly push the
        /// list above 100 until later passes trim it.
        /// </summary>
        private void lbConsole_LayoutUpdated(object sender, EventArgs e)
        {
            if (lbConsole.Items.Count > 100)// Stops the console from hitting 9000% ram usage and crashing the program when it runs for a decently long period of time
            {
                lbConsole.Items.RemoveAt(lbConsole.Items.Count - 1);
            }
        }
    }
}
