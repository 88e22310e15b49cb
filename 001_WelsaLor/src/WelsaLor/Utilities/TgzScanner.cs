using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using WelsaLor.Util;

namespace WelsaLor.Utilities
{
    public class TgzEntry
    {
        public string Filename { get; set; }
        public long Size { get; set; }
        public string Crc32Hex { get; set; }
    }

    /// <summary>
    /// Lists the files of a .tgz update package with their size and CRC-32, to compare them with
    /// the files on the device.
    /// </summary>
    public static class TgzScanner
    {
        public static List<TgzEntry> ReadTgz(Stream stream)
        {
            var entries = new List<TgzEntry>();
            using (var gz = new GZipInputStream(stream) { IsStreamOwner = false })
            using (var tar = new TarInputStream(gz, null) { IsStreamOwner = false })
            {
                TarEntry entry;
                while ((entry = tar.GetNextEntry()) != null)
                {
                    if (entry.IsDirectory)
                        continue;
                    var data = new MemoryStream();
                    tar.CopyEntryContents(data);
                    byte[] bytes = data.ToArray();
                    entries.Add(new TgzEntry
                    {
                        Filename = entry.Name,
                        Size = bytes.Length,
                        Crc32Hex = PubDomCrc32.UpdateCrc32(0, bytes, 0, bytes.Length).ToString("x8"),
                    });
                }
            }
            return entries;
        }
    }

    public static class DirectoryUtils
    {
        /// <summary>
        /// The files of directory b that directory a lacks or holds with another size or content.
        /// </summary>
        public static IEnumerable<FileInfo> CompareDirectories(string a, string b)
        {
            var dirB = new DirectoryInfo(b);
            if (!dirB.Exists)
                return Enumerable.Empty<FileInfo>();
            return dirB.GetFiles().Where(f =>
            {
                var other = new FileInfo(Path.Combine(a, f.Name));
                return !other.Exists || other.Length != f.Length
                    || !File.ReadAllBytes(other.FullName).SequenceEqual(File.ReadAllBytes(f.FullName));
            }).ToList();
        }
    }
}
