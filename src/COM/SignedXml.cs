/*
 * Exposes XML signing, verification and display to COM clients through two classes that both
 * delegate to RALNEVANSignedXml and X509Utils. SignedXmlJS signs one reference and returns the
 * signed XML or null. It keeps the last result code in a field that GetLastErrorInfo turns into
 * text, so a caller reads the error right after the SignXml call it concerns. SignedXml returns
 * result codes directly, passes the signed document through an out parameter, verifies a signature
 * by Id and shows one in a modal form. Exceptions raised while signing, verifying or displaying
 * are caught and logged rather than passed to the COM caller.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace Customs.BravaRia.COM
{
	// --- SignedXmlJS COM class ---
	[Guid("0FD1195C-B19C-4B83-B207-537DAEB97E12")]
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	public class SignedXmlJS : ISignedXmlJS
	{
		/// <summary>
		/// Shared by SignXml and GetLastErrorInfo; every return path of SignXml assigns it, and
		/// before the first call it holds the int default of zero.
		/// </summary>
		int result;

		public string SignXml(string xml, string keyId, string reference, uint flags)
		{
			Logger.Info("Вызов ISignedXmlJS.SignXml. Идентификатор ключа: {0}, Ссылка: {1}, Флаги: {2}",
				keyId, reference, flags);

			// Null or empty input stops here, with E_INVALIDARG recorded for GetLastErrorInfo.
			if (string.IsNullOrEmpty(xml))
			{
				Logger.Warning("Отсутствуют данные для подписи");
				result = (int) ResultCode.E_INVALIDARG;
				return null;
			}

			Logger.Info("Размер подписываемых данных: {0} байт", Encoding.UTF8.GetByteCount(xml));

			try
			{
				Xml.RALNEVANSignedXml signedXml = null;

				// A parse failure is recorded as ERROR here, whereas SignedXml.SignXml reports the
				// same case as E_INVALIDARG.
				try
				{
					signedXml = new Xml.RALNEVANSignedXml(xml);
				}
				catch (Exception ex)
				{
					Logger.Error("Ошибка при создании RALNEVANSignedXml: {0}", ex);
					result = (int) ResultCode.ERROR;
					return null;
				}

				// Получаем сертификат из хранилища, используя идентификатор ключа
				X509Certificate2 certificate = X509Utils.GetCertificate(keyId);

				// The single reference becomes a one-element array and the uint flags are cast bit
				// for bit to SignatureOptions; a null certificate from the lookup comes back from
				// ComputeSignature as E_NOTFOUND_USERCERT.
				result = signedXml.ComputeSignature(certificate, new string[] { reference }, (Xml.SignatureOptions)flags);

				Logger.Info("Результат выработки подписи: {0}", result);

				// The document is returned only when ComputeSignature returned S_OK; any other
				// code yields null.
				return result == (int) ResultCode.S_OK ? signedXml.GetXml() : null;
			}
			catch (Exception ex)
			{
				Logger.Error("Необработанное исключение: {0}", ex);
				result = (int) ResultCode.ERROR;
				return null;
			}
		}

		public string GetLastErrorInfo()
		{
			// Translates the code stored by the latest SignXml call, and any unlisted value gives
			// the unknown-error text; the table matches GetErrorInfo in SignedXml, so a new code
			// has to be added to both.
			switch (result)
			{
				case (int) ResultCode.S_OK:
					return "Операция завершена успешно";
				case (int) ResultCode.ERROR:
					return "Внутренняя ошибка";
				case (int) ResultCode.USER_CANCEL:
					return "Операция отменена пользователем";
				case (int) ResultCode.E_NOTFOUND_USERCERT:
					return "Не найден действительный сертификат пользователя";
				case (int) ResultCode.E_INVALIDARG:
					return "Неверные параметры вызова функции";
				case (int) ResultCode.E_BAD_SIGN:
					return "Подпись не соответствует данным";
				case (int) ResultCode.E_BAD_SIGN_VALUE:
					return "Неверная подпись";
				case (int) ResultCode.E_UNSUPPORTED_SIGN_ALG:
					return "Криптоалгоритм подписи не поддерживается";
				case (int) ResultCode.E_CERT_EXPIRED:
					return "Срок действия сертификата истек";
				case (int) ResultCode.E_BAD_CERT_SIGNATURE:
					return "Неверная подпись сертификата";
				case (int) ResultCode.E_NOT_FOUND_CACERT:
					return "Отсутствует сертификат ЦС";
				case (int) ResultCode.E_BAD_CA_CERT:
					return "Недействительный сертификат ЦС";
				case (int) ResultCode.E_REVOCATON_CHECK_FAILED:
					return "Невозможно определить статус отзыва сертификата";
				case (int) ResultCode.E_CERT_REVOKED:
					return "Сертификат отозван";
				default:
					return "Неизвестная ошибка";
			}
		}
	}

	// --- SignedXml COM class ---
	[Guid("1795A44B-D556-4F5A-8EB3-232CA7D6ED6B")]
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	public class SignedXml : ISignedXml
	{
		/// <summary>
		/// Unlike SignedXmlJS, returns the result code itself and hands the signed document back
		/// through signedXml, which stays null on every failure.
		/// </summary>
		public int SignXml(string xml, string keyId, string[] references, uint flags, out string signedXml)
		{
			Logger.Info("Вызов SignXml. Идентификатор ключа: {0}, Флаги: {1}",
				keyId, flags);

			signedXml = null;

			// A null or empty reference list is rejected here, because signing uses the first
			// reference to name the signature and to place it in the document.
			if (string.IsNullOrEmpty(xml) || references == null || references.Length == 0)
			{
				Logger.Warning("Отсутствуют данные для подписи");
				return (int) ResultCode.E_INVALIDARG;
			}

			Logger.Info("Размер подписываемых данных: {0} байт", Encoding.UTF8.GetByteCount(xml));
			Logger.Info("Ссылки: {0}", string.Join(", ", references));

			try
			{
				Xml.RALNEVANSignedXml signedXmlObject = null;

				try
				{
					signedXmlObject = new Xml.RALNEVANSignedXml(xml);
				}
				catch (Exception ex)
				{
					Logger.Error("Ошибка при создании RALNEVANSignedXml: {0}", ex);
					return (int) ResultCode.E_INVALIDARG;
				}

				// Получаем сертификат из хранилища, используя идентификатор ключа
				X509Certificate2 certificate = X509Utils.GetCertificate(keyId);

				// All references are signed together into one Signature element; the document is
				// read back only on S_OK.
				int result = signedXmlObject.ComputeSignature(certificate, references, (Xml.SignatureOptions)flags);
				signedXml = (result == (int) ResultCode.S_OK) ? signedXmlObject.GetXml() : null;

				Logger.Info("Результат выработки подписи: {0}", result);

				return result;
			}
			catch (Exception ex)
			{
				Logger.Error("Необработанное исключение: {0}", ex);
				return (int) ResultCode.ERROR;
			}
		}

		public int VerifyXml(string xml, string signatureId, uint flags)
		{
			Logger.Info("Вызов VerifyXml. Идентификатор подписи: {0}, Флаги: {1}",
				signatureId, flags);

			Xml.RALNEVANSignedXml signedXml = null;

			// Only an empty signatureId is rejected here; a null one goes on to the Signatures
			// lookup.
			if (string.IsNullOrEmpty(xml) || signatureId == string.Empty)
			{
				Logger.Warning("Отсутствуют данные подписи");
				return (int) ResultCode.E_INVALIDARG;
			}

			Logger.Info("Размер подписанных данных: {0} байт", Encoding.UTF8.GetByteCount(xml));

			try
			{
				// The caller's flags become the VerifyOptions that Status later uses for the
				// certificate check, while DisplayXml uses the default CheckCertificate and
				// OfflineVerify.
				signedXml = new Xml.RALNEVANSignedXml(xml, (Xml.VerifyOptions)flags);
				Xml.RALNEVANXmlSignature signature = signedXml.Signatures[signatureId];

				// An Id that is not present in the document is reported as E_BAD_SIGN.
				if (signature == null)
				{
					Logger.Warning("Подпись с указанным идентификатором отсутствует в подписанных данных");
					return (int)ResultCode.E_BAD_SIGN;
				}

				// Reading Status runs the whole verification, so it is read once and the same
				// value is both logged and returned.
				var status = signature.Status;

				Logger.Info("Результат проверки подписи: {0}", status);

				return status;
			}
			catch (Exception ex)
			{
				Logger.Error("Необработанное исключение: {0}", ex);
				return (int)ResultCode.ERROR;
			}
		}

		/// <summary>
		/// Shows the signature with the given Id in a modal form owned by the window behind handle;
		/// nothing is returned, so a missing signature or an error is visible only in the log.
		/// </summary>
		public void DisplayXml(string xml, string signatureId, IntPtr handle)
		{
			Xml.RALNEVANSignedXml signedXml = null;

			Logger.Info("Вызов DisplayXml. Идентификатор подписи: {0}, Окно: {1}",
				signatureId, handle);

			if (string.IsNullOrEmpty(xml) || signatureId == string.Empty)
			{
				Logger.Warning("Отсутствуют данные подписи");
				return;
			}

			Logger.Info("Размер подписанных данных: {0} байт", Encoding.UTF8.GetByteCount(xml));

			try
			{
				signedXml = new Xml.RALNEVANSignedXml(xml);

				Xml.RALNEVANXmlSignature signature = signedXml.Signatures[signatureId];

				if (signature != null)
				{
					Xml.SignedXmlUIForm form = new Xml.SignedXmlUIForm(signature);
					// Control.FromHandle finds only windows created by Windows Forms in this
					// process and returns null for any other handle.
					form.ShowDialog(Control.FromHandle(handle));
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Необработанное исключение: {0}", ex);
			}
		}

		/// <summary>
		/// Stateless counterpart of GetLastErrorInfo that maps any code returned by SignXml or
		/// VerifyXml to its message.
		/// </summary>
		public string GetErrorInfo(int errno)
		{
			switch (errno)
			{
				case (int) ResultCode.S_OK:
					return "Операция завершена успешно";
				case (int) ResultCode.ERROR:
					return "Внутренняя ошибка";
				case (int) ResultCode.USER_CANCEL:
					return "Операция отменена пользователем";
				case (int) ResultCode.E_NOTFOUND_USERCERT:
					return "Не найден действительный сертификат пользователя";
				case (int) ResultCode.E_INVALIDARG:
					return "Неверные параметры вызова функции";
				case (int) ResultCode.E_BAD_SIGN:
					return "Подпись не соответствует данным";
				case (int) ResultCode.E_BAD_SIGN_VALUE:
					return "Неверная подпись";
				case (int) ResultCode.E_UNSUPPORTED_SIGN_ALG:
					return "Криптоалгоритм подписи не поддерживается";
				case (int) ResultCode.E_CERT_EXPIRED:
					return "Срок действия сертификата истек";
				case (int) ResultCode.E_BAD_CERT_SIGNATURE:
					return "Неверная подпись сертификата";
				case (int) ResultCode.E_NOT_FOUND_CACERT:
					return "Отсутствует сертификат ЦС";
				case (int) ResultCode.E_BAD_CA_CERT:
					return "Недействительный сертификат ЦС";
				case (int) ResultCode.E_REVOCATON_CHECK_FAILED:
					return "Невозможно определить статус отзыва сертификата";
				case (int) ResultCode.E_CERT_REVOKED:
					return "Сертификат отозван";
				default:
					return "Неизвестная ошибка";
			}
		}
	}
}
