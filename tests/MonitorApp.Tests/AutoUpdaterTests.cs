/*
 * Tests AutoUpdater against a TestServer on a fixed port. Check serves the given version.xml, runs
 * CheckForUpdates and returns the UpdateAvailable event args, or null when no event was raised.
 * One test downloads and extracts a served zip and then reads the batch script written to the temp
 * folder. The other covers numeric version comparison and XML that must offer nothing.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

namespace MonitorApp.Tests
{
    public class AutoUpdaterTests
    {
        /// <summary>
        /// found is read right after CheckForUpdates returns, so the event is expected to fire
        /// during that call.
        /// </summary>
        private static UpdateAvailableEventArgs Check(TestServer server, string current, string xml)
        {
            server.Files["/version.xml"] = Encoding.UTF8.GetBytes(xml);
            UpdateAvailableEventArgs found = null;
            var updater = new AutoUpdater(current);
            updater.UpdateAvailable += (s, e) => found = e;
            updater.CheckForUpdates();
            return found;
        }

        [Fact]
        public void NewerVersionIsOfferedDownloadedAndExtracted()
        {
            // The fixed port, unlike the free port other tests take, is where the updater must
            // find version.xml, since no address is passed to AutoUpdater here.
            using (var server = new TestServer(18093))
            {
                var zip = new MemoryStream();
                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry("LEEME.txt").Open()))
                    writer.Write("nueva versión");
                server.Files["/LorsaRel-1.2.0.0.zip"] = zip.ToArray();

                var update = Check(server, "1.0.0.0", $"<update><version>1.2.0.0</version><url>{server.BaseUrl}/LorsaRel-1.2.0.0.zip</url></update>");

                Assert.Equal("1.2.0.0", update.NewVersion);
                string extracted = Path.Combine(Path.GetTempPath(), "LorsaRel-1.2.0.0");
                // The folder is deleted first so that the file read below proves this run
                // extracted it.
                if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
                // The install script is a Windows cmd script: here it can't start, so the call ends false.
                Assert.False(new AutoUpdater("1.0.0.0").DownloadAndInstallUpdate(update.DownloadUrl, update.NewVersion));
                Assert.Equal("nueva versión", File.ReadAllText(Path.Combine(extracted, "LEEME.txt")));
                Assert.Contains($"xcopy /E /I /Y /H /R /Q \"{extracted}\\*\"", File.ReadAllText(Path.Combine(Path.GetTempPath(), "update_lorsarel.bat")));
            }
        }

        [Fact]
        public void VersionsCompareAsNumbersAndBadXmlOffersNothing()
        {
            using (var server = new TestServer(18093))
            {
                string url = $"<url>{server.BaseUrl}/a.zip</url>";
                Assert.NotNull(Check(server, "1.0.9.0", "<version>1.0.10.0</version>" + url));
                Assert.Null(Check(server, "1.0.10.0", "<version>1.0.9.0</version>" + url));
                Assert.Null(Check(server, "1.0.0.0", "<version>1.0.0.0</version>" + url));
                // Without a url element nothing is offered, even for a higher version.
                Assert.Null(Check(server, "1.0.0.0", "<version>2.0.0.0</version>"));
                Assert.Null(Check(server, "1.0.0.0", "<version>dos</version>" + url));
                // A package outside the update server is not offered.
                Assert.Null(Check(server, "1.0.9.0", "<version>1.0.10.0</version><url>http://u/a.zip</url>"));
            }
        }
    }
}
