using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Customs.BravaRia.Enigma
{
	/// <summary>
	/// Класс описывает формализованное описание алгоритма вычисления и проверки
	/// электронной цифровой подписи для использования в библиотеке XmlDSIG.
	/// </summary>
	/// <remarks>
	/// Поддерживается криптопровайдер "Enigma Cryptographic Service Provider 5.0".
	/// </remarks>
	public sealed class RALNEVAN_1176_2_EnigmaCSP_SignatureDescription : SignatureDescription
	{
		/// <summary>
		/// Конструктор класса.
		/// </summary>
		public RALNEVAN_1176_2_EnigmaCSP_SignatureDescription()
		{
			FormatterAlgorithm = typeof(RALNEVAN_1176_2_EnigmaCSP_SignatureFormatter).AssemblyQualifiedName;
			DeformatterAlgorithm = typeof(RALNEVAN_1176_2_EnigmaCSP_SignatureDeformatter).AssemblyQualifiedName;
			DigestAlgorithm = typeof(RALNEVAN_1176_1_EnigmaCSP).AssemblyQualifiedName;
			KeyAlgorithm = typeof(RALNEVAN_1176_2_EnigmaCSP).AssemblyQualifiedName;
		}
	}
}
