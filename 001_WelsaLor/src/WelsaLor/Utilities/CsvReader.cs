using System.Data;
using System.IO;

namespace WelsaLor.Utilities
{
  public static class CsvReader
  {
    /// <summary>
    /// Reads a delimited text file into a table: the first line names the columns, each later
    /// non-empty line is a row (missing trailing fields stay empty).
    /// </summary>
    public static DataTable ReadFile(string path, char separator)
    {
      DataTable table = new DataTable();
      string[] lines = File.ReadAllLines(path);
      if (lines.Length == 0)
        return table;
      foreach (string name in lines[0].Split(separator))
        table.Columns.Add(name.Trim());
      for (int i = 1; i < lines.Length; i++)
      {
        if (lines[i].Trim().Length == 0)
          continue;
        DataRow row = table.NewRow();
        string[] fields = lines[i].Split(separator);
        for (int c = 0; c < fields.Length && c < table.Columns.Count; c++)
          row[c] = fields[c];
        table.Rows.Add(row);
      }
      return table;
    }
  }
}
