using System.IO;
using System.Xml;

namespace WelsaLor.Utilities
{
  /// <summary>
  /// An XmlDocument loaded from text, whose ToString gives the XML back, indented when asked.
  /// </summary>
  public class XmlDocumentEx : XmlDocument
  {
    private readonly bool _indent;

    public XmlDocumentEx(string xml, bool indent)
    {
      _indent = indent;
      LoadXml(xml);
    }

    public override string ToString()
    {
      using (StringWriter stringWriter = new StringWriter())
      {
        XmlWriterSettings settings = new XmlWriterSettings { Indent = _indent, OmitXmlDeclaration = true };
        using (XmlWriter writer = XmlWriter.Create(stringWriter, settings))
        {
          Save(writer);
        }
        return stringWriter.ToString();
      }
    }

    /// <summary>
    /// The inner XML of the first element of that name, or "" when there is none.
    /// </summary>
    public string InnerXml(string elementName)
    {
      XmlNode node = GetElementsByTagName(elementName).Item(0);
      return node == null ? "" : node.InnerXml;
    }

    /// <summary>
    /// Plain text as it stands inside an element, with the XML special characters escaped.
    /// </summary>
    public static string GetInnerXml(string text)
    {
      XmlElement element = new XmlDocument().CreateElement("text");
      element.InnerText = text;
      return element.InnerXml;
    }

    public static string FileToString(string path)
    {
      return File.ReadAllText(path);
    }

    /// <summary>
    /// The XML with every node the XPath selects taken out.
    /// </summary>
    public static string RemoveNode(string xml, string xpath)
    {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(xml);
      foreach (XmlNode node in doc.SelectNodes(xpath))
        node.ParentNode.RemoveChild(node);
      return doc.OuterXml;
    }
  }
}
