/*
 * Shows a message with one labelled text box for each requested name and returns the typed values
 * by name. The constructor adds the boxes to the entries panel and focuses the first one on load.
 * OK copies every box's text into ReturnedTextEntryValues.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelraVia.MessageBox
{
    /// <summary>
    /// Interaction logic for SoltedexTextEntryBoxV2.xaml: a message with one text field per name
    /// in textEntryNames. After OK, ReturnedTextEntryValues holds each field's text under its name.
    /// </summary>
    public partial class SoltedexTextEntryBoxV2 : Window
    {
        private readonly Dictionary<string, TextBox> textBoxes = new Dictionary<string, TextBox>();

        public Dictionary<string, string> ReturnedTextEntryValues { get; } = new Dictionary<string, string>();

        /// <summary>
        /// This shorter constructor uses the title as the header as well.
        /// </summary>
        public SoltedexTextEntryBoxV2(string title, string message, bool isOnTop = false, string[] textEntryNames = null, double scaleMulti = 1)
            : this(title, title, message, isOnTop, textEntryNames, scaleMulti)
        {
        }

        public SoltedexTextEntryBoxV2(string title, string header, string message, bool isOnTop = false, string[] textEntryNames = null, double scaleMulti = 1)
        {
            InitializeComponent();
            Title = title;
            lblHeader.Text = header;
            tbMessage.Text = message;
            Topmost = isOnTop;
            // scaleMulti scales the whole root layout; 0.8, for example, draws everything at 80%.
            root.LayoutTransform = new ScaleTransform(scaleMulti, scaleMulti);

            foreach (string name in textEntryNames ?? new string[0])
            {
                var textBox = new TextBox { Margin = new Thickness(0, 0, 0, 5) };
                entries.Children.Add(new Label { Content = name });
                entries.Children.Add(textBox);
                // A repeated name replaces the earlier box in the dictionary, but both labelled
                // boxes stay on screen and only the later one's text is returned.
                textBoxes[name] = textBox;
            }

            Loaded += (sender, e) => textBoxes.Values.FirstOrDefault()?.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            foreach (KeyValuePair<string, TextBox> entry in textBoxes)
            {
                ReturnedTextEntryValues[entry.Key] = entry.Value.Text;
            }
            DialogResult = true;
        }
    }
}
