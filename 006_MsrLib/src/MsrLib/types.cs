/*
 * Names the kinds of entries an INI parser passes one at a time to IniFileParserCallback.
 */
namespace MsrLib
{
    using LibUsbDotNet.Main;
    using MonoLibUsb;
    using MonoLibUsb.Transfer;

    internal enum IniEntryType : int
    {
        SectionStart = 0,
        Entry = 1,
        SectionEnd = 2,
        FileEnd = 3,
    }

    internal delegate void IniFileParserCallback(IniFileEntry entry);
}
