using System.Runtime.InteropServices;

namespace Customs.BravaRia.COM
{
    /// <summary>
    /// Класс для работы с электронной подписью XML для Java Script
    /// </summary>
    [ComVisible(true)]
    [Guid("EAE8AF73-8BFB-46D6-AC73-7519585C33EB")]
    public interface ISignedXmlJS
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
        /// <param name="reference">
        /// Элемент для которых генерируется подпись (id вложенных тегов).
        /// </param>
        /// <param name="flags">Различные флаги (см. SignatureOptions)</param>
        /// <returns>Подписанный XML</returns>
        [DispId(1)]
        string SignXml(string xml, string keyId, string reference, uint flags);

        /// <summary>
        /// Получение информации об ошибках библиотеки
        /// </summary>
        /// <returns>Текст ошибки</returns>
        [DispId(4)]
        string GetLastErrorInfo();
    }
}
