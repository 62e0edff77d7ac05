// Stands in for the control-processor SDK's Crestron.SimplSharp.CrestronXml: a forward-only reader
// over XML text, handed on to System.Xml, whose XmlException is thrown as this namespace's own.

using System;
using System.IO;

namespace Crestron.SimplSharp.CrestronXml
{
    public enum ConformanceLevel
    {
        Auto = System.Xml.ConformanceLevel.Auto
    }

    /// <summary>
    /// Only Element and EndElement are named here, so any other node type comes back from the casts
    /// as an unnamed number, whereas the SDK's XmlNodeType names every node type as System.Xml's
    /// does.
    /// </summary>
    public enum XmlNodeType
    {
        Element = System.Xml.XmlNodeType.Element,
        EndElement = System.Xml.XmlNodeType.EndElement
    }

    public class XmlReaderSettings
    {
        public ConformanceLevel ConformanceLevel { get; set; }
    }

    public class XmlException : Exception
    {
        public XmlException(string aMessage, Exception aInnerException) : base(aMessage, aInnerException)
        {
        }
    }

    public class XmlReader
    {
        private readonly System.Xml.XmlReader iReader;

        public XmlReader(string aXml, XmlReaderSettings aSettings)
        {
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();
            settings.ConformanceLevel = (System.Xml.ConformanceLevel) aSettings.ConformanceLevel;
            iReader = System.Xml.XmlReader.Create(new StringReader(aXml), settings);
        }

        public XmlNodeType NodeType
        {
            get { return (XmlNodeType) iReader.NodeType; }
        }

        public string Name
        {
            get { return iReader.Name; }
        }

        public string Value
        {
            get { return Call(() => iReader.Value); }
        }

        public bool Read()
        {
            return Call(iReader.Read);
        }

        public XmlNodeType MoveToContent()
        {
            return (XmlNodeType) Call(iReader.MoveToContent);
        }

        public string ReadElementContentAsString()
        {
            return Call(iReader.ReadElementContentAsString);
        }

        public bool ReadElementContentAsBoolean()
        {
            return Call(iReader.ReadElementContentAsBoolean);
        }

        public int ReadElementContentAsInt()
        {
            return Call(iReader.ReadElementContentAsInt);
        }

        public void Close()
        {
            iReader.Close();
        }

        private static T Call<T>(Func<T> aRead)
        {
            try
            {
                return aRead();
            }
            catch (System.Xml.XmlException e)
            {
                throw new XmlException(e.Message, e);
            }
        }
    }
}
