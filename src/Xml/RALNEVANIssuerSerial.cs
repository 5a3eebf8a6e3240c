using System;

namespace Customs.BravaRia.Xml
{
	/// <summary>
	/// Класс содержит уникальные реквизиты ЦС,
	/// который выдал данный сертификат.
	/// </summary>
	public struct RALNEVANIssuerSerial
	{
		private string issuerName;
		private string serialNumber;

		/// <summary>
		/// Both parts are required, because the issuer and the serial number together identify a
		/// certificate; null or empty input throws ArgumentException.
		/// </summary>
		internal RALNEVANIssuerSerial(string issuerName, string serialNumber)
		{
			if (String.IsNullOrEmpty(issuerName))
				throw new ArgumentException("Arg_EmptyOrNullString", "issuerName");
			if (String.IsNullOrEmpty(serialNumber))
				throw new ArgumentException("Arg_EmptyOrNullString", "serialNumber");

			this.issuerName = issuerName;
			this.serialNumber = serialNumber;
		}

		/// <summary>
		/// Возвращает имя ЦС.
		/// </summary>
		public string IssuerName
		{
			get { return this.issuerName; }
		}

		/// <summary>
		/// Возвращает серийный номер сертификата.
		/// </summary>
		public string SerialNumber
		{
			get { return this.serialNumber; }
		}
	}
}
