/*
 * Gives read-only views of an XML signature's X509 KeyInfo data: the first issuer-serial pair,
 * subject key id and subject name, the embedded certificates, and the CRL. Certificate looks for
 * the signer among the embedded certificates, first by subject key id and then by issuer and
 * serial number. With no data or empty lists, each property returns null or an empty value.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using Customs.BravaRia.CryptoAPI;

namespace Customs.BravaRia.Xml
{
    public class RALNEVANKeyInfo
    {
        KeyInfoX509Data _data;
        VerifyOptions _options;

        internal RALNEVANKeyInfo() { }

        internal RALNEVANKeyInfo(KeyInfoX509Data data, VerifyOptions options) { _data = data; _options = options; }

        #region Properties

        public RALNEVANIssuerSerial IssuerSerial
        {
            get
            {
                // Only the first pair is used, and any others are ignored.
                if (_data != null && _data.IssuerSerials != null && _data.IssuerSerials.Count > 0)
                {
                    return new RALNEVANIssuerSerial(((X509IssuerSerial)(_data.IssuerSerials[0])).IssuerName, ((X509IssuerSerial)(_data.IssuerSerials[0])).SerialNumber);
                }
                return new RALNEVANIssuerSerial();
            }
        }

        public string SubjectKeyId
        {
            get
            {
                if (_data != null && _data.SubjectKeyIds != null && _data.SubjectKeyIds.Count > 0)
                {
                    // The key id becomes a hex string, the form FindBySubjectKeyIdentifier expects
                    // in Certificate.
                    return Hex.EncodeHexString((byte[])_data.SubjectKeyIds[0]);
                }
                return null;
            }
        }

        public string SubjectName
        {
            get
            {
                if (_data != null && _data.SubjectNames != null && _data.SubjectNames.Count > 0)
                {
                    return (string)_data.SubjectNames[0];
                }
                return null;
            }
        }

        public X509Certificate2 Certificate
        {
            get
            {
                // Each read of Certificates builds a new collection, so this getter may copy the
                // embedded certificates twice.
                if (!string.IsNullOrEmpty(SubjectKeyId))
                {
                    X509Certificate2Collection certs = Certificates.Find(X509FindType.FindBySubjectKeyIdentifier, SubjectKeyId, false);
                    if (certs.Count > 0)
                    {
                        return certs[0];
                    }
                }
                // This is reached when the key id is absent or matches nothing. The issuer name
                // must match a whole distinguished name, and the serial number then narrows that
                // set.
                if (!string.IsNullOrEmpty(IssuerSerial.IssuerName) && !string.IsNullOrEmpty(IssuerSerial.SerialNumber))
                {
                    X509Certificate2Collection certs = Certificates.Find(X509FindType.FindByIssuerDistinguishedName, IssuerSerial.IssuerName, false);
                    // With validOnly false, expired or untrusted certificates are still found.
                    certs = certs.Find(X509FindType.FindBySerialNumber, IssuerSerial.SerialNumber, false);
                    if (certs.Count > 0)
                    {
                        return certs[0];
                    }
                }
                return null;
            }
        }

        public X509Certificate2Collection Certificates
        {
            get
            {
                if (_data != null && _data.Certificates != null && _data.Certificates.Count > 0)
                {
                    X509Certificate2Collection result = new X509Certificate2Collection();
                    foreach (X509Certificate cert in _data.Certificates)
                    {
                        // Each certificate is rebuilt from its raw bytes, so every read returns
                        // new objects.
                        result.Add(new X509Certificate2(cert.GetRawCertData()));
                    } 
                    return result;
                }
                return new X509Certificate2Collection();
            }
        }

        public byte[] CRL
        {
            get
            {
                if (_data != null && _data.CRL != null)
                {
                    return _data.CRL;
                }
                return null;
            }
        }

        #endregion
    }
}
