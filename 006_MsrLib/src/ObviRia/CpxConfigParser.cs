/*
 * Reads fields one by one from a record string made of printable characters, moving a shared
 * offset forward as it goes. Each numeric field is a single character worth its distance from the
 * space character, so ' ' is 0 and '~' is 94. Strings are stored as one such length character
 * followed by that many characters. The static methods take the offset by `ref` so they can be
 * chained. The instance methods run those same readers against the private `record` and `offset`
 * fields, so successive calls form a cursor.
 */
namespace ObviRia
{
  using MsrLib;

  internal class CpxConfigParser
  {
    public static int DecodeBase95Digit(char ch)
    {
      // Example: '#' (0x23) minus ' ' (0x20) gives 3; characters below ' ' give negative values.
      return ch - ' ';
    }

    public static char ReadChar(string record, ref int offset)
    {
      return record[offset++];
    }

    public static int ReadBase95Value(string record, ref int offset)
    {
      char ch = ReadChar(record, ref offset);
      return DecodeBase95Digit(ch);
    }

    public static string ReadString(string record, ref int offset)
    {
      int len = ReadBase95Value(record, ref offset);
      string ret = record.Substring(offset, len);
      offset += len;

      return ret;
    }

    public static CpxScriptCommand ReadScriptCommand(string record, ref int offset)
    {
      int cmdType = ReadBase95Value(record, ref offset);
      // Values of 94 or more become -1; any other value is scaled by 100, e.g. '"' (2) becomes
      // 200.
      if (cmdType >= 94) {
        cmdType = -1;
      } else {
        cmdType *= 100;
      }

      string commandText = ReadString(record, ref offset);
      return new CpxScriptCommand(cmdType, commandText);
    }

    public static CpxScriptCommand[] ReadScript(string record, ref int offset)
    {

      // The count character is read first, then exactly that many commands; each one advances the
      // same offset.
      int cmdCount = ReadBase95Value(record, ref offset);

      CpxScriptCommand[] commands = new CpxScriptCommand[cmdCount];

      for (int i = 0; i < commands.Length; i++) {
        commands[i] = ReadScriptCommand(record, ref offset);
      }

      return commands;
    }

    public int Offset
    {
      get { return offset; }
    }

    public string Record
    {
      get { return record; }
    }

    public CpxConfigParser(string record, int offset)
    {
      this.record = record;
      this.offset = offset;
    }

    public char ReadChar()
    {
      return ReadChar(record, ref offset);
    }

    public int ReadBase95Value()
    {
      return ReadBase95Value(record, ref offset);
    }

    public string ReadString()
    {
      return ReadString(record, ref offset);
    }

    public string ReadFixedString(int length)
    {
      string ret = record.Substring(offset, length);
      offset += length;
      // Unlike ReadString, the length comes from the caller and no length character is consumed;
      // Substring throws if fewer than `length` characters remain.
      return ret;
    }

    public CpxScriptCommand ReadScriptCommand()
    {
      return ReadScriptCommand(record, ref offset);
    }

    public CpxScriptCommand[] ReadScript()
    {
      return ReadScript(record, ref offset);
    }

    public bool Eof
    {
      get { return offset >= record.Length; }
    }

    public string ReadRemainder()
    {
      if (Eof) {
        return null;
      }

      string ret = record.Substring(offset);
      // Moving the offset to the end makes Eof true, so a second call returns null.
      offset = record.Length;
      return ret;
    }

    private string record;
    private int offset;
  }
}
