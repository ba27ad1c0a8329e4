/*
 * Test helpers that stand in for a fingerprint reader by preparing a temporary folder, filling it
 * with binary PGM images of random pixels and polling a condition until it holds. CreateFolder
 * must run first, because it makes the folder and publishes its path; Scan then drops images into
 * it, and WaitUntil lets a test wait for whatever reacts to them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MonitorApp.Tests
{
    /// <summary>Drives the reader stand-in: its folder and the PGM images dropped into it.</summary>
    public static class TestReader
    {
        public static string CreateFolder()
        {
            // The GUID in "N" format is 32 hex digits with no dashes, so each call gets a new
            // folder name.
            string folder = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Sets the variable for the whole test process, pointing it at the newest folder.
            Environment.SetEnvironmentVariable("DPURUNET_READER_DIR", folder);
            return folder;
        }

        public static byte[] Pgm(int width, int height, int seed)
        {
            var random = new Random(seed);
            // Binary PGM header: magic, size, then a maximum gray value of 255. For example, width
            // 4 and height 3 give an 11-byte header plus 12 pixel bytes, 23 bytes in all.
            var header = System.Text.Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n");
            var bytes = new byte[header.Length + width * height];
            header.CopyTo(bytes, 0);
            // The same seed always gives the same pixels.
            for (int i = header.Length; i < bytes.Length; i++) bytes[i] = (byte)random.Next(256);
            return bytes;
        }

        public static void Scan(string folder, string name, int width, int height, int seed)
        {
            string temp = Path.Combine(folder, name + ".tmp");
            // The image is written under a ".tmp" name and then moved, so it appears under its
            // final name only once it is fully written.
            File.WriteAllBytes(temp, Pgm(width, height, seed));
            File.Move(temp, Path.Combine(folder, name));
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms until the deadline passes.
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            // One last check, so a condition that turns true right at the deadline still counts.
            return condition();
        }
    }
}
