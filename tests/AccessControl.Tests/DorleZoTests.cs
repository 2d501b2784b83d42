using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using DorleZo;
using Xunit;

namespace AccessControl.Tests
{
    public class DorleZoTests
    {
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "licence" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void MissingLicenceFilesMeanNotActivated()
        {
            string folder = NewFolder();

            Assert.Equal(LicenseStatus.NOT_ACTIVATED, LicenseHandler.ValidateLicense("Access Control v1.00", Path.Combine(folder, "publicKey.xml"), Path.Combine(folder, "license.lic")));
            Assert.Null(LicenseHandler.LicenseInfo);
        }

        [Fact]
        public void ALicenceWhoseSignatureDoesNotVerifyIsInvalid()
        {
            string folder = NewFolder();
            string publicKey = Path.Combine(folder, "publicKey.xml");
            string license = Path.Combine(folder, "license.lic");
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                File.WriteAllText(publicKey, rsa.ToXmlString(false));
            }
            File.WriteAllText(license,
                "<license expiration=\"2099-01-01T00:00:00\" type=\"Standard\" company=\"Anyone\">" +
                "<attribute name=\"UID\">" + LicenseHandler.GenerateUID("Access Control v1.00") + "</attribute>" +
                "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo><CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                "<SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" /><Reference URI=\"\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" /></Transforms>" +
                "<DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\" /><DigestValue>AAAAAAAAAAAAAAAAAAAAAAAAAAA=</DigestValue></Reference></SignedInfo>" +
                "<SignatureValue>AAAA</SignatureValue></Signature></license>");

            Assert.Equal(LicenseStatus.INVALID, LicenseHandler.ValidateLicense("Access Control v1.00", publicKey, license));

            File.WriteAllText(license, "not a licence");
            Assert.Equal(LicenseStatus.INVALID, LicenseHandler.ValidateLicense("Access Control v1.00", publicKey, license));
        }

        [Fact]
        public void TheSerialIsStableForOneApplicationAndDiffersBetweenApplications()
        {
            string serial = LicenseHandler.GenerateUID("Access Control v1.00");

            Assert.Equal(serial, LicenseHandler.GenerateUID("Access Control v1.00"));
            Assert.NotEqual(serial, LicenseHandler.GenerateUID("Another Application v2.00"));
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", serial);
        }

        [Fact]
        public void SettingsTextRoundTripsAndForeignTextIsRefused()
        {
            string json = "{\"ConnectionStrings\":{\"GlobalConnectionString\":\"Data Source=127.0.0.1,14330\"}}";

            string encrypted = CredentialChecker.EncryptString(json);

            Assert.DoesNotContain("ConnectionStrings", encrypted);
            Assert.Equal(json, CredentialChecker.DecryptToString(encrypted));
            Assert.Throws<CryptographicException>(() => CredentialChecker.DecryptToString(Convert.ToBase64String(new byte[64])));
            Assert.Throws<CryptographicException>(() => CredentialChecker.DecryptToString(json));
        }

        [Fact]
        public void ThePasswordTypedComesBackAsText()
        {
            var password = new SecureString();
            foreach (char c in "s3cret!")
            {
                password.AppendChar(c);
            }

            Assert.Equal("s3cret!", CredentialChecker.ToInsecureString(password));
        }
    }
}
