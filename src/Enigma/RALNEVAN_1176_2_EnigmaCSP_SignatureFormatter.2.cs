using System;
using System.Security.Cryptography;

namespace Customs.BravaRia.Enigma
{
    /// <summary>
    /// Adapts RALNEVAN_1176_2_EnigmaCSP to AsymmetricSignatureFormatter, so the key must be set before
    /// CreateSignature is called.
    /// </summary>
    public sealed class RALNEVAN_1176_2_EnigmaCSP_SignatureFormatter : AsymmetricSignatureFormatter
    {
        RALNEVAN_1176_2_EnigmaCSP _key;

        public RALNEVAN_1176_2_EnigmaCSP_SignatureFormatter()
            : base()
        {}

        public RALNEVAN_1176_2_EnigmaCSP_SignatureFormatter(RALNEVAN_1176_2_EnigmaCSP key)
            : base()
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            _key = key;
        }

        public override byte[] CreateSignature(byte[] rgbHash)
        {
            if (_key == null)
            {
                throw new CryptographicUnexpectedOperationException("Ключ отсутствует.");
            }

            if (rgbHash == null)
            {
                throw new ArgumentNullException("rgbHash");
            }

            return _key.CreateSignature(rgbHash);
        }

        /// <summary>
        /// Ignored: the key object always fixes the hash algorithm.
        /// </summary>
        public override void SetHashAlgorithm(String strName)
        {}

        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }
            // Any other AsymmetricAlgorithm passed here throws InvalidCastException.
            _key = (RALNEVAN_1176_2_EnigmaCSP)key;
        }
    }
}
