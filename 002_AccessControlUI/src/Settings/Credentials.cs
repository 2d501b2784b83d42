/*
 * Holds four role passwords in the settings, saved to the same settings file as the other sections
 * by AppSettings, and rebuilds them from the settings JSON.
 */
using System;
using Newtonsoft.Json.Linq;

namespace AccessControlUI.Settings
{
    public class Credentials
    {
        /// <summary>
        /// Each field's initializer is the value used when the settings file lacks that key or
        /// holds a non-string there.
        /// </summary>
        private string _adminPassword = "<ADMIN_PASSWORD>";
        public string AdminPassword
        {
            get { return _adminPassword; }
            set
            {
                _adminPassword = value;
            }
        }

        private string _installerPassword = "<INSTALLER_PASSWORD>";
        public string InstallerPassword
        {
            get { return _installerPassword; }
            set
            {
                _installerPassword = value;
            }
        }

        private string _userPassword = "<USER_PASSWORD>";
        public string UserPassword
        {
            get { return _userPassword; }
            set
            {
                _userPassword = value;
            }
        }

        private string _masterPassword = "<MASTER_PASSWORD>";
        public string MasterPassword
        {
            get { return _masterPassword; }
            set
            {
                _masterPassword = value;
            }
        }

        /// <summary>
        /// Looks up AdminPassword, InstallerPassword, UserPassword and MasterPassword under
        /// "Credentials". Each is taken only when present as a JSON string, so a number or null
        /// keeps the default, and a missing "Credentials" object leaves all four at their defaults.
        /// </summary>
        public static Credentials Parse(string json)
        {
            Credentials oRet = new Credentials();

            // Throws on text that is not a JSON object; AppSettings.Load catches the exception.
            JObject joSettings = JObject.Parse(json);
            if (joSettings != null)
            {
                JToken jtLayout = joSettings["Credentials"];
                if (jtLayout != null)
                {
                    JToken jtValue = jtLayout["AdminPassword"];
                    if (jtValue != null && jtValue.Type == JTokenType.String)
                        oRet.AdminPassword = (string)jtValue;

                    jtValue = jtLayout["InstallerPassword"];
                    if (jtValue != null && jtValue.Type == JTokenType.String)
                        oRet.InstallerPassword = (string)jtValue;

                    jtValue = jtLayout["UserPassword"];
                    if (jtValue != null && jtValue.Type == JTokenType.String)
                        oRet.UserPassword = (string)jtValue;

                    jtValue = jtLayout["MasterPassword"];
                    if (jtValue != null && jtValue.Type == JTokenType.String)
                        oRet.MasterPassword = (string)jtValue;
                }
            }

            return oRet;
        }
    }
}
