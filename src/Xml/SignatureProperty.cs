/*
 * Describes one XML Signature SignatureProperty: an optional Id, a Target and arbitrary child
 * content. XmlSerializer uses the properties, while GetNodes builds the element directly in a
 * fresh document that SignatureProperties then imports.
 */
using System.Xml;
using System.Xml.Serialization;

namespace Customs.BravaRia.Xml
{
    public class SignatureProperty
    {
        private string _id;
        private string _target;
        private XmlNodeList _data;

        public SignatureProperty()
        {
        }

        public SignatureProperty(string id, string target, XmlNodeList data)
        {
            _id = id;
            _target = target;
            _data = data;
        }

        [XmlAttribute]
        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }

        [XmlAttribute]
        public string Target
        {
            get { return _target; }
            set { _target = value; }
        }

        [XmlAnyElement]
        public XmlNodeList Data
        {
            get { return _data; }
            set { _data = value; }
        }

        public XmlNodeList GetNodes()
        {
            var doc = new XmlDocument();
            var node = doc.AppendChild(doc.CreateElement("SignatureProperty", "http://www.w3.org/2000/09/xmldsig#"));
            // Id is written only when it is non-empty, whereas Target is always written.
            if (!string.IsNullOrEmpty(_id))
            {
                var xmlId = doc.CreateAttribute("Id");
                xmlId.Value = _id;
                node.Attributes.Append(xmlId);
            }
            var xmlTarget = doc.CreateAttribute("Target");
            xmlTarget.Value = _target;
            node.Attributes.Append(xmlTarget);

            // Data must be set before GetNodes is called. Each node is imported deep because a
            // node from another document cannot be appended directly.
            foreach (XmlNode data in _data)
            {
                node.AppendChild(doc.ImportNode(data, true));
            }
            
            return doc.ChildNodes;
        }
    }
}
