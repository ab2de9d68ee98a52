using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace pridarix.Security
{
    public static class X509Certificate2Extensions
    {
        /// <summary>
        /// The certificate as PEM text: the base64 of its DER in 64-character lines between the
        /// BEGIN and END lines, each line ending in "\n" (as openssl writes it).
        /// </summary>
        public static string ExportPemCert(this X509Certificate2 cert)
        {
            var base64 = Convert.ToBase64String(cert.RawData);
            var pem = new StringBuilder("-----BEGIN CERTIFICATE-----\n");
            for (int i = 0; i < base64.Length; i += 64)
                pem.Append(base64, i, Math.Min(64, base64.Length - i)).Append('\n');
            pem.Append("-----END CERTIFICATE-----\n");
            return pem.ToString();
        }

        /// <summary>
        /// The flags of the key usage extension, None when the certificate has none.
        /// </summary>
        public static X509KeyUsageFlags GetKeyUsage(this X509Certificate2 cert)
        {
            foreach (var extension in cert.Extensions)
            {
                if (extension is X509KeyUsageExtension keyUsage)
                    return keyUsage.KeyUsages;
            }
            return X509KeyUsageFlags.None;
        }
    }
}
