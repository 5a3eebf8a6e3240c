/*
 * Wraps one signature loaded from a document and exposes its Id, references, X509 key data,
 * signing time and value. Status verifies on each read: it checks the signature with the public
 * key of the embedded certificate and then, if CheckCertificate is set, checks the certificate at
 * the signing time.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace Customs.BravaRia.Xml
{
	public class RALNEVANXmlSignature
	{
		private SignedXmlWithId _signed;
		private VerifyOptions _options;

		internal RALNEVANXmlSignature(SignedXmlWithId signed, VerifyOptions options)
		{
			_signed = signed;
			_options = options;
		}

		public string Id
		{
			get
			{
				if (_signed != null)
					return _signed.Signature.Id;

				return null;
			}
		}

		public RALNEVANXmlReferenceCollection References
		{
			get
			{
				if (_signed != null)
					return new RALNEVANXmlReferenceCollection(_signed.Signature.SignedInfo);

				return new RALNEVANXmlReferenceCollection();
			}
		}

		public RALNEVANKeyInfo KeyInfo
		{
			get
			{
				// Only the first clause whose type is exactly KeyInfoX509Data is used; without one
				// an empty RALNEVANKeyInfo is returned.
				if (_signed != null && _signed.Signature.KeyInfo.Count > 0)
				{
					foreach (KeyInfoClause c in _signed.Signature.KeyInfo)
					{
						if (c.GetType() == typeof(KeyInfoX509Data))
							return new RALNEVANKeyInfo((KeyInfoX509Data) c, _options);
					}
				}

				return new RALNEVANKeyInfo();
			}
		}

		public DateTime SigningTime
		{
			get
			{
				if (_signed != null)
				{
					// Only the first Object is searched, because the loop breaks after it; if it
					// has no SigningTime element, or there is no object, DateTime.MinValue is
					// returned. The text is parsed with invariant culture and given in local time.
					foreach (DataObject d in _signed.Signature.ObjectList)
					{
						XmlElement o = d.GetXml();

						XmlNodeList l = o.GetElementsByTagName("SigningTime");

						if (l.Count > 0)
							return DateTime.Parse(l[0].InnerText, System.Globalization.DateTimeFormatInfo.InvariantInfo).ToLocalTime();

						break;
					}
				}

				return DateTime.MinValue;
			}
		}

		public string SignatureValue
		{
			get
			{
				if (_signed != null)
					return CryptoAPI.Hex.EncodeHexString(_signed.Signature.SignatureValue);

				return null;
			}
		}

		public string SignatureAlgorithm
		{
			get
			{
				if (_signed != null)
					return _signed.Signature.SignedInfo.SignatureMethod;

				return null;
			}
		}

		public int Status
		{
			get
			{
				return VerifySignature();
			}
		}

		public string GetXml()
		{
			return _signed.GetXml().OuterXml;
		}

		private int VerifySignature()
		{
			try
			{
				if (KeyInfo.Certificate == null)
					return (int) ResultCode.E_NOTFOUND_USERCERT;

				try
				{
					using (AsymmetricAlgorithm key = X509Utils.GetPublicKey(KeyInfo.Certificate))
					{
						if (key == null)
							return (int) ResultCode.E_UNSUPPORTED_SIGN_ALG;

						if (!_signed.CheckSignature(key))
							return (int) ResultCode.E_BAD_SIGN_VALUE;
					}
				}
				catch (Exception ex)
				{
					Logger.Error("Необработанное исключение: {0}", ex);
					// Any exception while getting the key or checking the value is reported as an
					// unsupported algorithm, not as ERROR.
					return (int) ResultCode.E_UNSUPPORTED_SIGN_ALG;
				}

				// The certificate is judged at SigningTime, which is DateTime.MinValue for
				// signatures without a time object.
				if ((_options & VerifyOptions.CheckCertificate) != 0)
					return X509Utils.VerifyCertificate(KeyInfo.Certificate, SigningTime, _options);

				return (int) ResultCode.S_OK;
			}
			catch (Exception ex)
			{
				Logger.Error("Необработанное исключение: {0}", ex);
				return (int) ResultCode.ERROR;
			}
		}
	}
}
