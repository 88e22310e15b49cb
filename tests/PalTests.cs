using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Atlas.PalEngine;
using MsrLib;
using WelsaLor.SynolixPal;
using Xunit;

namespace Tests
{
    [Collection("MsrLibKernel")]
    public class PalTests
    {
        class ListLogger : IPalLogger
        {
            public readonly List<string> Lines = new List<string>();

            public void LogMessage(string component, string message)
            {
                lock (Lines)
                    Lines.Add(component + ": " + message);
            }

            public void LogMessage(string component, string format, params object[] args)
            {
                LogMessage(component, string.Format(format, args));
            }
        }

        // A profile names one package folder whose manifest writes one file (a second line is
        // for another driver). A check, as the lane's PAL manager runs it, writes that file to
        // the stand-in terminal through the RBA adapter and the driver's write-file IOCTL and
        // records the version; the next check finds it installed and writes nothing. Before,
        // a manifest line the parser rejects stops its package: logged, nothing written.
        [Fact]
        public void ProfileCheckWritesPackageFileOnceThenFindsItInstalled()
        {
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

            try
            {
                MsrDeviceLane lane = RbaTests.AttachLane(terminal, 1);
                var log = new ListLogger();
                var db = new RegistryPalAgentDb();
                IPalDeviceAdapterFactory factory = MsrLibPalDeviceAdapterFactory.Create(lane, null, log);
                db.OnDeviceWiped(factory.DeviceId);
                Func<bool?> check = () =>
                {
                    Uri uri = new Uri(profile);
                    var reader = new StreamReader(new MemoryStream(PalEngineUtil.GetFileContents(ref uri)), Encoding.UTF8);
                    PalProfileManifest profileManifest = PalProfileManifestParser.ParseManifest(uri, reader, log);
                    IPalProfileExecutor exec = new PalProfileEngine(db, factory, log).PrepareExecute(profileManifest, false, true);
                    return exec == null ? (bool?)null : exec.Execute();
                };

                Assert.Null(check());
                Assert.Contains("PalPackageManifestParser: *** ERROR *** Line 4: invalid command", log.Lines);
                Assert.Empty(terminal.Files);

                File.WriteAllText(manifest, "NAME=hello\nVERSION=1.0.0.1\nENDHEADER\n" +
                    "ifile HELLO.TXT --driver=rba\nifile OTHER.TXT --driver=fpe\n");
                Assert.True(check());
                Assert.Equal(contents, terminal.Files["HELLO.TXT"]);
                Assert.Single(terminal.Files);
                Assert.Equal("1.0.0.1", db.GetInstalledVersion(factory.DeviceId, "hello").Version.ToString());

                terminal.Files.Clear();
                Assert.Null(check());
                Assert.Contains(log.Lines, l => l.Contains("Package hello is already up-to-date"));
                Assert.Empty(terminal.Files);
            }
            finally
            {
                MsrLibKernel.Uninitialize();
                terminal.Stop();
                Directory.Delete(dir, true);
            }
        }
    }
}
