using System;
using System.Linq;
using System.Windows.Data;

namespace AccessControlUI
{
    /// <summary>
    /// The number of cards a card holder has, from the holder's user ID; 0 where there is none.
    /// </summary>
    public class FobCountValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is int userId) || AccessControlStoredVariables.Cards == null)
                return 0;

            return AccessControlStoredVariables.Cards.Count(card => card.UserID == userId);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
