/*
 * Reads and writes string registry values under one fixed path below HKEY_CURRENT_USER\Software,
 * with each key given relative to that path.
 */
namespace WelsaLor.Utilities
{
  public class Registry
  {
    private static string pellarenRoot = "HKEY_CURRENT_USER\\Software\\Pellaren\\";

    public static string GetValue(string key, string value, string defaultValue)
    {
      return (string)Microsoft.Win32.Registry.GetValue(pellarenRoot + key, value, defaultValue);
    }

    public static string GetValue(string key, string name)
    {
      // A value that is missing under an existing key comes back as an empty string.
      return GetValue(key, name, "");
    }

    public static void SetValue(string key, string name, string value)
    {
      Microsoft.Win32.Registry.SetValue(pellarenRoot + key, name, value);
    }
  }
}
