// STAND-IN for the Extended.Wpf.Toolkit package (DateTimePicker), which NuGet doesn't serve here.
// Only what the application uses: a date picker and a time field whose combined Value is a
// DateTime?, reached through the toolkit's XAML namespace.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class DateTimePicker : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(DateTime?), typeof(DateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DateTimePicker)d).ShowValue()));

        private readonly DatePicker date = new DatePicker { Width = 120 };
        private readonly TextBox time = new TextBox { Width = 70, Margin = new Thickness(4, 0, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        private bool showing;

        public DateTimePicker()
        {
            // The date here is a DatePicker and the time a separate text box read on lost focus,
            // whereas the toolkit's DateTimePicker is one field with a drop-down calendar and time
            // picker.
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(date);
            panel.Children.Add(time);
            Content = panel;
            date.SelectedDateChanged += (sender, e) => ReadValue();
            time.LostFocus += (sender, e) => ReadValue();
        }

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private void ShowValue()
        {
            showing = true;
            date.SelectedDate = Value?.Date;
            time.Text = Value?.ToString("HH:mm:ss") ?? string.Empty;
            showing = false;
        }

        private void ReadValue()
        {
            if (showing)
                return;
            if (date.SelectedDate == null)
            {
                Value = null;
                return;
            }
            TimeSpan.TryParse(time.Text, CultureInfo.CurrentCulture, out TimeSpan timeOfDay);
            Value = date.SelectedDate.Value.Date + timeOfDay;
        }
    }
}
