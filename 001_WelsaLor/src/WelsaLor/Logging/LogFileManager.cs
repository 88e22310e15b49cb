/*
 * Reads log settings from appSettings into a LogFileManagerConfig, which LogFileManager then uses
 * to prune log directories. For each base name, cleanup lists matching files and sorts them newest
 * first by last write time. Files from position CompressLogAfter onward are compressed, and files
 * from position DeleteLogsAfter onward are deleted. A pass runs at most once every twelve hours
 * per manager, guarded by a lock and a next-check time, and a failing pass is retried up to three
 * times.
 */
using System;
using System.IO;
using System.Configuration;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace WelsaLor.Logging
{
    /// <summary>
    /// GetConfig fills every field, using defaults for missing settings and throwing
    /// InvalidOperationException for values that do not parse.
    /// </summary>
    [Serializable]
    public class LogFileManagerConfig
    {
        public string LogDir;
        public CompressMode CompressMode;
        /// <summary>
        /// The cleanup code uses this and CompressLogAfter as positions in a newest-first list of
        /// files; no file date is ever compared against them.
        /// </summary>
        public int DeleteLogsAfter; // days
        public int CompressLogAfter; // days
        public string[] BaseNames;

        private static string TrimString(string s)
        {
            // Passes null through, so a missing setting and a blank one both fail IsNullOrEmpty in
            // the same way.
            return s == null ? s : s.Trim();
        }

        public static LogFileManagerConfig GetConfig()
        {
            var cfg = new LogFileManagerConfig();

            var logDir = ConfigurationManager.AppSettings["logDir"];
            if (string.IsNullOrEmpty(logDir))
                logDir = "log";
            // A relative path is resolved against the application base directory, not the current
            // directory, so the default "log" becomes a folder next to the application.
            if (!Path.IsPathRooted(logDir))
                logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logDir);
            cfg.LogDir = logDir;

            int val;
            string tmp;

            tmp = TrimString(ConfigurationManager.AppSettings["compressLogsAfter"]);
            if (string.IsNullOrEmpty(tmp))
            {
                cfg.CompressLogAfter = 7;
            }
            else if (int.TryParse(tmp, out val))
            {
                cfg.CompressLogAfter = val;
            }
            else
            {
                throw new InvalidOperationException("The value for the compressLogsAfter configuration setting is invalid.");
            }
            // Zero or negative values become 1, so the newest file (position 0) is never
            // compressed.
            if (cfg.CompressLogAfter < 1)
                cfg.CompressLogAfter = 1;

            tmp = TrimString(ConfigurationManager.AppSettings["deleteLogsAfter"]);
            if (string.IsNullOrEmpty(tmp))
            {
                cfg.DeleteLogsAfter = 365;
            }
            else if (int.TryParse(tmp, out val))
            {
                cfg.DeleteLogsAfter = val;
            }
            else
            {
                throw new InvalidOperationException("The value for the deleteLogsAfter configuration setting is invalid.");
            }

            tmp = TrimString(ConfigurationManager.AppSettings["baseNames"]);
            if (string.IsNullOrEmpty(tmp))
            {
                cfg.BaseNames = new[] { "FCC-client" };
            }
            else
            {
                // Split keeps empty entries, so "a, b" yields three names, the middle one empty.
                cfg.BaseNames = tmp.Split(',', ';', ' ', '\t', '\r', '\n');
            }

            // Keeps the delete position no lower than the compress position. For example,
            // compressLogsAfter 7 with deleteLogsAfter 3 leaves both at 7, so nothing is
            // compressed and files from position 7 on are deleted.
            if (cfg.DeleteLogsAfter < cfg.CompressLogAfter)
            {
                cfg.DeleteLogsAfter = cfg.CompressLogAfter;
            }

            tmp = TrimString(ConfigurationManager.AppSettings["logCompressMode"]);
            if (string.IsNullOrEmpty(tmp))
            {
                if (Environment.OSVersion.Platform == PlatformID.MacOSX
                    || Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    cfg.CompressMode = CompressMode.GZip;
                }
                else
                {
                    cfg.CompressMode = CompressMode.Zip;
                }
            }
            else
            {
                // Matching ignores case, and several aliases map to one mode; any other text
                // throws.
                tmp = tmp.ToLowerInvariant();
                switch (tmp)
                {
                    case "auto":
                        cfg.CompressMode = CompressMode.Auto;
                        break;
                    case "zip":
                        cfg.CompressMode = CompressMode.Zip;
                        break;
                    case "gz":
                    case "gzip":
                        cfg.CompressMode = CompressMode.GZip;
                        break;
                    case "bzip2":
                    case "bz2":
                        cfg.CompressMode = CompressMode.BZip2;
                        break;
                    case "compress":
                    case "z":
                        cfg.CompressMode = CompressMode.Compress;
                        break;
                    default:
                        throw new InvalidOperationException("The value for the logCompressMode configuration setting is invalid.");
                }
            }

            return cfg;
        }
    }

    public sealed class LogFileManager
    {
        private readonly LogFileManagerConfig _config;
        private readonly object _cleanupSyncRoot = new object();
        /// <summary>
        /// MinValue makes the first call do a full pass.
        /// </summary>
        private DateTime _nextCleanupCheck = DateTime.MinValue;

        public LogFileManager(LogFileManagerConfig config)
        {
            _config = config;
        }

        private static int SortFileInfoByModifyTimeDesc(FileInfo a, FileInfo b)
        {
            return b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc);
        }

        /// <summary>
        /// Only the extension is checked (case-insensitively), so files compressed by an earlier
        /// pass are skipped.
        /// </summary>
        private static bool IsCompressedFile(FileInfo f)
        {
            switch (f.Extension.ToLowerInvariant())
            {
                case ".zip":
                case ".gz":
                case ".z":
                case ".bz2":
                    return true;
                default:
                    return false;
            }
        }

        private static void CompressToBZip2(FileInfo file, LogFileManagerConfig cfg)
        {
            var dstname = file.FullName + ".bz2";

            using (var src = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dst = new FileStream(dstname, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                // False leaves closing the streams to the using blocks.
                ICSharpCode.SharpZipLib.BZip2.BZip2.Compress(src, dst, false, 9);
            }

            var dstFile = new FileInfo(dstname);
            // Copying the original timestamp keeps the compressed file in the same place in later
            // newest-first sorts, so it still ages toward deletion. The source is deleted only if
            // compression finished without an exception.
            dstFile.LastWriteTimeUtc = file.LastWriteTimeUtc;
            file.Delete();
        }

        private static void CompressToGZip(FileInfo file, LogFileManagerConfig cfg)
        {
            var buf = new byte[4096];
            var dstname = file.FullName + ".gz";

            using (var src = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var dstUnbuf = new FileStream(dstname, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var dst = new MyGZipOutputStream(dstUnbuf, false, 9, file.LastWriteTimeUtc, true, GZipOS.AutoDetect, file.Name, null, null, null))
            {
                StreamUtils.Copy(src, dst, buf);
            }

            var dstFile = new FileInfo(dstname);
            dstFile.LastWriteTimeUtc = file.LastWriteTimeUtc;
            file.Delete();
        }

        private static void CompressToZip(FileInfo file, LogFileManagerConfig cfg)
        {
            // ChangeExtension replaces the extension, so "app.log" becomes "app.zip", while the
            // gzip and bzip2 paths append one, giving "app.log.gz".
            var dstname = Path.ChangeExtension(file.FullName, ".zip");

            using (var zip = ZipFile.Create(dstname))
            {
                zip.BeginUpdate();
                zip.Add(file.FullName, file.Name);
                zip.CommitUpdate();
            }

            var dstFile = new FileInfo(dstname);
            dstFile.LastWriteTimeUtc = file.LastWriteTimeUtc;
            file.Delete();
        }

        private static void CompressFile(FileInfo file, LogFileManagerConfig cfg)
        {
            switch (cfg.CompressMode)
            {
                case CompressMode.Zip:
                    CompressToZip(file, cfg);
                    break;
                case CompressMode.GZip:
                    CompressToGZip(file, cfg);
                    break;
                case CompressMode.BZip2:
                    CompressToBZip2(file, cfg);
                    break;
            }
        }

        private static void _cleanupLogs(LogFileManagerConfig cfg, string dirname, string basename)
        {
            var dir = new DirectoryInfo(dirname);
            if (!dir.Exists)
                return;

            // The pattern also matches earlier compressed files, so they keep their positions and
            // are deleted once they pass DeleteLogsAfter.
            var files = dir.GetFiles(basename + "-*", SearchOption.TopDirectoryOnly);
            // Read-only files are removed before sorting, so they are never compressed or deleted
            // and take no position.
            files = Array.FindAll(files, IsFileWritable);
            Array.Sort(files, SortFileInfoByModifyTimeDesc);

            // With 7 and 365 and 400 writable files, positions 0–6 are untouched, 7–364 are
            // compressed unless already compressed, and 365–399 are deleted.
            var idx = cfg.CompressLogAfter;
            for (; idx < files.Length && idx < cfg.DeleteLogsAfter; ++idx)
            {
                var file = files[idx];

                if (!IsCompressedFile(file))
                {
                    CompressFile(file, cfg);
                }
            }

            idx = cfg.DeleteLogsAfter;
            for (; idx < files.Length; ++idx)
            {
                files[idx].Delete();
            }
        }

        private static bool IsFileWritable(FileInfo fi)
        {
            return !fi.IsReadOnly;
        }

        private void removeOldLogs(object dummy)
        {
            removeOldLogs();
        }

        /// <summary>
        /// Any exception is swallowed. After 100 ms the whole pass runs again, for up to three
        /// attempts, and a third failure is silently dropped. Work done before a failure stays
        /// done.
        /// </summary>
        private void removeOldLogs()
        {
            const int maxRetry = 3;
            for (int i = 0; i < maxRetry; ++i)
            {
                try
                {
                    _removeOldLogs();
                }
                catch
                {
                    Thread.Sleep(100);
                    continue;
                }

                break;
            }
        }

        private void _removeOldLogs()
        {
            // The unlocked check avoids the lock when no pass is due. The repeat inside the lock
            // covers a thread that waited while another finished a pass.
            if (_nextCleanupCheck > DateTime.UtcNow)
                return;

            lock (_cleanupSyncRoot)
            {
                if (_nextCleanupCheck > DateTime.UtcNow)
                    return;

                var cfg = _config;
                if (cfg == null)
                    return;

                foreach (var basename in cfg.BaseNames)
                {
                    _cleanupLogs(cfg, cfg.LogDir, basename);
                }

                // This is set only after every base name succeeds; an exception leaves the old
                // time, so the retry repeats the full pass.
                _nextCleanupCheck = DateTime.UtcNow.AddHours(12.0);
            }
        }

        public void CleanOldLogFiles()
        {
            removeOldLogs();
        }

    }
}
