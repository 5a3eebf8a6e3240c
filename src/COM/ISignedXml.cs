using System;
using System.Runtime.InteropServices;

namespace Customs.BravaRia.COM
{
    /// <summary>
    /// Класс для работы с электронной подписью XML
    /// </summary>
    [ComVisible(true)]
    [Guid("88955CE5-981B-4F74-91E2-993D343DB89F")]
    public interface ISignedXml
    {
        /// <summary>
        /// Подписание XML с указанными параметрами
        /// </summary>
        /// <param name="xml">Подписываемый XML</param>
        /// <param name="keyId">
        /// Идентификатор сертификата имя CN, CN=*, subjectKeyId=* или serialNumber=*.
        /// (* - может содержать пробелы и другие служебные символы, например: “CN='Владелец'”,
        /// “subjectKeyId=18EF4B67348D7024FB9EFA1CDDF6F380983B837D” и т.д.)
        /// </param>
        /// <param name="references">
        /// Элементы, для которых генерируются подписи (id вложенных тегов).
        /// Если в массиве будет указано значение null, то будет сгенерирована одна подпись для всего видимого документа.
        /// </param>
        /// <param name="flags">Различные флаги (см. SignatureOptions)</param>
        /// <param name="signedXml">Подписанный XML</param>
        /// <returns>Код ошибки (0 - нет ошибок)</returns>
        [DispId(1)]
        int SignXml(string xml, string keyId, string[] references, UInt32 flags, out string signedXml);
        
        /// <summary>
        /// Проверка подлинности электронной подписи XML
        /// </summary>
        /// <param name="xml">Проверяемый XML</param>
        /// <param name="signatureId">
        /// Идентификатор подписи. Если указано null, то будет проверена первая подпись в документе
        /// </param>
        /// <param name="flags">Различные флаги (см. VerifyOptions)</param>
        /// <returns>Код ошибки (0 - нет ошибок)</returns>
        [DispId(2)]
        int VerifyXml(string xml, string signatureId, UInt32 flags);
        
        /// <summary>
        /// Отображение исходного документа и параметров подписи
        /// </summary>
        /// <param name="xml">Проверяемый XML</param>
        /// <param name="signatureId">
        /// Идентификатор подписи. Если указано null, то будет проверена первая подпись в документе
        /// </param>
        /// <param name="handle">Указатель на окно, в котором будет вызван диалог</param>
        [DispId(3)]
        void DisplayXml(string xml, string signatureId, IntPtr handle);
        
        /// <summary>
        /// Получение расширенной информации об ошибках библиотеки
        /// </summary>
        /// <param name="errno">Код ошибки</param>
        /// <returns>Текст ошибки</returns>
        [DispId(4)]
        string GetErrorInfo(int errno);
    }
}
