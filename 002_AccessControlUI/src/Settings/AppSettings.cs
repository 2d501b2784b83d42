/*
 * Keeps the one shared AppConfig in memory and moves it to and from a settings file in a fixed
 * folder under the common application data folder. Save serializes the whole config to JSON,
 * passes it through CredentialChecker.EncryptString and overwrites the file. Load reverses this,
 * and each section class parses its own part of the JSON. A missing file, or one holding only
 * "init", is replaced by the in-memory config, which holds defaults when nothing has been loaded.
 * A file that fails to decrypt, or that deserializes to null, ends the process.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using VelraVia.MessageBox;
using DorleZo;

namespace AccessControlUI.Settings
{
    public static class AppSettings
    {
        private static string m_sConfigFileName = "AppSettings.orcsettings";
        private static AppConfig m_oConfig = new AppConfig();
        /// <summary>
        /// Save waits in 100 ms steps while this is set, and clears it when a write ends or fails.
        /// </summary>
        internal static bool IsSaving = false;
		/// <summary>
		/// Callers read and change settings through this instance; Load replaces its sections, not
		/// the instance itself.
		/// </summary>
		public static AppConfig Config { get => m_oConfig; set => m_oConfig = value; }
		private static string Directory => string.Format(@"{0}/Soltedex/{1}/Settings/", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ORC-AC-S1");
        private static string Username => Environment.GetEnvironmentVariable("USERNAME");
        private static string UserDomain => Environment.GetEnvironmentVariable("USERDOMAIN");

        public static async Task Save(string fileName = null)
        {
            if (string.IsNullOrWhiteSpace(fileName)) fileName = m_sConfigFileName;

            try
            {
                // The folder is created only when the target file is missing; CreateDirectory does
                // nothing if the folder already exists.
                if (!File.Exists(Directory + fileName)) System.IO.Directory.CreateDirectory(Directory);
                while (IsSaving) await Task.Delay(100);

                // File.CreateText truncates an existing file, so the previous contents are gone as
                // soon as it opens, even if the write then fails.
                using (StreamWriter swWriter = File.CreateText(Directory + fileName))
                {
                    IsSaving = true;
                    string sEncrypted = CredentialChecker.EncryptString(JsonConvert.SerializeObject(m_oConfig));
                    await swWriter.WriteAsync(sEncrypted);
                    swWriter.Close();
                }

                IsSaving = false;
                // SettingsSaved subscribers are notified only after the file has been written and
                // closed.
                m_oConfig.OnSave(m_oConfig);
            }

            catch (Exception ex)
            {
                // A failed write ends this save, so later saves don't wait on it.
                IsSaving = false;
                // The failure is shown to the user but not rethrown, so an awaiting caller cannot
                // tell a failed save from a successful one.
                SoltedexMessageBoxV2 soltedexMessageBoxV2 = new SoltedexMessageBoxV2("Save Settings - Error", string.Format("{0}\r\n{1}", ex.Message, ex.InnerException?.ToString()), MessageBoxOption.Ok, 0.8);
                soltedexMessageBoxV2.ShowDialog();
            }
        }

        public static async Task Load()
        {
            try
            {
                if (File.Exists(Directory + m_sConfigFileName))
                {
                    string sFile = string.Empty;
                    using (StreamReader srReader = File.OpenText(Directory + m_sConfigFileName))
                    {
                        sFile = await srReader.ReadToEndAsync();
                        srReader.Close();
                    }

                    // A file holding exactly "init" is overwritten with the current config instead
                    // of being parsed.
                    if (!string.IsNullOrEmpty(sFile) && sFile == "init")
                    {
                        await Save();
                        return;
                    }

                    // The non-generic DeserializeObject returns a JSON token tree. Its ToString
                    // text is handed to each section's Parse, so the JSON is parsed once per
                    // section and keys no section knows are ignored.
                    object dpAppSettings = JsonConvert.DeserializeObject(CredentialChecker.DecryptToString(sFile));
                    if (dpAppSettings != null)
                    {
                        m_oConfig.Layout = Layout.Parse(dpAppSettings.ToString());
                        m_oConfig.Controllers = Controllers.Parse(dpAppSettings.ToString());
                        m_oConfig.Credentials = Credentials.Parse(dpAppSettings.ToString());
                        m_oConfig.ConnectionStrings = ConnectionStrings.Parse(dpAppSettings.ToString());
                    }
                    else
                    {
                        // A file whose content deserializes to null stops the application.
                        ThrowMissingSettings();
                    }
                }
                else
                {
                    // First run: writes the default config so later loads find a file.
                    await Save(null);
                    return;
                }
            }
            catch (CryptographicException)
            {
                // A CryptographicException raised while reading ends the application through
                // ThrowInvalidSettings.
                ThrowInvalidSettings();
            }
            catch (Exception ex)
            {
                // Other errors, such as invalid JSON or a number too large for its field, leave
                // any section not yet replaced at its previous value, and startup continues.
                SoltedexMessageBoxV2 soltedexMessageBoxV2 = new SoltedexMessageBoxV2("Load Settings - Error", string.Format("{0}\r\n{1}", ex.Message, ex.InnerException?.ToString()), MessageBoxOption.Ok, 0.8);
                soltedexMessageBoxV2.ShowDialog();
            }
        }

        private static bool IsBase64String(this string s)
        {
            s = s.Trim();
            return s.Length % 4 == 0 && Regex.IsMatch(s, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);
        }


        private static void ThrowMissingSettings()
        {
            SoltedexMessageBoxV2 soltedexMessageBoxV2 = new SoltedexMessageBoxV2("Settings - Error", "The settings file for this application is missing or corrupted. The application cannot continue.", MessageBoxOption.Ok, 0.8);
            soltedexMessageBoxV2.ShowDialog();
            // Environment.Exit ends the process at once with exit code 0, skipping the normal WPF
            // shutdown.
            Environment.Exit(0);
        }

        private static void ThrowInvalidSettings()
        {
            SoltedexMessageBoxV2 soltedexMessageBoxV2 = new SoltedexMessageBoxV2("Settings - Error", "The loaded settings file for this application does not belong to this device. It was imported from an external source and is invalid.", MessageBoxOption.Ok, 0.8);
            soltedexMessageBoxV2.ShowDialog();
            Environment.Exit(0);
        }
    }
}
