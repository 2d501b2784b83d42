/*
 * Checks the licence handler and the settings-string encryption from outside. Licence validation
 * must report a status for missing or unreadable files instead of throwing. Encrypted settings
 * text must decrypt back unchanged, and anything the encryptor did not produce is rejected with a
 * CryptographicException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using DorleZo;
using Xunit;

namespace AccessControl.Tests
{
    public class DorleZoTests
    {
        private static string NewFolder()
        {
            // A fresh GUID-named folder per call keeps tests from seeing each other's licence
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "licence" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void MissingLicenceFilesMeanNotActivated()
        {
            string folder = NewFolder();

            Assert.Equal(LicenseStatus.NOT_ACTIVATED, LicenseHandler.ValidateLicense("Access Control v1.00", Path.Combine(folder, "publicKey.xml"), Path.Combine(folder, "license.lic")));
            // LicenseInfo is static, and a failed validation leaves it null rather than filling
            // it.
            Assert.Null(LicenseHandler.LicenseInfo);
        }

        [Fact]
        public void AFileThatIsNoLicenceIsInvalid()
        {
            string folder = NewFolder();
            string publicKey = Path.Combine(folder, "publicKey.xml");
            string license = Path.Combine(folder, "license.lic");
            File.WriteAllText(publicKey, "any public key");
            File.WriteAllText(license, "not a licence");

            Assert.Equal(LicenseStatus.INVALID, LicenseHandler.ValidateLicense("Access Control v1.00", publicKey, license));
        }

        [Fact]
        public void SettingsTextRoundTripsAndForeignTextIsRefused()
        {
            string json = "{\"ConnectionStrings\":{\"GlobalConnectionString\":\"Data Source=127.0.0.1,14330\"}}";

            string encrypted = CredentialChecker.EncryptString(json);

            Assert.DoesNotContain("ConnectionStrings", encrypted);
            Assert.Equal(json, CredentialChecker.DecryptToString(encrypted));
            // Well-formed Base64 of 64 zero bytes and the plain JSON, which is not Base64 at all,
            // must both surface as CryptographicException rather than another exception type or a
            // null result.
            Assert.Throws<CryptographicException>(() => CredentialChecker.DecryptToString(Convert.ToBase64String(new byte[64])));
            Assert.Throws<CryptographicException>(() => CredentialChecker.DecryptToString(json));
        }
    }
}
