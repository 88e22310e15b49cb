using System;
using System.IO;
using System.Net;
using System.Threading;
using MsrLib.Logging;

namespace WelsaLor.Utilities
{
    /// <summary>
    /// Keeps the foreign (DCC-eligible) BIN list: loads it from file, downloads a new copy from url
    /// into file once the file is older than checkTime, and checks for that daily at timeOffset.
    /// </summary>
    public class ForeignBinRangeManager
    {
        public Logger logger { get; set; }
        public string url { get; set; }
        public string file { get; set; }
        public TimeSpan checkTime { get; set; }
        public TimeSpan timeOffset { get; set; }

        private DCCBinRange _range = new DCCBinRange(null);
        private Timer _timer;

        public void Start()
        {
            Load();
            Update();
            TimeSpan firstCheck = DateTime.Today.Add(timeOffset) - DateTime.Now;
            if (firstCheck < TimeSpan.Zero)
                firstCheck += TimeSpan.FromDays(1);
            _timer = new Timer(_ => Update(), null, firstCheck, TimeSpan.FromDays(1));
        }

        private void Load()
        {
            try
            {
                if (File.Exists(file))
                    _range = new DCCBinRange(File.ReadAllText(file));
            }
            catch (Exception ex)
            {
                logger.LogMessage(MsrLogLevel.Error, "Cannot read BIN range file {0}: {1}", file, ex.Message);
            }
        }

        /// <summary>
        /// Downloads the list when a url is set and the file is missing or older than checkTime.
        /// </summary>
        public void Update()
        {
            if (string.IsNullOrEmpty(url) || (File.Exists(file) && DateTime.Now - File.GetLastWriteTime(file) < checkTime))
                return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (WebClient client = new WebClient())
                    client.DownloadFile(url, file);
                Load();
            }
            catch (Exception ex)
            {
                logger.LogMessage(MsrLogLevel.Error, "Cannot download BIN range file from {0}: {1}", url, ex.Message);
            }
        }

        public bool isForeignCard(string cardNo)
        {
            return cardNo != null && cardNo.Length >= 6 && _range.getBin(cardNo.Substring(0, 6));
        }
    }
}
