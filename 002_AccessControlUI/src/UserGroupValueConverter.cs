using AccessControlLibrary.AccessController;
using System;
using System.Windows.Data;

namespace AccessControlUI
{
    public class UserGroupValueConverter : IValueConverter
    {
        /// <summary>
        /// Turns a user category ID into its category name. The value must be a boxed int, because
        /// any other type throws at the cast below.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // do we have a value to convert?
            if (value == null)
            {
                // Null passes through as null, while an ID with no match gives an empty string.
                return null;
            }

            // build the string to be returned
            string result = string.Empty;

            // loop through till we find the correct entry ID
            int idx = AccessControlStoredVariables.UserCategories.FindIndex(x => x.UserCategoryID == (int)value);

            // do we have an entry?
            if (idx != -1)
            {
                result = AccessControlStoredVariables.UserCategories[idx].Category;
            }

            // return the string
            return result;
        }

        /// <summary>
        /// One-way binding only. Converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
