/*
 * Loads an XML string into a document, signs chosen elements in place with a certificate's key,
 * and gives out the signatures found in the document for verification. _ComputeSignature builds
 * one Signature element that covers every referenced Id, plus an optional signing-time object. It
 * adds key identification, signs with the certificate's private key and appends the element to the
 * parent of the first referenced element, so GetXml afterwards returns the signed document.
 * Signing failures come back as ResultCode values rather than exceptions.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace Customs.BravaRia.Xml
{
	public sealed class RALNEVANSignedXml
	{
		/// <summary>
		/// Signing changes this document in place, and Signatures and GetXml read it as it stands
		/// at the time of the call.
		/// </summary>
		private readonly XmlDocument _document;
		private readonly VerifyOptions _options;

		/// <summary>
		/// Default options for callers that only sign or display: certificate check with offline
		/// verification.
		/// </summary>
		public RALNEVANSignedXml(string xml)
			: this(xml, VerifyOptions.CheckCertificate | VerifyOptions.OfflineVerify)
		{
		}

		public RALNEVANSignedXml(string xml, VerifyOptions options)
		{
			_document = new XmlDocument();
			_document.LoadXml(xml);
			_options = options;
		}

		/// <summary>
		/// A new collection is built on each read, so signatures appended by ComputeSignature
		/// appear in later reads.
		/// </summary>
		public RALNEVANXmlSignatureCollection Signatures
		{
			get
			{
				if (_document != null)
					return new RALNEVANXmlSignatureCollection(_document, _options);

				return new RALNEVANXmlSignatureCollection();
			}
		}

		public string GetXml()
		{
			return _document.InnerXml;
		}

		public int ComputeSignature(X509Certificate2 certificate, string[] references)
		{
			return ComputeSignature(certificate, references, SignatureOptions.FullSignature);
		}

		public int ComputeSignature(X509Certificate2 certificate, string[] references, SignatureOptions options)
		{
			return _ComputeSignature(certificate, references, options);
		}

		private int _ComputeSignature(X509Certificate2 certificate, string[] references, SignatureOptions options)
		{
			try
			{
				// Создаём подпись
				if (certificate == null)
					return (int)ResultCode.E_NOTFOUND_USERCERT;

				SignedXmlWithId signed = new SignedXmlWithId(_document);

				// An empty array passes this check; references[0] below then throws, and the outer
				// catch returns ERROR.
				if (references == null)
					return (int)ResultCode.E_INVALIDARG;

				// Проверяем, что криптоалгоритмы данного сертификата поддерживаются
				string signatureMethod = X509Utils.GetSignatureMethod(certificate);
				string digestMethod = X509Utils.GetDigestMethod(certificate);

				// Both methods are derived from the certificate, and if either is unknown, the
				// certificate's algorithm counts as unsupported.
				if (signatureMethod == null || digestMethod == null)
					return (int) ResultCode.E_UNSUPPORTED_SIGN_ALG;

				// Задаём идентификатор подписи
				signed.Signature.Id = "SID-" + references[0];

				// Задаём алгоритм подписи
				signed.Signature.SignedInfo.SignatureMethod = signatureMethod;

				// Цикл по ссылкам
				foreach (string r in references)
				{
					// Преобразования описывающие способ концентрации обрабатываемых данных
					// Только одно преобразование - каноникализация XML
					XmlDsigC14NTransform transform = new XmlDsigC14NTransform(false);

					// Задаём идентификатор элемента подписи, которую будем рассчитывать
					Reference reference = new Reference("#" + r);

					reference.DigestMethod = digestMethod;

					// Canonical XML without comments (false), so comments inside the referenced
					// element do not affect its digest.
					reference.AddTransform(transform);

					// Добавляем ссылку
					signed.AddReference(reference);
				}

				// With IncludeTimeStamp the signing time goes into an Object element that has its
				// own reference, so the time is covered by the signature. For references {"doc1",
				// "doc2"} the signature Id is "SID-doc1", the object Id is "TSID-doc1" and its
				// reference Uri is "#TSID-doc1".
				if ((options & SignatureOptions.IncludeTimeStamp) != 0)
				{
					SignatureProperties properties = new SignatureProperties();
					SignatureProperty property = new SignatureProperty(null, signed.Signature.Id, new RALNEVANXmlSigningTime(DateTime.UtcNow).GetNodes());
					properties.AddProperty(property);

					DataObject timestamp = new DataObject();
					timestamp.Data = properties.GetNodes();
					timestamp.Id = "T" + signed.Signature.Id;

					signed.AddObject(timestamp);

					Reference timestampReference = new Reference();
					timestampReference.Uri = "#T" + signed.Signature.Id;
					timestampReference.DigestMethod = digestMethod;

					XmlDsigC14NTransform timestampTransform = new XmlDsigC14NTransform(false);
					timestampReference.AddTransform(timestampTransform);

					signed.AddReference(timestampReference);
				}

				// Создаём структуру KeyInfo, которая будет включена в элемент подписи Signature
				// Создаём структуру KeyInfo только с элементом X509Data
				KeyInfoX509Data keyInfoX509Data = new KeyInfoX509Data();

				// Включаем в структуру KeyInfo криптографический сертификат пользователя
				if ((options & SignatureOptions.IncludeCertificate) != 0)
				{
					// Only the certificate's raw bytes go into KeyInfo, together with its issuer
					// and serial number.
					keyInfoX509Data.AddCertificate(new X509Certificate(certificate.RawData));

					// Включаем в структуру уникальные реквизиты ЦС, который выдал
					// данный сертификат (кортеж Issuer+SeriaNumber обеспечивает уникальность
					// любого сертификата Х.509)
					keyInfoX509Data.AddIssuerSerial(certificate.Issuer, certificate.SerialNumber);
				}

				// The subject key identifier is added whatever the options are; without one the
				// certificate counts as not found.
				string subjectKeyId = CryptoAPI.Utils.GetPublicKeyId(certificate);

				if (subjectKeyId == null)
					return (int)ResultCode.E_NOTFOUND_USERCERT;

				keyInfoX509Data.AddSubjectKeyId(subjectKeyId);

				KeyInfo keyInfo = new KeyInfo();
				keyInfo.AddClause(keyInfoX509Data);
				signed.KeyInfo = keyInfo;

				Logger.Info("SignedInfo: SignatureMethod = {0}", signed.SignatureMethod);

				// The loops below only log what will be signed and do not change the signature.
				foreach (Reference reference in signed.SignedInfo.References)
				{
					Logger.Info("Reference: Uri = {0}, DigestMethod = {1}",
						reference.Uri, reference.DigestMethod);
				}

				Logger.Info("KeyInfo:");

				foreach (byte[] subjectKeyIdentifier in keyInfoX509Data.SubjectKeyIds)
				{
					Logger.Info("SubjectKeyId = {0}",
						CryptoAPI.Utils.EncodeHexString(subjectKeyIdentifier));
				}

				// Without IncludeCertificate there are no issuer serials and no certificates: both lists are null.
				if (keyInfoX509Data.IssuerSerials != null)
				foreach (X509IssuerSerial issuerSerial in keyInfoX509Data.IssuerSerials)
				{
					Logger.Info("IssuerName = {0}, SerialNumber = {1}",
						issuerSerial.IssuerName, issuerSerial.SerialNumber);
				}

				if (keyInfoX509Data.Certificates != null)
				foreach (object embeddedCertificate in keyInfoX509Data.Certificates)
				{
					Logger.Info("Certificate = \r\n{0}", embeddedCertificate);
				}

				// Получаем закрытый ключ
				AsymmetricAlgorithm privateKey = X509Utils.GetPrivateKey(certificate);

				// The signature value is computed before the Signature element is appended to the
				// parent of the first referenced element. If that element is the document root,
				// its parent is the document itself, which cannot take a second element, and the
				// outer catch returns ERROR. A null key also fails in SignedXml.ComputeSignature
				// and ends in ERROR.
				try
				{
					// Задаём ключ для подписания
					signed.SigningKey = privateKey;

					// Вычисляем подпись
					signed.ComputeSignature();

					// Обвязываем элемент Signature и встраиваем в исходный XML-документ
					signed.GetIdElement(_document, references[0]).ParentNode.AppendChild(signed.GetXml());
				}
				finally
				{
					// The key is released on success and on failure alike.
					if (privateKey != null)
						privateKey.Dispose();
				}

				return (int)ResultCode.S_OK;
			}
			catch (Exception ex)
			{
				Logger.Error("Необработанное исключение: {0}", ex);
				return (int)ResultCode.ERROR;
			}
		}

		/// <summary>
		/// Verifies a signature given as separate XML against this document, so its references
		/// resolve in _document, and Status runs the check; parse errors here are thrown to the
		/// caller.
		/// </summary>
		public int CheckSignature(string signature, VerifyOptions options)
		{
			SignedXmlWithId signed = new SignedXmlWithId(_document);

			XmlDocument document = new XmlDocument();
			document.LoadXml(signature);

			signed.LoadXml(document.DocumentElement);

			RALNEVANXmlSignature ralnevanSignature = new RALNEVANXmlSignature(signed, options);

			return ralnevanSignature.Status;
		}
	}
}
