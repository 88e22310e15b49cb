/*
 * Reads lines while counting them and allows one line of push-back. ReadCooked skips blank lines
 * and lines starting with '#', trims the rest and returns null at end of input.
 */
using System.IO;

namespace Atlas.PalEngine
{
   class LineReader
   {
      private readonly TextReader _reader;
      private int _lineNumber;
      private string _line;

      public int LineNumber
      {
         get { return this._lineNumber; }
      }

      public LineReader(TextReader reader)
      {
         this._reader = reader;
      }

      public string ReadCooked()
      {
         while (true)
         {
            string line = ReadLine();
            if (line == null)
               return line;
            line = line.Trim();
            if (line.Length == 0)
               continue;
            if (line[0] == '#')
               continue;
            return line;
         }
      }

      /// <summary>
      /// A pushed-back line is returned without advancing LineNumber, so the count still matches
      /// the last line read from the source.
      /// </summary>
      public string ReadLine()
      {
         if (this._line != null)
         {
            string tmp = this._line;
            this._line = null;
            return tmp;
         }
         this._lineNumber++;
         return this._reader.ReadLine();
      }

      public void UnreadLine(string line)
      {
         this._line = line;
      }
   }
}
