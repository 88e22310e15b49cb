using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using MsrLib;
using MsrLib.Logging;
using WelsaLor;
using WelsaLor.SynolixPal;
using WelsaLor.Util;
using Xunit;

namespace Tests
{
    [Collection("MsrLibKernel")]
    public class PalTests
    {
        class ListLogger : IMsrLogger
        {
            readonly List<string> _lines = new List<string>();

            public bool WillLog(MsrLogLevel level)
            {
                return true;
            }

            public void LogMessage(MsrLogLevel level, string message)
            {
                lock (_lines)
                    _lines.Add(message);
            }

            public void LogMessage(MsrLogLevel level, string format, params object[] args)
            {
                LogMessage(level, string.Format(format, args));
            }

            public bool Has(string text)
            {
                lock (_lines)
                    return _lines.Exists(l => l.Contains(text));
            }
        }

        // The agent's PAL manager, started as SynolixDaemon starts it (before the kernel, whose
        // lanes are SynolixLanes), checks a profile naming one package folder when the stand-in
        // terminal attaches: a manifest line the parser rejects is logged and nothing is written.
        // With the line mended, a check writes the package's file through the RBA adapter and the
        // driver's write-file IOCTL (the line for another driver is skipped) and records the
        // version; the next check finds it installed and writes nothing.
        [Fact]
        public void ProfileCheckWritesPackageFileOnceThenFindsItInstalled()
        {
            const string DeviceId = "80000001"; // the stand-in terminal's serial number
            var terminal = new RbaTerminal.Terminal(0, "4111111111111111");
            terminal.Start();
            string dir = Path.Combine(Path.GetTempPath(), "pal" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "hello"));
            byte[] contents = { (byte)'H', 1, 255, (byte)'i' };
            File.WriteAllBytes(Path.Combine(dir, "hello", "HELLO.TXT"), contents);
            string profile = Path.Combine(dir, "profile.txt");
            File.WriteAllText(profile, "# one package\nhello\n");
            string manifest = Path.Combine(dir, "hello", "manifest.dat");
            File.WriteAllText(manifest, "NAME=hello\nVERSION=1.0.0.1\nENDHEADER\nifile\n");
            var db = new RegistryPalAgentDb();
            db.OnDeviceWiped(DeviceId);

            var log = new ListLogger();
            var settings = new NameValueCollection { { "deviceProfileLocation", profile }, { "palCheckInterval", "0" }, { "palVerboseLogging", "true" } };
            var pal = new SynolixPalManager(new ConfigHelper(new NameValueCollectionConfigProvider(settings)));
            IMsrLogger kernelLogger = MsrLibKernel.Logger;
            MsrLibKernel.Logger = log;
            MsrLibKernel.LaneFactory = cp => new SynolixLane(cp);
            try
            {
                Assert.True(pal.Initialize(log));
                RbaTests.AttachLane(terminal, 1);
                for (int i = 0; i < 200 && !log.Has("Error processing package"); i++)
                    Thread.Sleep(100);
                Assert.True(log.Has("PalPackageManifestParser: *** ERROR *** Line 4: invalid command"));
                Assert.Empty(terminal.Files);

                File.WriteAllText(manifest, "NAME=hello\nVERSION=1.0.0.1\nENDHEADER\n" +
                    "ifile HELLO.TXT --driver=rba\nifile OTHER.TXT --driver=fpe\n");
                SynolixLanePalManager lanePal = Assert.Single(pal.GetLaneManagers());
                Assert.True(lanePal.TryCheckForUpdates("test", true, true, "a test"));
                Assert.Equal(contents, terminal.Files["HELLO.TXT"]);
                Assert.Single(terminal.Files);
                Assert.Equal("1.0.0.1", db.GetInstalledVersion(DeviceId, "hello").Version.ToString());

                terminal.Files.Clear();
                Assert.True(lanePal.TryCheckForUpdates("test", true, true, "a test"));
                Assert.True(log.Has("Package hello is already up-to-date for device " + DeviceId));
                Assert.Empty(terminal.Files);
            }
            finally
            {
                MsrLibKernel.LaneCreated -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), pal, "MsrLibKernel_LaneCreated");
                MsrLibKernel.LaneFactory = null;
                MsrLibKernel.Logger = kernelLogger;
                MsrLibKernel.Uninitialize();
                terminal.Stop();
                db.OnDeviceWiped(DeviceId);
                Directory.Delete(dir, true);
            }
        }
    }
}
