using System;
using System.Security.Cryptography;

namespace Customs.BravaRia.Enigma
{
    /// <summary>
    /// Проверка ЭЦП для сертификатов, созданных по  стандарту СТБ 1176.2:1999
    /// </summary>
    public sealed class RALNEVAN_1176_2_EnigmaCSP_SignatureDeformatter : AsymmetricSignatureDeformatter
    {
        /// <summary>
        /// Null until it is set through the constructor or SetKey; VerifySignature throws while it
        /// is unset.
        /// </summary>
        private RALNEVAN_1176_2_EnigmaCSP _key;

        /// <summary>
        /// Конструктор проверки ЭЦП.
        /// </summary>
        public RALNEVAN_1176_2_EnigmaCSP_SignatureDeformatter()
        {

        }

        /// <summary>
        /// Конструктор проверки ЭЦП
        /// </summary>
        /// <param name="key">Открытый ключ.</param>
        public RALNEVAN_1176_2_EnigmaCSP_SignatureDeformatter(RALNEVAN_1176_2_EnigmaCSP key)
        {
            if (key == null) throw new ArgumentNullException("key");
            _key = key;
        }

        /// <summary>
        /// Подготавливает данные для проверки ЭЦП.
        /// </summary>
        /// <param name="strName">Алгоритм хэш-функции, применяемый к данным проверки подлинности ЭЦП.</param>
        public override void SetHashAlgorithm(string strName) { }

        /// <summary>
        /// Устанавливает открытый ключ.
        /// </summary>
        /// <param name="key">Открытый ключ, применяемый для проверки подлинности ЭЦП.</param>
        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null) throw new ArgumentNullException("key");
            // The cast throws InvalidCastException for any key type other than
            // RALNEVAN_1176_2_EnigmaCSP.
            _key = (RALNEVAN_1176_2_EnigmaCSP)key;
        }

        /// <summary>
        /// Проверяет подлинность ЭЦП.
        /// </summary>
        /// <param name="rgbHash">Хэш-значение данных, для которых следует проверить подпись. </param>
        /// <param name="rgbSignature">ЭЦП для данных, для которых следует проверить подпись.</param>
        /// <returns>Возвращает значение true, если проверка подлинности ЭЦП с использованием открытого ключа прошла успешно, в противном случае — false.</returns>
        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            // The key check comes first, so a missing key is reported even when the arguments are
            // null.
            if (_key == null) throw new CryptographicUnexpectedOperationException("Ключ отсутствует.");
            if (rgbHash == null) throw new ArgumentNullException("rgbHash");
            if (rgbSignature == null) throw new ArgumentNullException("rgbSignature");
            return _key.VerifySignature(rgbHash, rgbSignature);
        }
    }
}
