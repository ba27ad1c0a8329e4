/*
 * Drives a FingerprintScanner through a reader folder. The scanner must connect when the folder
 * exists, raise one capture event for each PGM image dropped in, and disconnect and reconnect as
 * the folder is removed and created again. The capture checks cover the size, a PNG of the same
 * size, a 32-byte template, a quality from 75 to 100, and removal of the consumed file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace MonitorApp.Tests
{
    [Collection("Reader")]
    public class FingerprintScannerTests
    {
        [Fact]
        public void StandInReaderConnectsCapturesAndDisconnects()
        {
            string folder = TestReader.CreateFolder();
            var captured = new ManualResetEventSlim();
            FingerprintCapturedEventArgs args = null;
            int count = 0;
            using (var scanner = new FingerprintScanner())
            {
                scanner.OnFingerprintCaptured += (s, e) => { args = e; Interlocked.Increment(ref count); captured.Set(); };
                Assert.True(TestReader.WaitUntil(() => scanner.IsInitialized && scanner.IsScanning));

                TestReader.Scan(folder, "finger.pgm", 40, 30, seed: 7);
                Assert.True(captured.Wait(5000));
                // The half-second pause gives a second event for the same file time to arrive
                // before the count is checked.
                Thread.Sleep(500);
                Assert.Equal(1, count);

                Assert.Equal(40, args.Width);
                Assert.Equal(30, args.Height);
                using (var png = Image.FromStream(new MemoryStream(Convert.FromBase64String(args.ImageData))))
                {
                    Assert.Equal(new Size(40, 30), png.Size);
                }
                Assert.Equal(32, Convert.FromBase64String(args.TemplateData).Length);
                Assert.InRange(args.Quality, 75, 100);
                Assert.False(File.Exists(Path.Combine(folder, "finger.pgm")));

                Directory.Delete(folder, true);
                // Deleting the folder is how the test unplugs the reader.
                Assert.True(TestReader.WaitUntil(() => !scanner.IsInitialized));

                // Plugged back in: the scanner reconnects and captures again.
                Directory.CreateDirectory(folder);
                Assert.True(TestReader.WaitUntil(() => scanner.IsInitialized && scanner.IsScanning));
                TestReader.Scan(folder, "again.pgm", 20, 20, seed: 8);
                Assert.True(TestReader.WaitUntil(() => count == 2));
                Directory.Delete(folder, true);
            }
        }
    }
}
