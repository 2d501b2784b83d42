using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace DorleZo
{
    /// <summary>
    /// Encryption of the settings file, bound to this machine (Windows data protection, machine
    /// scope), and the plain text of a typed password.
    /// </summary>
    public static class CredentialChecker
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Soltedex Access Control settings");

        /// <summary>The text encrypted for this machine, as Base64.</summary>
        public static string EncryptString(string text)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// The text that EncryptString encrypted on this machine. Anything else, text from another
        /// machine included, throws a CryptographicException.
        /// </summary>
        public static string DecryptToString(string encrypted)
        {
            byte[] data;
            try
            {
                data = Convert.FromBase64String(encrypted.Trim());
            }
            catch (FormatException ex)
            {
                throw new CryptographicException("The settings are not in the encrypted format.", ex);
            }
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine));
        }

        public static string ToInsecureString(SecureString secure)
        {
            IntPtr text = Marshal.SecureStringToGlobalAllocUnicode(secure);
            try
            {
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(text);
            }
        }
    }
}
