using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Customs.BravaRia.Enigma
{
	/// <summary>
	/// Класс реализует алгоритм формирования ЭЦП.
	/// </summary>
	/// <remarks>
	/// Поддерживается криптопровайдер "Enigma Cryptographic Service Provider 5.0".
	/// </remarks>
	public sealed class RALNEVAN_1176_2_EnigmaCSP_SignatureFormatter : AsymmetricSignatureFormatter
	{
		private RALNEVAN_1176_2_EnigmaCSP _key;

		/// <summary>
		/// Конструктор по умолчанию.
		/// </summary>
		public RALNEVAN_1176_2_EnigmaCSP_SignatureFormatter()
			: base()
		{
		}

		/// <summary>
		/// Конструктор с заранее заданным ключом.
		/// </summary>
		/// <param name="key">Ключ для выработки ЭЦП.</param>
		public RALNEVAN_1176_2_EnigmaCSP_SignatureFormatter(RALNEVAN_1176_2_EnigmaCSP key)
			: base()
		{
			if (key == null)
				throw new ArgumentNullException("key");

			_key = key;
		}

		/// <summary>
		/// Метод вычисляет цифровую подпись.
		/// </summary>
		/// <param name="rgbHash">Хэш-код данных для подписи.</param>
		/// <returns>Подпись.</returns>
		public override byte[] CreateSignature(byte[] rgbHash)
		{
			// A formatter built with the default constructor cannot sign until SetKey has been
			// called.
			if (_key == null)
				throw new CryptographicUnexpectedOperationException("Ключ отсутствует.");

			if (rgbHash == null)
				throw new ArgumentNullException("rgbHash");

			return _key.CreateSignature(rgbHash);
		}

		/// <summary>
		/// Метод устанавливает криптопровайдер.
		/// </summary>
		/// <param name="strName">Имя криптопровайдера.</param>
		/// <remarks>
		/// Криптопровайдер уже установлен и не может быть изменён.
		/// </remarks>
		public override void SetHashAlgorithm(string strName)
		{
		}

		/// <summary>
		/// Метод устанавливает ключ для выработки цифровой подписи.
		/// </summary>
		/// <param name="key">Ключ для выработки цифровой подписи.</param>
		public override void SetKey(AsymmetricAlgorithm key)
		{
			if (key == null)
				throw new ArgumentNullException("key");

			// A direct cast, so a key of any other type throws InvalidCastException instead of
			// failing later during signing.
			_key = (RALNEVAN_1176_2_EnigmaCSP) key;
		}
	}
}
