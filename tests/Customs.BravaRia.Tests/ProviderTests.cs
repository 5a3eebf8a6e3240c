/*
 * Checks the hash and signature algorithm classes against the keys and certificates that the test
 * token provides. Hash maps a class name to a new instance, with or without an initialization
 * vector, so each theory runs the same assertions over several implementations; any name other
 * than the first two falls through to the Enigma class. The signing test pairs a
 * SignatureDescription with a private key from the token and with a public key taken from the user
 * certificate. The last test points BRAVARIA_TOKEN at an empty folder to show that key
 * constructors fail without a container, then restores Token.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Customs.BravaRia.Avest;
using Customs.BravaRia.Enigma;
using Xunit;

namespace Customs.BravaRia.Tests
{
    public class ProviderTests : TestEnvironment
    {
        /// <summary>
        /// Cyrillic text, so each letter is two UTF-8 bytes and the digests cover multibyte input.
        /// </summary>
        static readonly byte[] Data = Encoding.UTF8.GetBytes("Таможенная декларация");
        /// <summary>
        /// Holds bytes 1 through 32; its reversed copy gives a second, different vector of the same
        /// length.
        /// </summary>
        static readonly byte[] InitVector = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        static HashAlgorithm Hash(string name, byte[] initVector = null)
        {
            switch (name)
            {
                case "HBelt_AvCSP": return new HBelt_AvCSP();
                case "RALNEVAN_1176_1_AvCSP": return initVector == null ? new RALNEVAN_1176_1_AvCSP() : new RALNEVAN_1176_1_AvCSP(initVector);
                default: return initVector == null ? new RALNEVAN_1176_1_EnigmaCSP() : new RALNEVAN_1176_1_EnigmaCSP(initVector);
            }
        }

        [Theory]
        [InlineData("HBelt_AvCSP")]
        [InlineData("RALNEVAN_1176_1_AvCSP")]
        [InlineData("RALNEVAN_1176_1_EnigmaCSP")]
        public void HashGivesOneDigestForTheSameData(string name)
        {
            using (var hash = Hash(name))
            {
                byte[] whole = hash.ComputeHash(Data);
                // Every implementation must give a 32-byte digest.
                Assert.Equal(32, whole.Length);

                // Initialize resets the state before the streamed run. Bytes 0 to 4 go through
                // TransformBlock and the rest through TransformFinalBlock, so the split falls
                // inside the third letter (bytes 4 and 5), yet the digest must still match the
                // one-shot result.
                hash.Initialize();
                hash.TransformBlock(Data, 0, 5, null, 0);
                hash.TransformFinalBlock(Data, 5, Data.Length - 5);
                // After TransformFinalBlock, the Hash property holds the digest of the streamed
                // run.
                Assert.Equal(whole, hash.Hash);

                // Resetting again and hashing in one call must carry no state over from the
                // streamed run.
                hash.Initialize();
                Assert.Equal(whole, hash.ComputeHash(Data));
                // Different input must give a different digest.
                Assert.NotEqual(whole, hash.ComputeHash(Encoding.UTF8.GetBytes("Другие данные")));
            }
        }

        [Theory]
        [InlineData("RALNEVAN_1176_1_AvCSP")]
        [InlineData("RALNEVAN_1176_1_EnigmaCSP")]
        public void InitVectorChangesTheDigest(string name)
        {
            // Each digest comes from a new instance, so one vector cannot carry over into
            // another's result.
            byte[] plain = Hash(name).ComputeHash(Data);
            byte[] withVector = Hash(name, InitVector).ComputeHash(Data);
            byte[] otherVector = Hash(name, InitVector.Reverse().ToArray()).ComputeHash(Data);

            Assert.NotEqual(plain, withVector);
            Assert.NotEqual(withVector, otherVector);
            // A new instance with the same vector must reproduce the same digest.
            Assert.Equal(withVector, Hash(name, InitVector).ComputeHash(Data));

            using (var hash = Hash(name, InitVector))
            {
                hash.ComputeHash(Data);
                // A second ComputeHash on the same instance must still apply the vector, so the
                // reset after each hash restores the vector and not the plain starting state.
                Assert.Equal(withVector, hash.ComputeHash(Data));
            }
        }

        [Fact]
        public void EnigmaHashRefusesAnUnknownParameter()
        {
            // Refusal shows as a nonzero return value rather than an exception.
            Assert.NotEqual(0, new RALNEVAN_1176_1_EnigmaCSP().SetParam(77));
        }

        [Theory]
        [InlineData("AV0001")]
        [InlineData("EN0001")]
        public void KeySignsAHashThatTheCertificateKeyVerifies(string serialNumber)
        {
            // The AV serial selects the Bign classes, and any other serial selects the RALNEVAN
            // Enigma ones.
            bool avest = serialNumber.StartsWith("AV");
            SignatureDescription description = avest
                ? (SignatureDescription)new Bign_AvCSP_SignatureDescription()
                : new RALNEVAN_1176_2_EnigmaCSP_SignatureDescription();
            // The digest comes from the description, so the hash has the form its formatter and
            // deformatter expect.
            HashAlgorithm digest = description.CreateDigest();
            byte[] hash = digest.ComputeHash(Data);
            var certificate = UserCertificate(serialNumber);

            // The parameterless constructors take the private key from the token, while Create
            // builds a key from the certificate's public key alone.
            using (AsymmetricAlgorithm key = avest ? (AsymmetricAlgorithm)new Bign_AvCSP() : new RALNEVAN_1176_2_EnigmaCSP())
            using (AsymmetricAlgorithm publicKey = avest
                ? (AsymmetricAlgorithm)Bign_AvCSP.Create(certificate.PublicKey)
                : RALNEVAN_1176_2_EnigmaCSP.Create(certificate.PublicKey))
            {
                byte[] signature = description.CreateFormatter(key).CreateSignature(hash);
                byte[] otherHash = digest.ComputeHash(Encoding.UTF8.GetBytes("Другие данные"));

                // Verification must succeed with both the token key and the certificate-only key,
                // and must fail for the hash of other data.
                Assert.True(description.CreateDeformatter(key).VerifySignature(hash, signature));
                Assert.True(description.CreateDeformatter(publicKey).VerifySignature(hash, signature));
                Assert.False(description.CreateDeformatter(publicKey).VerifySignature(otherHash, signature));
            }
        }

        [Fact]
        public void AvestPublicKeyIdIsTheCertificateSubjectKeyId()
        {
            using (var key = new Bign_AvCSP())
            {
                // GetPublicKeyId must equal the certificate's Subject Key Identifier, as the hex
                // string that X509SubjectKeyIdentifierExtension gives.
                Assert.Equal(SubjectKeyId(UserCertificate("AV0001")), key.GetPublicKeyId());
            }
        }

        [Fact]
        public void KeysNeedAContainerOnTheToken()
        {
            string empty = Path.Combine(Path.GetTempPath(), "bravaria-empty-token");
            // CreateDirectory does nothing if the folder already exists, so reruns reuse it; it
            // must stay empty.
            Directory.CreateDirectory(empty);
            // A process-wide change; it relies on the assembly attribute in TestEnvironment that
            // turns off parallel test runs.
            Environment.SetEnvironmentVariable("BRAVARIA_TOKEN", empty);
            try
            {
                Assert.Throws<CryptographicException>(() => new Bign_AvCSP());
                Assert.Throws<CryptographicException>(() => new RALNEVAN_1176_2_EnigmaCSP());
                // Naming a serial explicitly still needs a container on the token.
                Assert.Throws<CryptographicException>(() => new RALNEVAN_1176_2_EnigmaCSP("EN0001"));
            }
            finally
            {
                // Restores the token path that test.sh set, so later tests find the keys again.
                Environment.SetEnvironmentVariable("BRAVARIA_TOKEN", Token);
            }
        }
    }
}
