using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace WelsaLor.Utilities
{
    public static class Compress
    {
        /// <summary>
        /// Replaces a file with a zip archive beside it (same name, .zip) that holds it.
        /// </summary>
        public static void CompressToZip(FileInfo file)
        {
            string zipName = Path.ChangeExtension(file.FullName, ".zip");
            using (ZipFile zip = ZipFile.Create(zipName))
            {
                zip.BeginUpdate();
                zip.Add(file.FullName, file.Name);
                zip.CommitUpdate();
            }
            file.Delete();
        }
    }
}
