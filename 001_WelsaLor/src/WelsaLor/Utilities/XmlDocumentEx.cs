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
  }
}
