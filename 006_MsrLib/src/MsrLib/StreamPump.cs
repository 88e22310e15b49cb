using System;
using System.Threading;
using MsrLib.Logging;

namespace MsrLib {
    /// <summary>
    /// The read loop of a stream device that is its own IStreamPump: a background thread hands
    /// each read to the processor until it returns false. An empty read (0) or a failed one (-1)
    /// is handed on too, so the processor sees the end of the stream.
    /// </summary>
    internal static class StreamPump {
        public static void Start(IGenericStreamDevice dev, LogShim logger, StreamDataProcessor processor) {
            var thread = new Thread(() => {
                byte[] buffer = new byte[dev.PreferredReceiveBufferLength];
                int count;
                do {
                    try {
                        count = dev.Read(buffer, 0, buffer.Length);
                    } catch (Exception e) {
                        logger.LogMessage(MsrLogLevel.Verbose, "Read from {0} failed: {1}", dev.DevicePath, e.Message);
                        count = -1;
                    }
                } while (processor(buffer, 0, count) && count > 0);
            });
            thread.IsBackground = true;
            thread.Name = "StreamPump " + dev.DevicePath;
            thread.Start();
        }
    }
}
