using System;
using System.Configuration;

namespace Customs.BravaRia.Configuration
{
	/// <summary>
	/// Класс описывает секцию конфигурационного XML-файла, относящуюся к плагину BravaRia.
	/// </summary>
	/// <remarks>
	/// Конфигурационный XML-файл приложения (web.config или app.config) может выглядеть
	/// следующим образом (здесь имя приложения App):
	/// <code>
	/// &lt;?xml version="1.0"?&gt;
	/// &lt;configuration&gt;
	///     &lt;configSections&gt;
	///         &lt;section name="BravaRiaConfigurationSection" type="Customs.BravaRia.Configuration.BravaRiaConfigurationSection"/&gt;
	///     &lt;/configSections&gt;
	///     &lt;BravaRiaConfigurationSection
	///         ignoreEnigmaToken="false"
	///         ignoreAvestToken="false"
	///         ignoreRevocationCheck="false"
	///         traceLevel="Info"
	///     /&gt;
	/// &lt;/configuration&gt;
	/// </code>
	/// </remarks>
	/// <example>
	/// <code>
	/// // Прочитать конфигурацию
	/// BravaRiaConfigurationSection section = (BravaRiaConfigurationSection) System.Configuration.ConfigurationSettings.GetConfig("BravaRiaConfigurationSection");
	/// if (section != null)
	/// {
	///		Logging.Instance.TraceLevel = ((Int32) Enum.Parse(typeof(TraceLevel), section.TraceLevel, true));
	///		Crypto.IgnoreEnigmaToken = section.IgnoreEnigmaToken;
	///		Crypto.IgnoreAvestToken = section.IgnoreAvestToken;
	///		Crypto.IgnoreRevocationCheck = section.IgnoreRevocationCheck;
	/// }
	/// </code>
	/// </example>
	public class BravaRiaConfigurationSection : ConfigurationSection
	{
		/// <summary>
		/// Возвращает или задаёт признак, что устройства типа "Enigma Variations Token" 
		/// являются незарегистрированными и признаются средствами КриптоПро CSP таковыми,
		/// затем обрабатываются как считыватели смарт-карт без ключей и их использование невозможно.
		/// </summary>
		/// <value>
		/// Значение true, если устройства типа "Enigma Variations Token" являются
		/// незарегистрированными, в противном случае - false.
		/// </value>
		[ConfigurationProperty("ignoreEnigmaToken")]
		public bool IgnoreEnigmaToken
		{
			// No DefaultValue is declared for the bool properties, so an omitted attribute reads
			// as false.
			get	{ return (bool) this["ignoreEnigmaToken"]; }
			set { this["ignoreEnigmaToken"] = value; }
		}

		/// <summary>
		/// Возвращает или задаёт признак, что устройства типа "Avest 3410" являются 
		/// незарегистрированными и признаются средствами КриптоПро CSP таковыми,
		/// затем обрабатываются как считыватели смарт-карт без ключей и их использование невозможно.
		/// </summary>
		/// <value>
		/// Значение true, если устройства типа "Avest 3410" являются
		/// незарегистрированными, в противном случае - false.
		/// </value>
		[ConfigurationProperty("ignoreAvestToken")]
		public bool IgnoreAvestToken
		{
			get { return (bool) this["ignoreAvestToken"]; }
			set { this["ignoreAvestToken"] = value; }
		}

		/// <summary>
		/// Возвращает или задаёт признак, что при проверке подписи обязательно
		/// необходимо проверять статус сертификата пользователя.
		/// </summary>
		/// <value>
		/// Значение true, если обязательно необходимо проверять сертификат
		/// пользователя, в противном случае - false.
		/// </value>
		[ConfigurationProperty("ignoreRevocationCheck")]
		public bool IgnoreRevocationCheck
		{
			// As the attribute name says, true turns off revocation checking, even though the
			// summary above describes the opposite sense.
			get { return (bool) this["ignoreRevocationCheck"]; }
			set { this["ignoreRevocationCheck"] = value; }
		}

		/// <summary>
		/// Возвращает или задаёт уровень протоколирования BravaRia.
		/// </summary>
		[ConfigurationProperty("traceLevel", DefaultValue="3")]
		public string TraceLevel
		{
			get { return (string) this["traceLevel"]; }
			set { this["traceLevel"] = value; }
		}

		/// <summary>
		/// Возвращает коллекцию точек распространения CRL.
		/// </summary>
		[ConfigurationProperty("crlDistributionPoints")]
		[ConfigurationCollection(typeof(CrlDistributionPointConfiguationElementCollection), AddItemName = "crlDistributionPoint")]
		public CrlDistributionPointConfiguationElementCollection CrlDistributionPoints
		{
			// Entries are written as crlDistributionPoint elements inside crlDistributionPoints,
			// as declared by AddItemName.
			get { return (CrlDistributionPointConfiguationElementCollection)this["crlDistributionPoints"]; }
		}
	}
}
