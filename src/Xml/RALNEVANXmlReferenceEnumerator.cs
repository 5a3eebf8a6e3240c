/*
 * Steps through a RALNEVANXmlReferenceCollection by index so that foreach can use it. m_current
 * starts at -1, MoveNext advances it up to the last index, Count - 1, and Reset returns it to -1.
 * With an empty collection, -1 equals Count - 1, so the first MoveNext returns false.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Customs.BravaRia.Xml
{
    public class RALNEVANXmlReferenceEnumerator : IEnumerator
    {
        private int m_current;
        private RALNEVANXmlReferenceCollection m_references;
        private RALNEVANXmlReferenceEnumerator() { }
        internal RALNEVANXmlReferenceEnumerator(RALNEVANXmlReferenceCollection references)
        {
            m_references = references;
            m_current = -1;
        }

        public RALNEVANXmlReference Current
        {
            // Count is read on every MoveNext, so the enumerator follows the collection as it is
            // at that moment.
            get { return m_references[m_current]; }
        }
        object IEnumerator.Current
        {
            get { return m_references[m_current]; }
        }

        public bool MoveNext()
        {
            if (m_current == m_references.Count - 1)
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
