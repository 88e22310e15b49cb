/*
 * Appends text to a file whose name comes from formatting the template with the current local
 * time, so a date pattern in the template gives one file per day. Text is UTF-8 encoded without a
 * byte order mark, in chunks that fit a shared 4096-byte buffer. The file is opened and closed on
 * every call.
 */
namespace WelsaLor.Logging
{
    using System;
    using System.Linq;
    using System.Text;

    using System.IO;

    internal class LogFileWriter
    {
        private string _filenameTemplate;
        /// <summary>
        /// This buffer is shared by every instance and also serves as the lock, so all writes in
        /// the process run one at a time.
        /// </summary>
        private static readonly byte[] writeBuffer = new byte[4096];
        private static readonly Encoding utf8Encoding = new UTF8Encoding(false);
        private static readonly byte[] newlineUtf8 = utf8Encoding.GetBytes(Environment.NewLine);

        public LogFileWriter(string filenameTemplate)
        {
            _filenameTemplate = filenameTemplate;
        }

        public void WriteLine(string line)
        {
            WriteLineToFile(string.Format(_filenameTemplate, DateTime.Now), line, true);
        }

        public void Write(string line)
        {
            WriteLineToFile(string.Format(_filenameTemplate, DateTime.Now), line, false);
        }

        private static unsafe void WriteLineToFile(string filename, string line, bool addNewline)
        {
            if (line == null)
                line = string.Empty;

            lock (writeBuffer)
            {
                var encoding = utf8Encoding;
                var buffer = writeBuffer;
                int idx = 0;

                using (var fw = new FileStream(filename, FileMode.Append, FileAccess.Write, FileShare.Read, 8))
                {
                    while (idx < line.Length)
                    {
                        var avail = line.Length - idx;
                        int cnt;
                        fixed (char* ptr = line)
                        {
                            while (true)
                            {
                                // If the remaining text encodes to more bytes than the buffer
                                // holds, the char count is cut by the excess and the loop retries.
                                // With 5000 ASCII chars, 5000 bytes exceed 4096 by 904, leaving
                                // 4096 chars, which fit.
                                cnt = encoding.GetByteCount(ptr + idx, avail);
                                if (cnt <= buffer.Length)
                                {
                                    fixed (byte* bufferPtr = buffer)
                                    {
                                        cnt = encoding.GetBytes(ptr + idx, avail, bufferPtr, buffer.Length);
                                    }

                                    break;
                                }

                                avail -= (cnt - buffer.Length);
                            }
                        }

                        idx += avail;
                        fw.Write(buffer, 0, cnt);
                    }

                    if (addNewline)
                        fw.Write(newlineUtf8, 0, newlineUtf8.Length);
                }
            }
        }

    }
}
