/*
 * Maps X.509 certificates to the two signature providers, finds certificates in the store and
 * checks their chains. Each certificate's public key algorithm OID selects the provider type,
 * RALNEVAN_1176_2_EnigmaCSP or Bign_AvCSP, along with the matching signature and digest method
 * URIs. For this reason GetPublicKey, GetPrivateKey, GetSignatureMethod and GetDigestMethod list
 * the same two OIDs. In the other direction, GetCertificate takes a key or an id and searches
 * through FindCertificate. FindCertificate keeps only certificates that pass VerifyCertificate and
 * returns one only when exactly one is left. Settings are read from the common configuration each
 * time they are needed.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Customs.BravaRia.Avest;
using Customs.BravaRia.Configuration;
using Customs.BravaRia.CryptoAPI;
using Customs.BravaRia.Enigma;
using Customs.BravaRia.Xml;
using System.Windows.Forms;

namespace Customs.BravaRia
{
    /// <summary>
    ///     Класс-утилита для работы с X509 ключами и сертификатами
    /// </summary>
    public static class X509Utils
    {
        /// <summary>
        /// Создает открытый ключ на основе сертификата.
        /// </summary>
        /// <param name="certificate">Сертификат.</param>
        /// <returns>Открытый ключ для сертификата.</returns>
        internal static AsymmetricAlgorithm GetPublicKey(X509Certificate2 certificate) {
            // GetKeyAlgorithm returns the public key algorithm OID as a string; an OID not listed
            // here yields null.
            switch (certificate.GetKeyAlgorithm())
            {
                case "1.2.16985.1.1.2.1":
                    return RALNEVAN_1176_2_EnigmaCSP.Create(certificate.PublicKey);
                case "1.2.112.0.2.0.34.101.45.2.1":
                    return Bign_AvCSP.Create(certificate.PublicKey);
            }
            return null;
        }

        /// <summary>
        /// Создает секретный ключ для сертификата по серийному номеру.
        /// </summary>
        /// <param name="signatureMethod">Алгоритм ключа.</param>
        /// <param name="serialNumber">Серийный номер сертификата.</param>
        /// <returns>Закрытый ключ для сертификата.</returns>
        internal static AsymmetricAlgorithm GetPrivateKey(string signatureMethod, string serialNumber)
        {
            // signatureMethod is an XML signature method URI. The provider is built from the
            // serial number alone, without consulting any certificate.
            switch (signatureMethod)
            {
                case "http://www.w3.org/2001/04/xmldsig-more#RALNEVAN1176199-RALNEVAN1176299":
                    return new RALNEVAN_1176_2_EnigmaCSP(serialNumber);
                case "http://www.w3.org/2001/04/xmldsig-more#bign-with-hbelt":
                    return new Bign_AvCSP(serialNumber);
            }
            return null;
        }

        /// <summary>
        /// Создает секретный ключ для сертификата.
        /// </summary>
        /// <param name="certificate">Сертификат.</param>
        /// <returns>Закрытый ключ для сертификата.</returns>
        internal static AsymmetricAlgorithm GetPrivateKey(X509Certificate2 certificate)
        {
            switch (certificate.GetKeyAlgorithm())
            {
                case "1.2.16985.1.1.2.1":
                    // The Enigma key is built without anything from the certificate, while the
                    // Bign key receives the private key that Utils.GetPrivateKey finds for the
                    // certificate.
                    return new RALNEVAN_1176_2_EnigmaCSP();        
                case "1.2.112.0.2.0.34.101.45.2.1":
                    return new Bign_AvCSP(Utils.GetPrivateKey(certificate));            
            }
            return null;
        }

        /// <summary>
        /// Получает сертификат для закрытого ключа.
        /// </summary>
        /// <param name="key">Закрытый ключ.</param>
        /// <returns>Сертификат для закрытого ключа.</returns>
        internal static X509Certificate2 GetCertificate(AsymmetricAlgorithm key)
        {
            if (key is RALNEVAN_1176_2_EnigmaCSP)
            {
                // An Enigma key is tied to its certificate by serial number, which is searched as
                // a subject name value; an empty number returns null without opening the store.
                var serialNumber = ((RALNEVAN_1176_2_EnigmaCSP)key).GetSerialNumber();
                if (string.IsNullOrEmpty(serialNumber)) return null;
                return FindCertificate(X509FindType.FindBySubjectName, serialNumber, true);
            }
            if (key is Bign_AvCSP)
            {
                // A Bign key is matched by subject key identifier instead.
                var certificateId = ((Bign_AvCSP)key).GetPublicKeyId();
                return FindCertificate(X509FindType.FindBySubjectKeyIdentifier, certificateId, true);
            }
            return null;
        }

        /// <summary>
        /// Создает секретный ключ для сертификата.
        /// </summary>
        /// <returns>Закрытый ключ для сертификата.</returns>
        internal static AsymmetricAlgorithm GetPrivateKey() {

            ConfigManager common = null;

            // Each pass reopens the common configuration, so flags changed between retries take
            // effect. The Enigma token is tried first and then the Avest one. The loop returns the
            // first key it creates and ends with null only when the user clicks Cancel in the
            // warning box.
            do
            {
                common = ConfigManager.OpenCommon();

                if (!common.Root.IgnoreEnigmaToken)
                {
                    // Any exception from the constructor is swallowed, so a missing token leads on
                    // to the next token or to the retry prompt.
                    try
                    {
                        return new RALNEVAN_1176_2_EnigmaCSP();
                    }
                    catch
                    {
                    }
                }

                if (!common.Root.IgnoreAvestToken)
                {
                    try
                    {
                        return new Bign_AvCSP();
                    }
                    catch
                    {
                    }
                }
            } while (MessageBox.Show(Form.ActiveForm, "Вставлен неверный носитель, либо носитель отсутствует.",
                              "Предупреждение", MessageBoxButtons.RetryCancel,
                              MessageBoxIcon.Exclamation) != DialogResult.Cancel);

            return null;
        }

        /// <summary>
        /// Получает сертификат.
        /// </summary>
        /// <param name="keyId">Идентификатор ключа.</param>
        /// <returns>Сертификат с данным идентификатором ключа.</returns>
        public static X509Certificate2 GetCertificate(string keyId)
        {            
            if (!string.IsNullOrEmpty(keyId)) {
                // A 40-character value with spaces removed is taken as a hex subject key
                // identifier (20 bytes); anything else is a subject SERIALNUMBER, searched for among
                // the subject's values as GetCertificate(AsymmetricAlgorithm) does.
                if (keyId.Replace(" ", "").Length == 40)
                    return FindCertificate(X509FindType.FindBySubjectKeyIdentifier, keyId, true);
                else
                    return FindCertificate(X509FindType.FindBySubjectName, keyId, true);
            } else {            
                // An empty or null keyId falls back to the key on an inserted token, which may
                // show the retry dialog. If the dialog is cancelled the key is null, and
                // GetCertificate(null) returns null because null matches neither type check.
                return GetCertificate(GetPrivateKey());
            }
        }

        /// <summary>
        /// Получает алгоритм ключа.
        /// </summary>
        /// <param name="certificate">Сертификат.</param>
        /// <returns>Алгоритм ключа.</returns>
        internal static string GetSignatureMethod(X509Certificate2 certificate)
        {
            // Same OIDs as GetPublicKey. The returned URIs are the ones SignedXmlWithId registers
            // with CryptoConfig.
            switch (certificate.GetKeyAlgorithm())
            {
                case "1.2.16985.1.1.2.1":
                    return "http://www.w3.org/2001/04/xmldsig-more#RALNEVAN1176199-RALNEVAN1176299";
                case "1.2.112.0.2.0.34.101.45.2.1":
                    return "http://www.w3.org/2001/04/xmldsig-more#bign-with-hbelt";
            }
            return null;
        }

        /// <summary>
        /// Получает алгоритм хэширования.
        /// </summary>
        /// <param name="certificate">Сертификат.</param>
        /// <returns>Алгоритм хэширования.</returns>
        internal static string GetDigestMethod(X509Certificate2 certificate)
        {
            // Digest URI paired with each signature method; an unknown algorithm gives null.
            switch (certificate.GetKeyAlgorithm())
            {
                case "1.2.16985.1.1.2.1":
                    return "http://www.w3.org/2001/04/xmldsig-more#RALNEVAN1176199";
                case "1.2.112.0.2.0.34.101.45.2.1":
                    return "http://www.w3.org/2001/04/xmldsig-more#hbelt";
            }
            return null;
        }

        /// <summary>
        /// Поиск сертификата.
        /// </summary>
        /// <param name="findType">Тип параметра поиска.</param>
        /// <param name="findValue">Параметр поиска.</param>
        /// <param name="validOnly">Включать только валидные сертификаты</param>
        /// <returns>Найденный сертификат.</returns>
        internal static X509Certificate2 FindCertificate(X509FindType findType, object findValue, bool validOnly) {
            // The parameterless X509Store opens the current user's personal store.
            var store = new X509Store();
            try {
                store.Open(OpenFlags.ReadOnly);
                // validOnly passed to Find is false, so Find does no filtering; the filtering
                // happens below through VerifyCertificate, which checks the chain and revocation
                // rather than dates alone.
                var certificates = store.Certificates.Find(findType, findValue, false);

                if (validOnly) {
                    var validCertificates = new X509Certificate2Collection();
                    foreach (var certificate in certificates) {
                        // DateTime.MinValue makes VerifyCertificate check as of now, and
                        // revocation is checked against CRLs held locally after a CRL update.
                        var verifyCertificateResult = VerifyCertificate(certificate, DateTime.MinValue, VerifyOptions.CheckCertificate | VerifyOptions.CheckRevocation | VerifyOptions.OfflineVerify);
                        if (verifyCertificateResult == (int)ResultCode.S_OK) {
                            validCertificates.Add(certificate);
                        }
                    }

                    // Zero valid matches and several valid matches both give null, so an ambiguous
                    // search never picks one. For example, two valid certificates with the same
                    // subject key identifier return null.
                    return validCertificates.Count == 1 ? validCertificates[0] : null;
                }
                else {
                    return certificates.Count == 1 ? certificates[0] : null;
                }
            } finally {
                // Close runs even when Find or verification throws.
                store.Close();
            }
        }
        
        /// <summary>
        /// Проверка цепочки сертификации. В том числе до корневого сертфиката и списка отзыва
        /// </summary>
        internal static int VerifyCertificate(X509Certificate2 certificate, DateTime time, VerifyOptions options) {
            // Проверка сертификата.
            Logger.Info("Вызов VerifyCertificate.");

            var x509Chain = new X509Chain();
            // For example, passing DateTime.MinValue checks the chain as of the current UTC time.
            x509Chain.ChainPolicy.VerificationTime = time == DateTime.MinValue ? DateTime.UtcNow : time;            
            // The configuration is opened only when CheckRevocation is requested, because || stops
            // at the first true operand; IgnoreRevocationCheck then overrides the caller's
            // request.
            if ((options & VerifyOptions.CheckRevocation) == 0 ||
                ConfigManager.OpenCommon().Root.IgnoreRevocationCheck) {
                Logger.Info("Проверка статуса отзыва не произведена.");
                x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            }
            else {
                if ((options & VerifyOptions.OfflineVerify) != 0) {
                    x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;
                    try {
                        // CRLs are refreshed before the chain is built so that offline mode has
                        // current lists. Any failure here ends the check with
                        // CertificateRevocationFailed before the chain is built.
                        CrlUpdater.UpdateCrl();
                    }
                    catch (Exception e) {
                        Logger.Error("Необработанное исключение: {0}", e);
                        return (int)Exceptions.CertificateRevocationFailed;
                    }
                }
                else {
                    x509Chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                }
            }

            // Only the first status entry decides the result, because every case returns. For
            // example, a chain that is both expired and revoked reports whichever flag comes first
            // in ChainStatus.
            if (!x509Chain.Build(certificate)) {
                foreach (var chainStatus in x509Chain.ChainStatus) {
                    Logger.Info("Статус отзыва сертификата: {0}", chainStatus.Status);
                    switch (chainStatus.Status) {
                        case X509ChainStatusFlags.NotSignatureValid:
                            return (int)Exceptions.CertificateInvalid;
                        case X509ChainStatusFlags.NotTimeValid:
                            return (int)Exceptions.CertificateExpired;
                        case X509ChainStatusFlags.RevocationStatusUnknown:
                            return (int)Exceptions.CertificateRevocationFailed;
                        case X509ChainStatusFlags.Revoked:
                            return (int)Exceptions.CertificateRevoked;
                        case X509ChainStatusFlags.UntrustedRoot:
                            // An untrusted root is reported as CertificateNotFound.
                            return (int)Exceptions.CertificateNotFound;
                        case X509ChainStatusFlags.PartialChain:
                            return (int)Exceptions.ChainInvalid;
                        default:
                            Logger.Error("Неожиданный статус отзыва сертификата: {0}", chainStatus.Status);
                            return (int)Exceptions.InvalidOperation;
                    }
                }
            }

            // Every other result is an Exceptions code cast to int.
            return (int)ResultCode.S_OK;
        }
    }
}
