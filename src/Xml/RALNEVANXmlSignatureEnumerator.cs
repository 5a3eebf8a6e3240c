/*
 * Steps through a RALNEVANXmlSignatureCollection by index so that foreach can use it. m_current
 * starts at -1, MoveNext advances it up to Count - 1, and Reset returns it to -1. With an empty
 * collection, -1 equals Count - 1, so the first MoveNext returns false.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Customs.BravaRia.Xml
{
    public class RALNEVANXmlSignatureEnumerator : IEnumerator
    {
        RALNEVANXmlSignatureCollection m_signatures;
        int m_current;

        private RALNEVANXmlSignatureEnumerator() { }
        internal RALNEVANXmlSignatureEnumerator(RALNEVANXmlSignatureCollection signatures)
        {
            m_signatures = signatures;
            m_current = -1;
        }

        public RALNEVANXmlSignature Current
        {
            // Count is read on every MoveNext, so the enumerator follows the collection as it is
            // at that moment.
            get { return m_signatures[m_current]; }
        }
        object IEnumerator.Current
        {
            get { return m_signatures[m_current]; }
        }

        public bool MoveNext()
        {
            if (m_current == m_signatures.Count - 1)
                return false;

            m_current++;
            return true;
        }

        public void Reset()
        {
            m_current = -1;
        }
    }
}
