/*
 * Read-only view of a SignedInfo's references that builds a RALNEVANXmlReference on each access.
 * The parameterless constructor gives an empty view whose Count is 0.
 */
using System.Collections;
using System.Security.Cryptography.Xml;

namespace Customs.BravaRia.Xml
{
    /// <summary>
    /// Ссылки (Reference) элемента SignedInfo.
    /// </summary>
    public class RALNEVANXmlReferenceCollection : IEnumerable
    {
        SignedInfo _signedInfo;

        internal RALNEVANXmlReferenceCollection() { }

        internal RALNEVANXmlReferenceCollection(SignedInfo signedInfo) { _signedInfo = signedInfo; }

        public int Count
        {
            get { return _signedInfo != null ? _signedInfo.References.Count : 0; }
        }

        public RALNEVANXmlReference this[int index]
        {
            // Each access wraps the Reference in a new object, so two reads of the same index give
            // different instances.
            get { return new RALNEVANXmlReference((Reference)_signedInfo.References[index]); }
        }

        /// <summary>
        /// Typed enumerator, so foreach yields RALNEVANXmlReference without a cast; the IEnumerable
        /// form below hands back the same enumerator.
        /// </summary>
        public RALNEVANXmlReferenceEnumerator GetEnumerator()
        {
            return new RALNEVANXmlReferenceEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
