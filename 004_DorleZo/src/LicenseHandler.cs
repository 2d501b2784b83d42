using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Rhino.Licensing;

namespace DorleZo
{
    /// <summary>
    /// Checks the application's licence files and makes the serial that binds a licence to this
    /// machine and application.
    /// </summary>
    public static class LicenseHandler
    {
        /// <summary>The validator of the last check, null when the licence files were missing.</summary>
        public static LicenseValidator LicenseInfo { get; private set; }

        /// <summary>
        /// A serial for this machine and application, such as 3F2A-91C0-77D1-0B4E-A5C2: the user
        /// quotes it when asking for a licence, and a licence carries it as its UID attribute.
        /// </summary>
        public static string GenerateUID(string appId)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(appId + "|" + MachineId()));
            }
            string hex = BitConverter.ToString(hash, 0, 10).Replace("-", "");
            return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
        }

        /// <summary>Windows' installation id where there is one, else the machine's name.</summary>
        private static string MachineId()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                if (key?.GetValue("MachineGuid") is string machineGuid)
                    return machineGuid;
            }
            return Environment.MachineName;
        }

        /// <summary>
        /// NOT_ACTIVATED when the files are missing, INVALID when the licence's format or
        /// signature is wrong, EXPIRED past its expiry, UNAUTHORISED when it was issued for another
        /// machine or application, UNDEFINED on any other failure, otherwise VALID.
        /// </summary>
        public static LicenseStatus ValidateLicense(string appId, string publicKeyPath, string licensePath)
        {
            LicenseInfo = null;
            try
            {
                if (!File.Exists(publicKeyPath) || !File.Exists(licensePath))
                    return LicenseStatus.NOT_ACTIVATED;

                LicenseInfo = new LicenseValidator(File.ReadAllText(publicKeyPath), licensePath);
                LicenseInfo.AssertValidLicense();

                if (!LicenseInfo.LicenseAttributes.TryGetValue("UID", out string uid) || uid != GenerateUID(appId))
                    return LicenseStatus.UNAUTHORISED;

                return LicenseStatus.VALID;
            }
            catch (LicenseNotFoundException)
            {
                return LicenseStatus.INVALID;
            }
            catch (LicenseExpiredException)
            {
                return LicenseStatus.EXPIRED;
            }
            catch (Exception)
            {
                return LicenseStatus.UNDEFINED;
            }
        }
    }
}
