/*
 * Keeps an activation code as a string value in a subkey under HKEY_CURRENT_USER.
 */
using Microsoft.Win32;

namespace DorleZo
{
    class RegKey
    {
        /// <summary>
        /// Creates the subkey if it is missing; the other two methods need it to exist.
        /// </summary>
        public static void MakeRegeditActivationCode()
        {
            RegistryKey key =
                Registry.CurrentUser.CreateSubKey("SOFTWARE\\SoltedexActivation");
        }

        /// <summary>
        /// Returns null when the subkey or value is missing, and then tries to store an empty
        /// value.
        /// </summary>
        public static string ReadRegeditKey()
        {
            try
            {
                RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\SoltedexActivation", true);
                return rk.GetValue("ConciergeActivationCode").ToString();
            }
            catch
            {
                SetRegeditKeyValue("");
                return null;
            }
        }

        /// <summary>
        /// Throws if the subkey has not been created yet.
        /// </summary>
        public static void SetRegeditKeyValue(string value)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\SoltedexActivation", true);
            rk.SetValue("ConciergeActivationCode", value, RegistryValueKind.String);
        }

    }
}
