/*
 * Extends SignedXml so that reference ids resolve against the document while ids matching more
 * than one element are refused. GetIdElement first asks the DOM for DTD-declared ids. It then
 * searches for attributes named Id, id and ID, in that order, and throws CryptographicException
 * whenever the lookup that finds a match finds duplicates.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Customs.BravaRia.Xml
{
    public class SignedXmlWithId : SignedXml
    {
        /// <summary>
        /// Registers the providers' signature methods and digests before SignedXml looks them up.
        /// </summary>
        static SignedXmlWithId()
        {
            // Each URI here matches one returned by X509Utils, so SignedXml can create the
            // description or hash object from a signature or digest method URI.
            CryptoConfig.AddAlgorithm(typeof(Avest.Bign_AvCSP_SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#bign-with-hbelt");
            CryptoConfig.AddAlgorithm(typeof(Enigma.RALNEVAN_1176_2_EnigmaCSP_SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#RALNEVAN1176199-RALNEVAN1176299");
            CryptoConfig.AddAlgorithm(typeof(Avest.HBelt_AvCSP), "http://www.w3.org/2001/04/xmldsig-more#hbelt");
            CryptoConfig.AddAlgorithm(typeof(Enigma.RALNEVAN_1176_1_EnigmaCSP), "http://www.w3.org/2001/04/xmldsig-more#RALNEVAN1176199");
        }

        public SignedXmlWithId(XmlDocument xml)
            : base(xml)
        {
        }

        public SignedXmlWithId(XmlElement elem)
            : base(elem)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            if (document == null) 
                return null;

            var elem = document.GetElementById(idValue);

            if (elem != null)
            {
                // Identifiers declared in the DTD must also be unique
                var docClone = (XmlDocument)document.CloneNode(true);
                var cloneElem = docClone.GetElementById(idValue);
                if (cloneElem != null)
                {
                    // To find a second DTD id match, the clone's first match loses all its
                    // attributes, including the id. If the clone still resolves the value
                    // afterwards, another element carries it.
                    cloneElem.Attributes.RemoveAll();
                    if (docClone.GetElementById(idValue) != null)
                        throw new CryptographicException("Найдено несколько элементов с одинаковым идентификатором.");
                }
                return elem;
            }

            // idValue is placed inside a double-quoted XPath literal below, so a value containing
            // a quote returns null instead of being searched.
            if (idValue != null && idValue.IndexOf('"') >= 0) return null;

            // Look for Id (mixed case; if that didn't work
            elem = GetSingleReferenceTarget(document, "Id", idValue);

            if (elem != null) return elem;

            // Look for id (lower case; if that didn't work
            elem = GetSingleReferenceTarget(document, "id", idValue);

            if (elem != null) return elem;

            // Look for ID (all upper; if that didn't work
            elem = GetSingleReferenceTarget(document, "ID", idValue);

            return elem;
        }

        private static XmlElement GetSingleReferenceTarget(XmlDocument document, string idAttributeName, string idValue)
        {
            var nodeList = document.SelectNodes("//*[@" + idAttributeName + "=\"" + idValue + "\"]");

            if (nodeList == null || nodeList.Count == 0)
                return null;

            if (nodeList.Count > 1)
                throw new CryptographicException("Найдено несколько элементов с одинаковым идентификатором.");

            return nodeList[0] as XmlElement;
        }
    }
}
