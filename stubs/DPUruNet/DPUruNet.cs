// Stand-in for the fingerprint reader SDK (DPUruNet). The real SDK drives a USB device and no
// registry serves it, so this library plays the reader with a folder: the folder named by the
// environment variable DPURUNET_READER_DIR is the connected reader, and each *.pgm image (binary
// P5, 8-bit grey) put into it is one finger placed on the reader. Only the members that the
// programs call are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace DPUruNet
{
    public static class Constants
    {
        public enum ResultCode { DP_SUCCESS, DP_FAILURE, DP_DEVICE_BUSY, DP_DEVICE_FAILURE, DP_INVALID_DEVICE }

        public enum CapturePriority { DP_PRIORITY_EXCLUSIVE }

        public enum CaptureProcessing { DP_IMG_PROC_DEFAULT }

        public enum CaptureQuality { DP_QUALITY_GOOD, DP_QUALITY_TIMED_OUT, DP_QUALITY_CANCELED, DP_QUALITY_NO_FINGER }

        public static class Formats
        {
            public enum Fid { ANSI }

            public enum Fmd { ANSI }
        }
    }

    /// <summary>Fingerprint image: one view of 8-bit grey pixels.</summary>
    public class Fid
    {
        public class Fiv
        {
            public byte[] RawImage { get; }
            public int Width { get; }
            public int Height { get; }

            public Fiv(byte[] rawImage, int width, int height)
            {
                RawImage = rawImage;
                Width = width;
                Height = height;
            }
        }

        public List<Fiv> Views { get; } = new List<Fiv>();

        /// <summary>Reads a binary PGM (P5, maxval up to 255); null when the bytes are no such image.</summary>
        public static Fid FromPgm(byte[] bytes)
        {
            int pos = 0;
            string Token()
            {
                while (pos < bytes.Length)
                {
                    if (bytes[pos] == '#') { while (pos < bytes.Length && bytes[pos] != '\n') pos++; }
                    else if (char.IsWhiteSpace((char)bytes[pos])) pos++;
                    else break;
                }
                int start = pos;
                while (pos < bytes.Length && !char.IsWhiteSpace((char)bytes[pos])) pos++;
                return Encoding.ASCII.GetString(bytes, start, pos - start);
            }

            if (bytes == null || Token() != "P5") return null;
            if (!int.TryParse(Token(), out int width) || !int.TryParse(Token(), out int height) ||
                !int.TryParse(Token(), out int maxval) || width <= 0 || height <= 0 || maxval <= 0 || maxval > 255)
                return null;
            pos++; // one white-space byte ends the header
            if (bytes.Length - pos < (long)width * height) return null;

            var pixels = new byte[width * height];
            Array.Copy(bytes, pos, pixels, 0, pixels.Length);
            var fid = new Fid();
            fid.Views.Add(new Fiv(pixels, width, height));
            return fid;
        }
    }

    /// <summary>Fingerprint template.</summary>
    public class Fmd
    {
        public byte[] Bytes { get; }

        public Fmd(byte[] bytes) { Bytes = bytes; }
    }

    public class DataResult<T>
    {
        public Constants.ResultCode ResultCode { get; set; }
        public T Data { get; set; }
    }

    public static class FeatureExtraction
    {
        /// <summary>The template is the SHA-256 of the pixels: the same image always gives the same bytes.</summary>
        public static DataResult<Fmd> CreateFmdFromFid(Fid fid, Constants.Formats.Fmd format)
        {
            // The format argument is ignored, and the template is a 32-byte SHA-256 of the pixels,
            // so only a byte-identical image gives an equal template. The real SDK extracts
            // minutiae instead, so two scans of one finger give templates that match on comparison
            // without being equal bytes.
            var view = fid?.Views.FirstOrDefault(v => v.RawImage != null && v.RawImage.Length > 0);
            if (view == null)
                return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_FAILURE };
            using (var sha = SHA256.Create())
            {
                return new DataResult<Fmd> { ResultCode = Constants.ResultCode.DP_SUCCESS, Data = new Fmd(sha.ComputeHash(view.RawImage)) };
            }
        }
    }

    public class CaptureResult
    {
        public Constants.ResultCode ResultCode { get; set; }
        public Constants.CaptureQuality Quality { get; set; }
        public Fid Data { get; set; }
    }

    public class ReaderCollection : IEnumerable<Reader>
    {
        private readonly List<Reader> _readers = new List<Reader>();

        public int Count => _readers.Count;

        public Reader this[int index] => _readers[index];

        /// <summary>One reader while the folder named by DPURUNET_READER_DIR exists, none otherwise.</summary>
        public static ReaderCollection GetReaders()
        {
            var collection = new ReaderCollection();
            string folder = Environment.GetEnvironmentVariable("DPURUNET_READER_DIR");
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                collection._readers.Add(new Reader(folder));
            return collection;
        }

        public IEnumerator<Reader> GetEnumerator() => _readers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Reader : IDisposable
    {
        public class ReaderDescription
        {
            public string Name { get; internal set; }
            public string SerialNumber { get; internal set; }
            public Guid Id { get; internal set; }
        }

        public class ReaderCapabilities
        {
            /// <summary>
            /// Fixed at 500 dpi in this stub, whereas the real SDK reports the resolutions the
            /// connected device supports.
            /// </summary>
            public int[] Resolutions { get; } = { 500 };
        }

        public delegate void CaptureCallback(CaptureResult result);

        public event CaptureCallback On_Captured;

        public ReaderDescription Description { get; }
        public ReaderCapabilities Capabilities { get; } = new ReaderCapabilities();

        private readonly string _folder;
        private Timer _watchTimer;
        private volatile bool _armed;
        private string _pendingFile;
        private long _pendingSize = -1;
        private int _watching;

        internal Reader(string folder)
        {
            _folder = folder;
            string fullPath = Path.GetFullPath(folder);
            byte[] hash;
            using (var md5 = MD5.Create()) hash = md5.ComputeHash(Encoding.UTF8.GetBytes(fullPath));
            Description = new ReaderDescription
            {
                Name = "Folder reader " + fullPath,
                SerialNumber = BitConverter.ToString(hash, 0, 4).Replace("-", ""),
                Id = new Guid(hash)
            };
        }

        /// <summary>
        /// The priority is ignored, and opening only starts a 100 ms folder poll, whereas the real
        /// SDK opens the USB device with that priority.
        /// </summary>
        public Constants.ResultCode Open(Constants.CapturePriority priority)
        {
            if (!Directory.Exists(_folder)) return Constants.ResultCode.DP_DEVICE_FAILURE;
            if (_watchTimer == null) _watchTimer = new Timer(Watch, null, 100, 100);
            return Constants.ResultCode.DP_SUCCESS;
        }

        public Constants.ResultCode GetStatus()
        {
            return Directory.Exists(_folder) ? Constants.ResultCode.DP_SUCCESS : Constants.ResultCode.DP_DEVICE_FAILURE;
        }

        /// <summary>
        /// Only checks that the folder exists, whereas the real SDK calibrates the device.
        /// </summary>
        public Constants.ResultCode Calibrate() => GetStatus();

        /// <summary>
        /// Format, processing and resolution are ignored; arming only lets the next poll take an
        /// image, and no capture is started on a device as in the real SDK.
        /// </summary>
        public Constants.ResultCode CaptureAsync(Constants.Formats.Fid format, Constants.CaptureProcessing processing, int resolution)
        {
            if (_watchTimer == null || !Directory.Exists(_folder)) return Constants.ResultCode.DP_DEVICE_FAILURE;
            _armed = true;
            return Constants.ResultCode.DP_SUCCESS;
        }

        public Constants.ResultCode CancelCapture()
        {
            _armed = false;
            return Constants.ResultCode.DP_SUCCESS;
        }

        // Takes the oldest *.pgm once its size stays the same over two ticks (so a file still
        // being copied is not read half-way), deletes it and raises On_Captured once.
        private void Watch(object state)
        {
            if (Interlocked.Exchange(ref _watching, 1) == 1) return;
            try
            {
                if (!_armed || !Directory.Exists(_folder)) return;
                var file = new DirectoryInfo(_folder).GetFiles("*.pgm").OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name).FirstOrDefault();
                if (file == null) return;
                if (file.FullName != _pendingFile || file.Length != _pendingSize)
                {
                    _pendingFile = file.FullName;
                    _pendingSize = file.Length;
                    return;
                }
                _pendingFile = null;
                _pendingSize = -1;

                byte[] bytes = File.ReadAllBytes(file.FullName);
                File.Delete(file.FullName);
                Fid fid = Fid.FromPgm(bytes);
                _armed = false;
                On_Captured?.Invoke(fid != null
                    ? new CaptureResult { ResultCode = Constants.ResultCode.DP_SUCCESS, Quality = Constants.CaptureQuality.DP_QUALITY_GOOD, Data = fid }
                    : new CaptureResult { ResultCode = Constants.ResultCode.DP_FAILURE, Quality = Constants.CaptureQuality.DP_QUALITY_NO_FINGER });
            }
            catch (IOException)
            {
                // The file is still being written or was taken away: try again on the next tick.
            }
            finally
            {
                Interlocked.Exchange(ref _watching, 0);
            }
        }

        public void Dispose()
        {
            _armed = false;
            _watchTimer?.Dispose();
            _watchTimer = null;
        }
    }
}
