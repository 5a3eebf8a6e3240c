/*
 * Wraps a single time as a SigningTime element in the XMLDSig namespace, to be used as the content
 * of a SignatureProperty.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Customs.BravaRia.Xml
{
    /// <summary>
    /// Время подписания: элемент SigningTime (UTC, xs:dateTime) для SignatureProperty.
    /// </summary>
    public class RALNEVANXmlSigningTime
    {
        private DateTime _signingTime;

        public RALNEVANXmlSigningTime(DateTime signingTime)
        {
            _signingTime = signingTime;
        }

        public XmlNodeList GetNodes()
        {
            var doc = new XmlDocument();
            var node = doc.AppendChild(doc.CreateElement("SigningTime", "http://www.w3.org/2000/09/xmldsig#"));
            // Converted to UTC and formatted with the invariant culture, so a local 10:30 at UTC+3
            // is written as 07:30:00Z; a time with Unspecified kind is treated as local.
            node.InnerText = _signingTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            // The document is built just for this call, so the caller gets a node list holding
            // only the SigningTime element.
            return doc.ChildNodes;
        }
    }
}
