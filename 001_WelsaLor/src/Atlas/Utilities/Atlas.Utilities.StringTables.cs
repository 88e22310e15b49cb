using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Atlas.Utilities
{
   /// <summary>
   /// Named text tables in several languages, read from a stringtables.xml file (layout in
   /// Atlas.Utilities.Xml.StringTables).
   /// </summary>
   public class StringTables
   {
      private readonly Xml.StringTables _tables;

      public StringTables() : this(new Xml.StringTables())
      {
      }

      private StringTables(Xml.StringTables tables)
      {
         _tables = tables;
      }

      public static StringTables LoadFromXmlFile(Stream stream)
      {
         return new StringTables((Xml.StringTables)new XmlSerializer(typeof(Xml.StringTables)).Deserialize(stream));
      }

      /// <summary>
      /// The texts of one table in one language; a missing table or language gives an empty one.
      /// </summary>
      public LanguageTable GetLanguageTable(string language, string tableName)
      {
         var texts = new Dictionary<string, string>();
         var table = (_tables.Tables ?? new Xml.StringTable[0]).FirstOrDefault(t => t.TableName == tableName);
         foreach (var entry in table?.Entries ?? new Xml.StringTableEntry[0])
         {
            var text = (entry.Strings ?? new Xml.StringTableEntryString[0]).FirstOrDefault(s => s.Language == language);
            if (text != null)
               texts[entry.Key] = text.Text;
         }
         return new LanguageTable(texts);
      }
   }

   /// <summary>
   /// Looks up a text by key; a key with no text gives the key itself.
   /// </summary>
   public class LanguageTable
   {
      private readonly Dictionary<string, string> _texts;

      public LanguageTable(Dictionary<string, string> texts)
      {
         _texts = texts;
      }

      public string this[string key]
      {
         get
         {
            string text;
            return key != null && _texts.TryGetValue(key, out text) ? text : key;
         }
      }
   }
}
