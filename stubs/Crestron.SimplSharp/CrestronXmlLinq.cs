// Stands in for the control-processor SDK's Crestron.SimplSharp.CrestronXmlLinq: an XML tree,
// handed on to System.Xml.Linq. Names are "{namespace}local" strings; a missing element or
// attribute gives null.

using System.Collections.Generic;
using System.Linq;

namespace Crestron.SimplSharp.CrestronXmlLinq
{
    public class XDocument
    {
        private readonly System.Xml.Linq.XDocument iDocument;

        private XDocument(System.Xml.Linq.XDocument aDocument)
        {
            iDocument = aDocument;
        }

        public static XDocument Parse(string aText)
        {
            return new XDocument(System.Xml.Linq.XDocument.Parse(aText));
        }

        public IEnumerable<XElement> Descendants(string aName)
        {
            return iDocument.Descendants(aName).Select(e => new XElement(e));
        }
    }

    public class XElement
    {
        private readonly System.Xml.Linq.XElement iElement;

        internal XElement(System.Xml.Linq.XElement aElement)
        {
            iElement = aElement;
        }

        public string Value
        {
            get { return iElement.Value; }
        }

        public XNode FirstNode
        {
            get { return iElement.FirstNode == null ? null : new XNode(iElement.FirstNode); }
        }

        public XElement Element(string aName)
        {
            System.Xml.Linq.XElement element = iElement.Element(aName);
            return element == null ? null : new XElement(element);
        }

        public IEnumerable<XElement> Descendants(string aName)
        {
            return iElement.Descendants(aName).Select(e => new XElement(e));
        }

        public XAttribute Attribute(string aName)
        {
            System.Xml.Linq.XAttribute attribute = iElement.Attribute(aName);
            return attribute == null ? null : new XAttribute(attribute.Value);
        }
    }

    /// <summary>
    /// Holds only the value text, with no name or owning element, unlike the SDK's XAttribute,
    /// which also gives its Name.
    /// </summary>
    public class XAttribute
    {
        internal XAttribute(string aValue)
        {
            Value = aValue;
        }

        public string Value { get; private set; }
    }

    public class XNode
    {
        private readonly System.Xml.Linq.XNode iNode;

        internal XNode(System.Xml.Linq.XNode aNode)
        {
            iNode = aNode;
        }

        /// <summary>
        /// The node's XML text, with its escaping kept.
        /// </summary>
        public override string ToString()
        {
            return iNode.ToString();
        }
    }
}
