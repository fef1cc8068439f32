/*
 * Checks an RSA signature over the UTF-8 bytes of a string using SHA256. The public key comes from
 * an embedded manifest resource that holds XML-serialized RSAParameters, and its name is built
 * from _keySize. The result is true only when the signature matches.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace OBNELIN.ProcessingLib.Importer.Materialise
{
    internal class LicenseValidator
    {
        private const string _hashAlgorithm = "SHA256";
        private const int _keySize = 512;

        public bool VerifyData(string data, string signature)
        {
            RSAParameters ImportKey(string payload)
            {
                using var raderData = new StringReader(payload);
                var xmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(RSAParameters));
                return (RSAParameters)xmlSerializer.Deserialize(raderData)!;
            }
            // The signature must be Base64 text; otherwise Convert.FromBase64String throws
            // FormatException before any key is loaded.
            var (dataBuffer, signatureBuffer) = (new UTF8Encoding().GetBytes(data), Convert.FromBase64String(signature));
            var publicKeyPayload = string.Empty;
            // With _keySize at 512, the resource looked up is
            // "OBNELIN.ProcessingLib.Importer.License-512.pub".
            using (var stream = Assembly.GetAssembly(typeof(LicenseValidator))!.GetManifestResourceStream($"OBNELIN.ProcessingLib.Importer.License-{_keySize}.pub")!)
            {
                var streamReader = new StreamReader(stream);
                publicKeyPayload = streamReader.ReadToEnd();
            }
            using RSACryptoServiceProvider csp = new();
            var publicKeyValue = ImportKey(publicKeyPayload);
            csp.ImportParameters(publicKeyValue);
            return csp.VerifyData(dataBuffer, CryptoConfig.MapNameToOID(_hashAlgorithm), signatureBuffer);
        }
    }
}
