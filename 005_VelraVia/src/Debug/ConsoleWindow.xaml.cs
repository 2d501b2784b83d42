using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelraVia.Debug
{
    /// <summary>
    /// Interaction logic for ConsoleWindow.xaml
    /// </summary>
    public partial class ConsoleWindow : Window
    {
        /// <summary>
        /// Lowering the cap takes effect only on the next AddItemToConsole call. With zero, even
        /// the new line is removed.
        /// </summary>
        public int MaxStoredItems
        {
            get
            {
                return maxStoredItems;
            }
            set
            {
                maxStoredItems = value;
            }
        }
        private int maxStoredItems = 500;
        public ConsoleWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// As async void, this returns to the caller at the first await. Oldest lines are then
        /// dropped one every 100 ms, e.g. 503 lines with a cap of 500 takes about 300 ms.
        /// </summary>
        public async void AddItemToConsole(string item, Color colour)
        {
            // Adding new items to the console.
            lbConsole.Items.Insert(0, new Label()
            {
                Content = $"[{DateTime.Now}]\t{item}",
                Foreground = new SolidColorBrush(colour)
            });

            // Stops the console from hitting 9000% ram usage and crashing the program when it runs for a decently long period of time
            if (lbConsole.Items.Count > maxStoredItems)
            {
                // The count is re-read after each delay, because other calls may have changed the
                // list meanwhile.
                while(lbConsole.Items.Count > maxStoredItems)
                {
                    lbConsole.Items.RemoveAt(lbConsole.Items.Count - 1);
                    await System.Threading.Tasks.Task.Delay(100);
                }
            }
        }
    }
}
