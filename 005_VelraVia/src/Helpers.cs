using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using VelraVia.MessageBox;

namespace VelraVia
{
    /// <summary>
    /// Shared helpers: error logging, enum descriptions and the field validators of the edit
    /// windows. Each validator returns whether the value is valid and shows its own message when
    /// it isn't, so a window can run them all and report every bad field.
    /// </summary>
    public static class Helpers
    {
        private static readonly object logLock = new object();

        /// <summary>
        /// Appends the exception, with the time and its stack, to the log file of the given
        /// assembly: %LocalAppData%\Soltedex\{assembly name}.log. Safe to call from any thread; a
        /// failure to write is ignored so that logging never throws.
        /// </summary>
        public static void DebugErrorsToLogFile(Assembly assembly, Exception ex, string message = null)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Soltedex");
                Directory.CreateDirectory(folder);
                string entry = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}{2}{3}{2}", DateTime.Now,
                    string.IsNullOrEmpty(message) ? string.Empty : message + Environment.NewLine, Environment.NewLine, ex);
                lock (logLock)
                {
                    File.AppendAllText(Path.Combine(folder, assembly.GetName().Name + ".log"), entry);
                }
            }
            catch { }
        }

        /// <summary>
        /// The [Description] text of an enum value, or its name where it has none.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute attribute = field?.GetCustomAttribute<DescriptionAttribute>();
            return attribute?.Description ?? value.ToString();
        }

        /// <summary>
        /// The descriptions of every value of an enum type, in Enum.GetValues order, so position
        /// j matches the j-th value.
        /// </summary>
        public static IEnumerable<string> GetDescriptions(Type enumType)
        {
            return Enum.GetValues(enumType).Cast<Enum>().Select(GetEnumDescription).ToList();
        }

        public static bool ValidateText(string fieldName, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
                return true;

            ShowError(fieldName, fieldName + " must not be empty.");
            return false;
        }

        public static bool IsNumber(string fieldName, string text)
        {
            if (int.TryParse(text?.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out _))
                return true;

            ShowError(fieldName, fieldName + " must be a whole number.");
            return false;
        }

        public static bool ValidateIPv4(string fieldName, string text)
        {
            string[] parts = (text ?? string.Empty).Trim().Split('.');
            if (parts.Length == 4 && parts.All(p => byte.TryParse(p, out _)) && IPAddress.TryParse(text.Trim(), out _))
                return true;

            ShowError(fieldName, fieldName + " must be an IPv4 address, for example 192.168.1.100.");
            return false;
        }

        /// <summary>
        /// Valid when an item at or above minimumIndex is selected; nothing selected is -1.
        /// </summary>
        public static bool ValidateComboBox(string fieldName, int selectedIndex, int minimumIndex = 0)
        {
            if (selectedIndex >= minimumIndex)
                return true;

            ShowError(fieldName, "Please select a " + fieldName + ".");
            return false;
        }

        private static void ShowError(string fieldName, string message)
        {
            new SoltedexMessageBoxV2("Invalid Entry", fieldName, message, MessageBoxOption.ErrorOk, 0.8).ShowDialog();
        }
    }
}
