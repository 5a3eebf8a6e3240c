namespace Customs.BravaRia
{
    /// <summary>
    /// Коды результата, возвращаемые COM-классами (см. SignedXml.GetErrorInfo).
    /// </summary>
    public enum ResultCode
    {
        /// <summary>Операция завершена успешно</summary>
        S_OK = 0,
        /// <summary>Внутренняя ошибка</summary>
        ERROR = 1,
        /// <summary>Операция отменена пользователем</summary>
        USER_CANCEL = 2,
        /// <summary>Не найден действительный сертификат пользователя</summary>
        E_NOTFOUND_USERCERT = 3,
        /// <summary>Неверные параметры вызова функции</summary>
        E_INVALIDARG = 4,
        /// <summary>Подпись не соответствует данным</summary>
        E_BAD_SIGN = 5,
        /// <summary>Неверная подпись</summary>
        E_BAD_SIGN_VALUE = 6,
        /// <summary>Криптоалгоритм подписи не поддерживается</summary>
        E_UNSUPPORTED_SIGN_ALG = 7,
        /// <summary>Срок действия сертификата истек</summary>
        E_CERT_EXPIRED = 8,
        /// <summary>Неверная подпись сертификата</summary>
        E_BAD_CERT_SIGNATURE = 9,
        /// <summary>Отсутствует сертификат ЦС</summary>
        E_NOT_FOUND_CACERT = 10,
        /// <summary>Недействительный сертификат ЦС</summary>
        E_BAD_CA_CERT = 11,
        /// <summary>Невозможно определить статус отзыва сертификата</summary>
        E_REVOCATON_CHECK_FAILED = 12,
        /// <summary>Сертификат отозван</summary>
        E_CERT_REVOKED = 13,
    }
}
