/*
 * Sends each string written through WriteLine(string) to a ConsoleRedirection window, which the
 * constructor creates and shows, so this writer has to be built on a WPF UI thread.
 */
using System.Windows.Media;
using System.IO;
using System.Text;
using System.Windows.Controls;

namespace VelraVia.Debug
{
    public class TextBoxStreamWriter : TextWriter
    {
        private ConsoleRedirection _console = null;
        public TextBoxStreamWriter()
        {
            _console = new ConsoleRedirection();
            _console.Show();
        }
        public override void WriteLine(string value)
        {
            base.Write(value);

            // Every line is shown in white.
            _console.AddItemToConsole(value, Colors.White);
        }
        public override Encoding Encoding
        {
            get
            {
                return Encoding.UTF8;
            }
        }
    }
}
