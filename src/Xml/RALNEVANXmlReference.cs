/*
 * Wraps an XML signature Reference and exposes its URI, digest method and digest value, the last
 * as a hex string. Each property returns null when no reference was given.
 */
using System;
using System.Security.Cryptography.Xml;
using Customs.BravaRia.CryptoAPI;

namespace Customs.BravaRia.Xml
{
    public class RALNEVANXmlReference
    {
        Reference _reference;

        internal RALNEVANXmlReference() { }

        internal RALNEVANXmlReference(Reference reference) { _reference = reference; }

        public string Uri 
        { 
            get 
            {
                return _reference != null ? _reference.Uri : null;
            }
        }

        public string DigestAlgorithm 
        { 
            get 
            {
                return _reference != null ? _reference.DigestMethod : null;
            }
        }

        public string DigestValue
        {
            get
            {
                // The hex string is built on every read from the Reference's raw digest bytes.
                return _reference != null ? Hex.EncodeHexString(_reference.DigestValue) : null;
            }
        }
    }
}
