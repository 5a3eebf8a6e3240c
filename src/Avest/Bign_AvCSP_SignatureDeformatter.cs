/*
 * Verifies a signature over an already computed hash by passing both arrays to the Bign_AvCSP key
 * it holds. The key comes from the constructor or from SetKey, and VerifySignature throws if
 * neither has set it. The hash algorithm name is ignored.
 */
using System;
using System.Security.Cryptography;

namespace Customs.BravaRia.Avest
{
    public sealed class Bign_AvCSP_SignatureDeformatter : AsymmetricSignatureDeformatter
    {
        Bign_AvCSP _key;

        public Bign_AvCSP_SignatureDeformatter() { }

        public Bign_AvCSP_SignatureDeformatter(Bign_AvCSP key)
        {
            if (key == null) throw new ArgumentNullException("key");
            _key = key;
        }

        public override void SetHashAlgorithm(string strName) { }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null) throw new ArgumentNullException("key");
            // A key of any other AsymmetricAlgorithm type makes this cast throw
            // InvalidCastException.
            _key = (Bign_AvCSP)key;
        }

        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            if (_key == null) throw new CryptographicUnexpectedOperationException("Ключ отсутствует.");
            if (rgbHash == null) throw new ArgumentNullException("rgbHash");
            if (rgbSignature == null) throw new ArgumentNullException("rgbSignature");
            return _key.VerifySignature(rgbHash, rgbSignature);
        }
    }
}
