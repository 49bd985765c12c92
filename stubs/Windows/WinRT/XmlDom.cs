// Stand-in for the WinRT XML DOM (Windows.Data.Xml.Dom) over System.Xml: the members the agent's
// toast code calls.
using global::System.Collections;
using global::System.Collections.Generic;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        string InnerText { get; set; }
        XmlNamedNodeMap Attributes { get; }
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public class XmlNode : IXmlNode
    {
        internal readonly global::System.Xml.XmlNode Node;

        internal XmlNode(global::System.Xml.XmlNode node)
        {
            Node = node;
        }

        /// <summary>
        /// Only elements and attributes get their own wrapper types. Text, comment and other nodes
        /// come back as plain XmlNode, where WinRT gives XmlText and its kin.
        /// </summary>
        internal static IXmlNode Wrap(global::System.Xml.XmlNode node) => node switch
        {
            null => null,
            global::System.Xml.XmlElement element => new XmlElement(element),
            global::System.Xml.XmlAttribute attribute => new XmlAttribute(attribute),
            _ => new XmlNode(node)
        };

        public string InnerText
        {
            get => Node.InnerText;
            set => Node.InnerText = value;
        }

        public XmlNamedNodeMap Attributes => Node.Attributes == null ? null : new XmlNamedNodeMap(Node.Attributes);

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            return Wrap(Node.AppendChild(((XmlNode)newChild).Node));
        }

        public string GetXml() => Node.OuterXml;
    }

    public sealed class XmlElement : XmlNode
    {
        internal XmlElement(global::System.Xml.XmlElement element) : base(element) { }

        private global::System.Xml.XmlElement Element => (global::System.Xml.XmlElement)Node;

        public void SetAttribute(string attributeName, string attributeValue) => Element.SetAttribute(attributeName, attributeValue);

        public XmlAttribute SetAttributeNode(XmlAttribute newAttr)
        {
            return (XmlAttribute)Wrap(Element.SetAttributeNode((global::System.Xml.XmlAttribute)newAttr.Node));
        }
    }

    public sealed class XmlAttribute : XmlNode
    {
        internal XmlAttribute(global::System.Xml.XmlAttribute attribute) : base(attribute) { }

        public string Value
        {
            get => Node.Value;
            set => Node.Value = value;
        }
    }

    public sealed class XmlNamedNodeMap
    {
        private readonly global::System.Xml.XmlAttributeCollection attributes;

        internal XmlNamedNodeMap(global::System.Xml.XmlAttributeCollection attributes)
        {
            this.attributes = attributes;
        }

        public IXmlNode GetNamedItem(string name) => XmlNode.Wrap(attributes.GetNamedItem(name));
    }

    public sealed class XmlNodeList : IEnumerable<IXmlNode>
    {
        private readonly global::System.Xml.XmlNodeList nodes;

        internal XmlNodeList(global::System.Xml.XmlNodeList nodes)
        {
            this.nodes = nodes;
        }

        public int Count => nodes.Count;

        public IXmlNode Item(uint index) => XmlNode.Wrap(nodes.Item((int)index));

        public IEnumerator<IXmlNode> GetEnumerator()
        {
            foreach (global::System.Xml.XmlNode node in nodes)
            {
                yield return XmlNode.Wrap(node);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class XmlDocument : XmlNode
    {
        public XmlDocument() : base(new global::System.Xml.XmlDocument()) { }

        private global::System.Xml.XmlDocument Document => (global::System.Xml.XmlDocument)Node;

        public void LoadXml(string xml) => Document.LoadXml(xml);

        public XmlElement DocumentElement => (XmlElement)Wrap(Document.DocumentElement);

        public XmlAttribute CreateAttribute(string name) => new XmlAttribute(Document.CreateAttribute(name));

        public XmlElement CreateElement(string tagName) => new XmlElement(Document.CreateElement(tagName));

        public XmlNodeList GetElementsByTagName(string tagName) => new XmlNodeList(Document.GetElementsByTagName(tagName));
    }
}
