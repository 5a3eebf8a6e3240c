using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Customs.BravaRia.Xml
{
    /// <summary>
    /// Все элементы Signature (XMLDSig) документа; доступ по индексу и по Id.
    /// </summary>
    public class RALNEVANXmlSignatureCollection : IEnumerable
    {
        List<RALNEVANXmlSignature> m_signatures = new List<RALNEVANXmlSignature>();

        internal RALNEVANXmlSignatureCollection() { }

        internal RALNEVANXmlSignatureCollection(XmlDocument document, VerifyOptions options)
        {
            foreach (XmlElement element in document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXmlWithId signed = new SignedXmlWithId(document);
                signed.LoadXml(element);
                m_signatures.Add(new RALNEVANXmlSignature(signed, options));
            }
        }

        public int Count
        {
            get { return m_signatures.Count; }
        }

        public RALNEVANXmlSignature this[int index]
        {
            get { return m_signatures[index]; }
        }

        /// <summary>
        /// Подпись с указанным Id (при id, равном null, первая подпись документа) или null, если
        /// такой подписи нет.
        /// </summary>
        public RALNEVANXmlSignature this[string id]
        {
            get { return m_signatures.Find(s => id == null || s.Id == id); }
        }

        public RALNEVANXmlSignatureEnumerator GetEnumerator()
        {
            return new RALNEVANXmlSignatureEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
