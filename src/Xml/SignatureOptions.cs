using System;

namespace Customs.BravaRia.Xml
{
    /// <summary>
    /// Доступные флаги электронной подписи
    /// </summary>
    [Flags]
    public enum SignatureOptions : uint
    {
        /// <summary>простая подпись</summary>
        SimpleSignature = 0x00,

        /// <summary>вложить сертификат подписи</summary>
        IncludeCertificate = 0x01,

        /// <summary>вложить список отзыва (для формирования подписи должно быть доступно https соединение)</summary>
        IncludeCrl = 0x02,

        /// <summary>вложить штамп даты (для формирования подписи должно быть доступно https и tcp соединения, настроенные в 
        /// КриптоПро TSP Client)</summary>
        IncludeTimeStamp = 0x04,

        /// <summary>полная подпись (сертификат + список отзыва + штамп даты)</summary>
        FullSignature = 0x07,

        /// <summary>отключить проверки, требующие доступности внешних ресурсов, список отзыва</summary>
        OfflineSignature = 0x08,

        /// <summary>отдельный флаг подавления отображения окна пользовательского интерфейса, может быть указан 
        /// дополнительно к другим флагам подписи</summary>
        SilentSignature = 0x10,
    }

    /// <summary>
    /// Доступные флаги проверки электронной подписи
    /// </summary>
    [Flags]
    public enum VerifyOptions : uint
    {
        /// <summary>проверка только подписи</summary>
        SignatureOnly = 0x00,

        /// <summary>проверка действительности сертификата</summary>
        CheckCertificate = 0x01,

        /// <summary>проверка отзыва сертификата (должно быть доступно https соединение)</summary>
        CheckRevocation = 0x02,

        /// <summary>полная проверка</summary>
        FullVerify = 0x07,

        /// <summary>отключить проверки, требующие доступности внешних ресурсов, список отзыва</summary>
        OfflineVerify = 0x08,

        /// <summary>отдельный флаг подавления отображения окна пользовательского интерфейса, может быть указан 
        /// дополнительно к другим флагам проверки</summary>
        SilentVerify = 0x10,
    }
}
