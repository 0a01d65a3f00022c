using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace XmlManagedMsg
{
    /// <summary>
    /// Fills a message object from its XML: the root element is the message's class name, each field an element.
    /// </summary>
    public static class XMLDecoder
    {
        public static void ReadXml(string xml, object target)
        {
            XmlSerializer serializer = new XmlSerializer(target.GetType());
            object read;
            using (StringReader reader = new StringReader(xml))
                read = serializer.Deserialize(reader);
            foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                field.SetValue(target, field.GetValue(read));
        }
    }

    /// <summary>
    /// Writes a message object as XML, in the form XMLDecoder reads.
    /// </summary>
    public static class XMLEncoder
    {
        public static string encode(object message)
        {
            XmlSerializer serializer = new XmlSerializer(message.GetType());
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            StringBuilder xml = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
                serializer.Serialize(writer, message, namespaces);
            return xml.ToString();
        }
    }
}
