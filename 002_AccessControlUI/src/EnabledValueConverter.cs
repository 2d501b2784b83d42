/*
 * Maps a boolean enabled flag to a status icon: true gives the checked image and false gives the
 * cancel image, both loaded from paths under /Images. A null value returns null, so the binding
 * shows no image. Converting back is not supported.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace AccessControlUI
{
    public class EnabledValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string path = string.Empty;
            
            // do we have a value to convert?
            if (value == null)
            {
                return null;
            }

            // determine which icon to use
            if (value is bool && (bool)value)
            {
                // active
                path = "/Images/checked.png";
            }
            else if (value is bool && !(bool)value)
            {
                // disabled
                path = "/Images/cancel.png";
            }
            
            // return the bitmap formed
            return new BitmapImage(new Uri(path, UriKind.RelativeOrAbsolute));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
