/*
 * Builds the WU_ROOT reply documents the till expects: a HEAD declaring the xsi and xsd
 * namespaces, followed by a BODY. Faild adds type, code, title and message to HEAD and leaves BODY
 * empty. Success leaves HEAD bare and copies each top-level JSON field into BODY/RETURN_DATA. Both
 * build with LINQ to XML and reparse the text into an XmlDocument.
 */
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace PayBLL._Base
{
    /// <summary>收银机约定的 WU_ROOT 返回报文</summary>
    public class XMLResult
    {
        public static XmlDocument Faild(string message, string title)
        {
            XElement head = NewHead();
            head.Add(new XElement("TYPE", "REMOTEACCESS"), new XElement("CODE", "200"),
                new XElement("TITLE", title), new XElement("MESSAGE", message));
            return ToXmlDocument(new XElement("WU_ROOT", head, new XElement("BODY")));
        }

        /// <summary>成功报文:JObject 的每个字段为 BODY/RETURN_DATA 下的一个节点</summary>
        public static XmlDocument Success(JObject data)
        {
            XElement returnData = new XElement("RETURN_DATA");
            foreach (JProperty property in data.Properties())
            {
                // Scalars become their plain text and nested objects or arrays their compact JSON;
                // for example, {"a":1,"b":{"c":2}} gives <a>1</a><b>{"c":2}</b>. A field name that
                // is not a valid XML name makes XElement throw.
                returnData.Add(new XElement(property.Name, property.Value is JValue value
                    ? value.ToString()
                    : property.Value.ToString(Newtonsoft.Json.Formatting.None)));
            }

            return ToXmlDocument(new XElement("WU_ROOT", NewHead(), new XElement("BODY", returnData)));
        }

        public static string ToResultString(XmlDocument doc)
        {
            return doc.InnerXml;
        }

        private static XElement NewHead()
        {
            return new XElement("HEAD",
                new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"));
        }

        private static XmlDocument ToXmlDocument(XElement root)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(root.ToString(SaveOptions.DisableFormatting));
            return doc;
        }
    }
}
