/*
 * Drives signing and verification through the COM-facing SignedXml and SignedXmlJS classes, and
 * checks their output by parsing it with RALNEVANSignedXml. Sign wraps SignXml on the shared
 * _signedXml and asserts S_OK, so a test that calls it fails on a signing error before its own
 * checks. SignWith instead signs through RALNEVANSignedXml with a certificate file from the token.
 * A signature id is SID- plus the first referenced element id, and a time stamp adds a second
 * reference, #TSID-goods. Results are ResultCode values cast to int; SignedXmlJS instead returns
 * null and explains the failure through GetLastErrorInfo.
 */
using System;
using System.Xml;
using Customs.BravaRia.COM;
using Customs.BravaRia.Xml;
using Xunit;

namespace Customs.BravaRia.Tests
{
    public class SignVerifyTests : TestEnvironment
    {
        /// <summary>
        /// Turns on certificate and revocation checks together with the offline flag, for tests
        /// whose signatures must pass full checks.
        /// </summary>
        const uint CheckOffline = (uint)(VerifyOptions.CheckCertificate | VerifyOptions.CheckRevocation | VerifyOptions.OfflineVerify);
        const uint CertificateAndTime = (uint)(SignatureOptions.IncludeCertificate | SignatureOptions.IncludeTimeStamp);

        /// <summary>
        /// xUnit creates the class once per test, so each test has its own instance.
        /// </summary>
        readonly COM.SignedXml _signedXml = new COM.SignedXml();

        /// <summary>
        /// keyId may be a subject key id, a serial number or empty; references are element ids
        /// without the leading #.
        /// </summary>
        string Sign(string keyId, uint flags, params string[] references)
        {
            string signed;
            Assert.Equal((int)ResultCode.S_OK, _signedXml.SignXml(Document, keyId, references, flags, out signed));
            return signed;
        }

        /// <summary>Signs with a certificate that SignXml would not pick, as RALNEVANSignedXml does for it.</summary>
        static string SignWith(string tokenCertificate)
        {
            var signedXml = new RALNEVANSignedXml(Document);
            // Only IncludeCertificate is set, so the signature carries the certificate under test
            // and has no time stamp reference.
            Assert.Equal((int)ResultCode.S_OK, signedXml.ComputeSignature(TokenCertificate(tokenCertificate),
                new[] { "goods" }, SignatureOptions.IncludeCertificate));
            return signedXml.GetXml();
        }

        [Theory]
        [InlineData("AV0001", "http://www.w3.org/2001/04/xmldsig-more#bign-with-hbelt")]
        [InlineData("EN0001", "http://www.w3.org/2001/04/xmldsig-more#RALNEVAN1176199-RALNEVAN1176299")]
        public void SignsBySubjectKeyIdAndVerifies(string serialNumber, string signatureMethod)
        {
            var certificate = UserCertificate(serialNumber);
            // Selects the key by the certificate's Subject Key Identifier, the same hex string
            // that SubjectKeyId returns.
            string signed = Sign(SubjectKeyId(certificate), CertificateAndTime, "goods");

            Assert.Equal((int)ResultCode.S_OK, _signedXml.VerifyXml(signed, "SID-goods", CheckOffline));

            RALNEVANXmlSignature signature = new RALNEVANSignedXml(signed).Signatures["SID-goods"];
            Assert.Equal(signatureMethod, signature.SignatureAlgorithm);
            Assert.Equal("#goods", signature.References[0].Uri);
            // The second reference comes from IncludeTimeStamp and points at the time stamp
            // element.
            Assert.Equal("#TSID-goods", signature.References[1].Uri);
            Assert.Equal(certificate.Thumbprint, signature.KeyInfo.Certificate.Thumbprint);
            Assert.Equal(SubjectKeyId(certificate), signature.KeyInfo.SubjectKeyId);
            // SigningTime is compared with DateTime.Now, so it is read as local time; the window
            // runs from five minutes before to one minute after.
            Assert.InRange(signature.SigningTime, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void SignsWithTheKeyOnTheTokenAndTwoReferences()
        {
            // An empty key id lets SignXml choose the key on the token, which here is the EN0001
            // certificate.
            string signed = Sign("", (uint)SignatureOptions.IncludeCertificate, "goods", "carrier");

            var signatures = new RALNEVANSignedXml(signed).Signatures;
            Assert.Equal(1, signatures.Count);
            // Counts references across all signatures; with a single signature, both #goods and
            // #carrier belong to it.
            int references = 0;
            foreach (RALNEVANXmlSignature signature in signatures)
                foreach (RALNEVANXmlReference reference in signature.References)
                    references++;
            Assert.Equal(2, references);
            Assert.Contains("EN0001", signatures[0].KeyInfo.Certificate.Subject);
            // With two references, the id still comes from the first one, goods.
            Assert.Equal((int)ResultCode.S_OK, _signedXml.VerifyXml(signed, "SID-goods", CheckOffline));
        }

        [Fact]
        public void SignsBySerialNumber()
        {
            // Selects the key by serial number. In Document, carrier uses a lowercase id
            // attribute, unlike Id on goods, and it is still found as SID-carrier.
            string signed = Sign("AV0001", (uint)SignatureOptions.IncludeCertificate, "carrier");
            Assert.Contains("AV0001", new RALNEVANSignedXml(signed).Signatures["SID-carrier"].KeyInfo.Certificate.Subject);
        }

        [Fact]
        public void VerifyXmlReportsChangedDataUnknownIdAndMissingCertificate()
        {
            string signed = Sign("EN0001", CertificateAndTime, "goods");

            // Editing the signed text breaks the digest and gives E_BAD_SIGN_VALUE. An id with no
            // matching signature gives E_BAD_SIGN, a null id accepts the one signature present,
            // and an unsigned document gives E_BAD_SIGN.
            Assert.Equal((int)ResultCode.E_BAD_SIGN_VALUE, _signedXml.VerifyXml(signed.Replace("Ноутбук", "Планшет"), "SID-goods", 0));
            Assert.Equal((int)ResultCode.E_BAD_SIGN, _signedXml.VerifyXml(signed, "SID-other", 0));
            Assert.Equal((int)ResultCode.S_OK, _signedXml.VerifyXml(signed, null, 0));
            Assert.Equal((int)ResultCode.E_BAD_SIGN, _signedXml.VerifyXml(Document, null, 0));
            // SimpleSignature leaves the certificate out, so verification finds no signer
            // certificate.
            Assert.Equal((int)ResultCode.E_NOTFOUND_USERCERT,
                _signedXml.VerifyXml(Sign("EN0001", (uint)SignatureOptions.SimpleSignature, "goods"), "SID-goods", 0));
        }

        /// <summary>
        /// Each row signs with a certificate file from the token; the last row shows that
        /// SignatureOnly accepts the revoked certificate.
        /// </summary>
        [Theory]
        [InlineData("expired", VerifyOptions.CheckCertificate, ResultCode.E_CERT_EXPIRED)]
        [InlineData("untrusted", VerifyOptions.CheckCertificate, ResultCode.E_NOT_FOUND_CACERT)]
        [InlineData("revoked", VerifyOptions.CheckCertificate | VerifyOptions.CheckRevocation | VerifyOptions.OfflineVerify, ResultCode.E_CERT_REVOKED)]
        [InlineData("revoked", VerifyOptions.SignatureOnly, ResultCode.S_OK)]
        public void VerifyXmlChecksTheCertificate(string certificate, VerifyOptions options, ResultCode expected)
        {
            Assert.Equal((int)expected, _signedXml.VerifyXml(SignWith(certificate), "SID-goods", (uint)options));
        }

        [Fact]
        public void SignXmlRejectsBadArgumentsAndUnknownKeys()
        {
            string signed;
            // An empty document, an empty reference list and malformed XML each give E_INVALIDARG,
            // and a key id that matches no certificate gives E_NOTFOUND_USERCERT.
            Assert.Equal((int)ResultCode.E_INVALIDARG, _signedXml.SignXml("", "AV0001", new[] { "goods" }, 1, out signed));
            Assert.Equal((int)ResultCode.E_INVALIDARG, _signedXml.SignXml(Document, "AV0001", new string[0], 1, out signed));
            Assert.Equal((int)ResultCode.E_INVALIDARG, _signedXml.SignXml("<declaration>", "AV0001", new[] { "goods" }, 1, out signed));
            Assert.Equal((int)ResultCode.E_NOTFOUND_USERCERT, _signedXml.SignXml(Document, "XX9999", new[] { "goods" }, 1, out signed));
            // Only the output of the last call is checked for null.
            Assert.Null(signed);
        }

        [Fact]
        public void SignedXmlJSReturnsTheDocumentOrTellsWhyNot()
        {
            var signedXmlJS = new SignedXmlJS();

            // Takes one reference as a plain string and returns the signed document itself,
            // reporting status as text.
            string signed = signedXmlJS.SignXml(Document, "AV0001", "goods", CertificateAndTime);
            Assert.Equal("Операция завершена успешно", signedXmlJS.GetLastErrorInfo());
            Assert.Equal((int)ResultCode.S_OK, _signedXml.VerifyXml(signed, "SID-goods", CheckOffline));

            // For malformed XML, the JS class reports an internal error, whereas SignXml returns
            // E_INVALIDARG; a null document gives the invalid-parameters message.
            Assert.Null(signedXmlJS.SignXml(Document, "XX9999", "goods", 1));
            Assert.Equal("Не найден действительный сертификат пользователя", signedXmlJS.GetLastErrorInfo());
            Assert.Null(signedXmlJS.SignXml("<declaration>", "AV0001", "goods", 1));
            Assert.Equal("Внутренняя ошибка", signedXmlJS.GetLastErrorInfo());
            Assert.Null(signedXmlJS.SignXml(null, "AV0001", "goods", 1));
            Assert.Equal("Неверные параметры вызова функции", signedXmlJS.GetLastErrorInfo());
        }

        [Fact]
        public void CheckSignatureVerifiesADetachedSignature()
        {
            var document = new XmlDocument();
            // Removing the Signature element leaves a detached signature: CheckSignature receives
            // the remaining document and the signature XML separately.
            document.LoadXml(Sign("AV0001", (uint)SignatureOptions.IncludeCertificate, "goods"));
            XmlNode signature = document.GetElementsByTagName("Signature", System.Security.Cryptography.Xml.SignedXml.XmlDsigNamespaceUrl)[0];
            signature.ParentNode.RemoveChild(signature);

            Assert.Equal((int)ResultCode.S_OK,
                new RALNEVANSignedXml(document.OuterXml).CheckSignature(signature.OuterXml, VerifyOptions.CheckCertificate));
            // The same detached signature checked against an edited document must give
            // E_BAD_SIGN_VALUE.
            Assert.Equal((int)ResultCode.E_BAD_SIGN_VALUE,
                new RALNEVANSignedXml(document.OuterXml.Replace("Ноутбук", "Планшет")).CheckSignature(signature.OuterXml, VerifyOptions.CheckCertificate));
        }
    }
}
