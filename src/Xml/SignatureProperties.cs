/*
 * Holds a list of SignatureProperty objects for XML serialization and can render them as a
 * SignatureProperties element in the XML Signature namespace. GetNodes asks each property for its
 * own nodes and imports them deep into one new document, so the result shares no nodes with the
 * properties' documents.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Customs.BravaRia.Xml
{
    public class SignatureProperties
    {
        private List<SignatureProperty> _properties;

        public SignatureProperties()
        {
            _properties = new List<SignatureProperty>();
        }

        public void AddProperty(SignatureProperty property)
        {
            _properties.Add(property);
        }

        [XmlArrayItem(Namespace = "http://www.w3.org/2000/09/xmldsig#", Type = typeof(SignatureProperty))]
        [XmlArray(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public IList Properties
        {
            get { return _properties; }
            // The setter copies the value into a new list. The value must be an
            // IEnumerable<SignatureProperty>, such as a List or an array of that type, or the cast
            // throws InvalidCastException.
            set { _properties = new List<SignatureProperty>((IEnumerable<SignatureProperty>)value); }
        }

        public XmlNodeList GetNodes()
        {
            var doc = new XmlDocument();
            var node = doc.AppendChild(doc.CreateElement("SignatureProperties", "http://www.w3.org/2000/09/xmldsig#"));

            foreach (var signatureProperty in _properties)
            {
                foreach (XmlNode item in signatureProperty.GetNodes())
                {
                    node.AppendChild(doc.ImportNode(item, true));
                }
            }

            // ChildNodes of the new document holds just the one root element, with the properties
            // beneath it.
            return doc.ChildNodes;
        }
    }
}
