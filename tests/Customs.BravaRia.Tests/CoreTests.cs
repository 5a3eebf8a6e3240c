/*
 * xUnit tests of the library's building blocks: hex conversion, Id lookup in signed XML, the
 * SigningTime property, a configuration round-trip, error texts, logging and the argument checks
 * of VerifyXml. Fixtures such as CommonConfig and Document come from the TestEnvironment base.
 * Some tests use shared files in the temp folder: the config copy and the dated log.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Customs.BravaRia.Configuration;
using Customs.BravaRia.CryptoAPI;
using Customs.BravaRia.Xml;
using Xunit;

namespace Customs.BravaRia.Tests
{
    public class CoreTests : TestEnvironment
    {
        [Fact]
        public void HexDecodesWithSpacesAndReversesTheIntVariants()
        {
            // Spaces are skipped and case is ignored, so "0A 1b" gives 0x0A, 0x1B, while encoding
            // writes upper-case hex.
            Assert.Equal(new byte[] { 0x0A, 0x1B }, Hex.DecodeHexString("0A 1b"));
            Assert.Equal("0A1B", Hex.EncodeHexString(new byte[] { 0x0A, 0x1B }));
            // The Int variants reverse the byte order: "01 02" decodes to 0x02, 0x01, and encoding
            // 0x02, 0x01 gives back "0102".
            Assert.Equal(new byte[] { 0x02, 0x01 }, Hex.DecodeHexStringToInt("01 02"));
            Assert.Equal("0102", Hex.EncodeHexStringFromInt(new byte[] { 0x02, 0x01 }));
        }

        [Fact]
        public void GetIdElementFindsIdInAnyCaseAndRejectsDuplicates()
        {
            var document = new XmlDocument();
            // Id, id and ID all count as id attributes; d and e share the value "w" under
            // different spellings.
            document.LoadXml("<r><a Id=\"x\"/><b id=\"y\"/><c ID=\"z\"/><d Id=\"w\"/><e id=\"w\"/></r>");
            var signed = new SignedXmlWithId(document);

            Assert.Equal("a", signed.GetIdElement(document, "x").Name);
            Assert.Equal("b", signed.GetIdElement(document, "y").Name);
            Assert.Equal("c", signed.GetIdElement(document, "z").Name);
            // An unknown id gives null rather than an exception.
            Assert.Null(signed.GetIdElement(document, "none"));

            document.LoadXml("<r><a Id=\"x\"/><b Id=\"x\"/></r>");
            // Two elements with the same Id make the lookup throw CryptographicException instead
            // of picking one.
            Assert.Throws<CryptographicException>(() => signed.GetIdElement(document, "x"));
        }

        [Fact]
        public void SignaturePropertiesCarryTheSigningTime()
        {
            var time = new DateTime(2026, 5, 17, 10, 30, 0, DateTimeKind.Utc);
            var properties = new SignatureProperties();
            // The SigningTime nodes become the content of a SignatureProperty whose Target is
            // "SID-1".
            properties.AddProperty(new SignatureProperty(null, "SID-1", new RALNEVANXmlSigningTime(time).GetNodes()));

            // The first node is the SignatureProperties element, and its first child is the
            // SignatureProperty.
            var element = (XmlElement)properties.GetNodes()[0];
            var property = (XmlElement)element.FirstChild;

            Assert.Equal("SignatureProperties", element.LocalName);
            Assert.Equal("SID-1", property.GetAttribute("Target"));
            // Parsing the Z-suffixed text and converting it back to UTC must give the same
            // instant, which shows the formatting keeps whole seconds and the UTC offset.
            Assert.Equal(time, DateTime.Parse(element.GetElementsByTagName("SigningTime")[0].InnerText,
                System.Globalization.CultureInfo.InvariantCulture).ToUniversalTime());
        }

        [Fact]
        public void ConfigManagerSavesAndReopensTheSection()
        {
            string path = Path.Combine(Path.GetTempPath(), "bravaria-roundtrip.config");
            // The test works on a copy so the shared CommonConfig stays unchanged; each run
            // overwrites the copy.
            File.Copy(CommonConfig, path, true);

            ConfigManager config = ConfigManager.Open(path);
            config.Root.IgnoreAvestToken = true;
            config.Root.TraceLevel = "4";
            var point = new CrlDistributionPointConfigurationElement { Url = "ftp://127.0.0.1/ca.crl", Login = "u", Password = "p" };
            // Only Interval is set, so Enabled must come back with its default of true.
            point.CrlUpdatePolicy.Interval = 30;
            config.Root.CrlDistributionPoints.Add(point);
            config.Save();

            // A second Open reads the saved file afresh, so the assertions check what was
            // persisted rather than the in-memory objects.
            var root = ConfigManager.Open(path).Root;
            Assert.True(root.IgnoreAvestToken);
            // A flag the test never set keeps its default of false.
            Assert.False(root.IgnoreEnigmaToken);
            Assert.Equal("4", root.TraceLevel);
            var saved = root.CrlDistributionPoints["ftp://127.0.0.1/ca.crl"];
            Assert.Equal("u", saved.Login);
            Assert.Equal(30, saved.CrlUpdatePolicy.Interval);
            Assert.True(saved.CrlUpdatePolicy.Enabled);
            // An unknown url gives null from the indexer instead of throwing.
            Assert.Null(root.CrlDistributionPoints["http://other"]);
        }

        [Fact]
        public void GetErrorInfoDescribesKnownAndUnknownCodes()
        {
            var signedXml = new COM.SignedXml();
            Assert.Equal("Сертификат отозван", signedXml.GetErrorInfo((int)ResultCode.E_CERT_REVOKED));
            // A code outside the enum falls back to a generic text.
            Assert.Equal("Неизвестная ошибка", signedXml.GetErrorInfo(-42));
        }

        [Fact]
        public void LoggerWritesTheDatedLogAtTheConfiguredLevel()
        {
            // An empty document makes VerifyXml log a warning about missing signature data.
            new COM.SignedXml().VerifyXml("", "SID-goods", 0);

            string path = Path.Combine(Path.GetTempPath(), "BravaRia-" + DateTime.Today.ToString("dd.MM.yyyy") + ".log");
            // FileShare.ReadWrite lets the test read the log while the logger may still hold it
            // open for writing.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string log = reader.ReadToEnd();
                Assert.Contains("WARNING", log);
                Assert.Contains("Отсутствуют данные подписи", log);
                // The absence of DEBUG lines shows the configured level filters them out.
                Assert.DoesNotContain(" DEBUG ", log);
            }
        }

        [Fact]
        public void VerifyXmlRejectsBadArguments()
        {
            var signedXml = new COM.SignedXml();
            // Empty XML or an empty signature id gives E_INVALIDARG, while non-empty but malformed
            // XML gives the generic ERROR code.
            Assert.Equal((int)ResultCode.E_INVALIDARG, signedXml.VerifyXml("", "SID-goods", 0));
            Assert.Equal((int)ResultCode.E_INVALIDARG, signedXml.VerifyXml(Document, "", 0));
            Assert.Equal((int)ResultCode.ERROR, signedXml.VerifyXml("<declaration>", "SID-goods", 0));
        }
    }
}
