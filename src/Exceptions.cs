/*
 * Outcomes of certificate checking whose values are ResultCode members, so casting one to int
 * gives the code returned to COM callers; for example, CertificateInvalid is 9.
 */
namespace Customs.BravaRia
{
    /// <summary>
    /// Результаты проверки сертификата (X509Utils.VerifyCertificate); значения совпадают с ResultCode.
    /// </summary>
    internal enum Exceptions
    {
        /// <summary>
        /// A general failure maps to the generic ERROR code, 1.
        /// </summary>
        InvalidOperation = ResultCode.ERROR,
        CertificateInvalid = ResultCode.E_BAD_CERT_SIGNATURE,
        CertificateExpired = ResultCode.E_CERT_EXPIRED,
        CertificateNotFound = ResultCode.E_NOT_FOUND_CACERT,
        ChainInvalid = ResultCode.E_BAD_CA_CERT,
        CertificateRevocationFailed = ResultCode.E_REVOCATON_CHECK_FAILED,
        CertificateRevoked = ResultCode.E_CERT_REVOKED,
    }
}
