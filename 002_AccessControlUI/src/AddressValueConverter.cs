/*
 * Turns a cardholder's user ID from a binding into one line of address text. The ID is looked up
 * in the shared CardHolders list. The non-empty address parts are kept in a fixed order: three
 * address lines, city or town, county, then post code.
 */
using AccessControlLibrary.AccessController;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace AccessControlUI
{
    public class AddressValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // do we have a value to convert?
            if (value == null)
            {
                return null;
            }

            // The value is unboxed straight to int, so the binding must supply an integer user ID.
            // An ID with no matching cardholder gives an empty string rather than null.
            UserAccess userAcc = AccessControlStoredVariables.CardHolders.Find(x => x.UserID == (int)value);
            if (userAcc != null)
            {
                List<string> address = new List<string>();
                if (!string.IsNullOrEmpty(userAcc.AddressLine1))
                {
                    address.Add(userAcc.AddressLine1);
                }
                if (!string.IsNullOrEmpty(userAcc.AddressLine2))
                {
                    address.Add(userAcc.AddressLine2);
                }
                if (!string.IsNullOrEmpty(userAcc.AddressLine3))
                {
                    address.Add(userAcc.AddressLine3);
                }
                if (!string.IsNullOrEmpty(userAcc.CityTown))
                {
                    address.Add(userAcc.CityTown);
                }
                if (!string.IsNullOrEmpty(userAcc.County))
                {
                    address.Add(userAcc.County);
                }
                if (!string.IsNullOrEmpty(userAcc.PostCode))
                {
                    address.Add(userAcc.PostCode);
                }

                return string.Join(", ", address);
            }

            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
