/*
 * Converts objects to and from XML with XmlSerializer. Every Deserialize overload ends in the
 * TextReader one, which closes its reader; a string argument is either XML text or, when isFile is
 * set, a file path. SerializeToXml writes either the serializer's plain output or, by default, a
 * compact form with no XML declaration and no xsi or xsd namespace declarations. The other helpers
 * scrub card data from that output or remove elements from it.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace WelsaLor.Utilities
{
  public class Serialize
  {
    // This is similar to the Deserialize<T>, but works from an XmlNode.
    // Works by converting to a string, then back to XML.
    public static T Deserialize<T>(XmlNode xmlNode)
    {
      using (StringWriter stringWriter = new StringWriter())
      {
        using (XmlTextWriter writer = new XmlTextWriter(stringWriter))
        {
          xmlNode.WriteTo(writer);
        }
        return (T)Deserialize<T>(stringWriter.ToString(), false);
      }
    }

    public static T TryDeserialize<T>(string s, bool isFile)
    {
      // Any failure, including a missing file or invalid XML, yields default(T) instead of an
      // exception.
      try
      {
        return Deserialize<T>(s, isFile);
      }
      catch { return default(T); }
    }

    public static T Deserialize<T>(string s)
    {
      return Deserialize<T>(s, false);
    }

    public static T Deserialize<T>(string s, bool isFile)
    {
      if (s == null)
        return default(T);
      if (isFile)
        s = System.IO.File.ReadAllText(s);

      using (TextReader reader = new StringReader(s))
      {
        return Deserialize<T>(reader);
      }
    }

    public static T Deserialize<T>(TextReader reader)
    {
      XmlSerializer serializer = new XmlSerializer(typeof(T));
      T deserializedStuff = (T)serializer.Deserialize(reader);
      reader.Close();
      return deserializedStuff;
    }

    public static string SerializeToXmlFormatted(object o)
    {
      return new XmlDocumentEx(SerializeToXml(o), true).ToString();
    }

    public static string SerializeToXml(object o, bool doSimple = false)
    {
      if (o == null)
        return null;

      if (doSimple)
      {
        using (MemoryStream memStream = new MemoryStream())
        {
          XmlSerializer serializer = new XmlSerializer(o.GetType());
          serializer.Serialize(memStream, o);
          // No writer settings or namespaces are supplied here, so the XML declaration and the
          // serializer's default namespace declarations stay in the output.
          return System.Text.Encoding.UTF8.GetString(memStream.ToArray());
        }
      }

      Type type = o.GetType();
      using (StringWriter textWriter = new StringWriter())
      {
        XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
        string ns;
        // The type's XmlType namespace becomes the default namespace. Mapping the empty prefix,
        // even to "", stops XmlSerializer from adding its xsi and xsd declarations.
        if (type.IsDefined(typeof(XmlTypeAttribute), true))
        {
          XmlTypeAttribute typeAtt = (XmlTypeAttribute)type.GetCustomAttributes(typeof(XmlTypeAttribute), true)[0];
          xsn.Add("", typeAtt.Namespace);
          ns = typeAtt.Namespace;
        }
        else
        {
          xsn.Add("", "");
          ns = null;
        }
        XmlWriterSettings settings = new XmlWriterSettings
        {
          CloseOutput = false,
          Indent = false,
          NewLineOnAttributes = false,
          NewLineHandling = NewLineHandling.Entitize,
          OmitXmlDeclaration = true,
        };
          
        using (XmlWriter writer = XmlWriter.Create(textWriter, settings))
        {
          XmlSerializer serializer = new XmlSerializer(type, ns);
          serializer.Serialize(writer, o, xsn);
        }
        return textWriter.ToString();
      }
    }

    public static string SerializeToXmlWithScrubbing(object o, string cardField, string cvvField = null)
    {
      string s = SerializeToXml(o);
      return Scrubber.Scrub(s, cardField, cvvField);
    }

    public static string StripUselessFields(string p, params string[] stripFields)
    {
      // Splitting on '<' turns a leaf element such as <A>1</A> into the parts "A>1" and "/A>", so
      // children are walked two parts at a time. parts[0], any text before the root, is dropped.
      // The pairing relies on every child of the root being a leaf or a self-closing element.
      string[] parts = p.Split('<');

      string name = parts[1];
      string s = "<" + name;
      int sp = name.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
      // With attributes present, name is cut to the element name plus '>' so it can match the
      // closing root tag; without attributes it already ends in '>'.
      if (sp >= 0)
        name = name.Substring(0, sp) + ">";
      int i = 2;
      while ( i < parts.Length)
      {
        bool skip = false;
        foreach (string strip in stripFields)
          if (parts[i].StartsWith(strip))
          {
            skip = true;
            break;
          }
        if (!skip)
        {
          // An element carrying p2:nil is a single self-closing part, so stepping back one makes
          // the loop advance by just that part, dropping it.
          if (parts[i].Contains("p2:nil"))
          {
            i -= 1;
          }
          else
          {
            // Do the close and quit
            if (parts[i] == "/" + name)
            {
              break;
            }

            if (parts[i].Substring(parts[i].Length-2) == "/>") // Pop back, there is no value with this tag, and it will have removed the next pair
              s += "<" + parts[i--];
            else if (i+1 < parts.Length) // Append the pair
              s += "<" + parts[i] + "<" + parts[i+1];
            else
              s += "<" + parts[i];
          }
        }
        i += 2;
      }
      // Traced: <R a='1'><A>1</A><B>2</B></R> with strip field "B" gives <R a='1'><A>1</A></R>,
      // and the closing tag is rebuilt from name.
      return s + "</" + name;
    }
  }
}
