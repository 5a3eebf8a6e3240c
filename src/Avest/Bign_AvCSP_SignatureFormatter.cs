using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Customs.BravaRia.Avest
{
	/// <summary>
	/// Класс реализует алгоритм формирования ЭЦП.
	/// </summary>
	/// <remarks>
	/// Поддерживается криптопровайдер "Avest CSP for Bign Standard".
	/// </remarks>
	public sealed class Bign_AvCSP_SignatureFormatter : AsymmetricSignatureFormatter
	{
		private Bign_AvCSP _key;

		/// <summary>
		/// Конструктор по умолчанию.
		/// </summary>
		public Bign_AvCSP_SignatureFormatter()
			: base()
		{
		}

		/// <summary>
		/// Конструктор с заранее заданным ключом.
		/// </summary>
		/// <param name="key">Ключ для выработки ЭЦП.</param>
		public Bign_AvCSP_SignatureFormatter(Bign_AvCSP key)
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
			// When the default constructor was used, a key must be set through SetKey before
			// signing.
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

			// A direct cast, so only Bign_AvCSP keys are accepted; any other algorithm throws
			// InvalidCastException.
			_key = (Bign_AvCSP) key;
		}
	}
}
