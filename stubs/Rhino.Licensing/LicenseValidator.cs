// STAND-IN for the Rhino.Licensing package, which NuGet doesn't serve here. It holds only what
// DorleZo's licence handling calls, and validates for real: the licence file is XML signed with
// an enveloped XML signature (RSA), checked against the public key (an RSAKeyValue XML string),
// then its expiry. No key or licence is made here or anywhere in this project. Licence layout:
//
//   <license expiration="2030-01-31T00:00:00" type="Standard" company="...">
//     <attribute name="UID">...</attribute> ... one per licence attribute
//     <Signature xmlns="http://www.w3.org/2000/09/xmldsig#">...</Signature>
//   </license>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Rhino.Licensing
{
    /// <summary>The licence file isn't there.</summary>
    public class LicenseFileNotFoundException : Exception
    {
        public LicenseFileNotFoundException(string message) : base(message) { }
    }

    /// <summary>The licence file isn't a licence: its format is wrong or its signature doesn't verify.</summary>
    public class LicenseNotFoundException : Exception
    {
        public LicenseNotFoundException(string message) : base(message) { }
    }

    /// <summary>The licence verified but its expiry date has passed.</summary>
    public class LicenseExpiredException : Exception
    {
        public LicenseExpiredException(string message) : base(message) { }
    }

    public class LicenseValidator
    {
        private readonly string publicKey;
        private readonly string licensePath;

        public IDictionary<string, string> LicenseAttributes { get; } = new Dictionary<string, string>();
        public string Company { get; private set; }
        public string LicenseType { get; private set; }
        public DateTime ExpirationDate { get; private set; }

        public LicenseValidator(string publicKey, string licensePath)
        {
            this.publicKey = publicKey;
            this.licensePath = licensePath;
        }

        /// <summary>
        /// Reads and verifies the licence, filling in its details, or throws
        /// LicenseFileNotFoundException, LicenseNotFoundException or LicenseExpiredException.
        /// </summary>
        public void AssertValidLicense()
        {
            if (!File.Exists(licensePath))
                throw new LicenseFileNotFoundException("No licence file at " + licensePath);

            var document = new XmlDocument { PreserveWhitespace = true };
            try
            {
                document.Load(licensePath);
            }
            catch (XmlException ex)
            {
                throw new LicenseNotFoundException("The licence file is not XML: " + ex.Message);
            }

            if (!SignatureVerifies(document))
                throw new LicenseNotFoundException("The licence's signature does not verify against the public key.");

            XmlElement license = document.DocumentElement;
            if (license?.Name != "license" || !DateTime.TryParse(license.GetAttribute("expiration"), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiration))
                throw new LicenseNotFoundException("The licence file has no licence with an expiry date.");

            ExpirationDate = expiration;
            LicenseType = license.GetAttribute("type");
            Company = license.GetAttribute("company");
            LicenseAttributes.Clear();
            // Only the licence's own attribute children: what lies inside <Signature> isn't signed.
            foreach (XmlElement attribute in license.SelectNodes("attribute"))
                LicenseAttributes[attribute.GetAttribute("name")] = attribute.InnerText;

            if (ExpirationDate < DateTime.Now)
                throw new LicenseExpiredException("The licence expired on " + ExpirationDate.ToShortDateString());
        }

        private bool SignatureVerifies(XmlDocument document)
        {
            XmlNodeList signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1)
                return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(publicKey);
                    var signed = new SignedXml(document);
                    signed.LoadXml((XmlElement)signatures[0]);
                    // The one reference must be the whole document, so that no part goes unsigned.
                    return signed.SignedInfo.References.Count == 1 && ((Reference)signed.SignedInfo.References[0]).Uri == "" && signed.CheckSignature(rsa);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
            catch (XmlException)
            {
                return false;
            }
        }
    }
}
