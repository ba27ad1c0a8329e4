/*
 * Finds a fingerprint reader, keeps it connected and turns each capture into data for
 * OnFingerprintCaptured. A one-second timer runs PollForDevice, which under _lock lists the
 * readers, then either checks the one in use or opens one exclusively and starts asynchronous
 * capture. A failed status check or a device error drops the reader, so a later tick reopens it.
 * Each result the reader raises goes through OnCaptured, which builds a grey PNG as Base64, an
 * ANSI template as Base64 and a quality estimate from 0 to 100, raises the event, then restarts
 * capture. Dispose sets _isDisposing before it stops the timer and releases the reader, and both
 * ticks and callbacks check that flag.
 */
using System;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Threading;
using DPUruNet;
using Timer = System.Threading.Timer;

namespace MonitorApp
{
    /// <summary>
    /// Maneja la detección automática de lectores y la captura de huellas
    /// Busca el lector cada segundo y se reconecta si se desconecta
    /// </summary>
    public class FingerprintScanner : IDisposable
    {
        /// <summary>
        /// The reader that is opened exclusively and capturing; PollForDevice sets it only while
        /// holding _lock, and HandleDisconnection and Dispose clear it.
        /// </summary>
        private Reader _currentReader = null;
        /// <summary>
        /// The reader chosen on the first connection; later connections only accept a reader with
        /// the same Description.Name, so plugging in a different reader does not take over.
        /// </summary>
        private Reader _targetDevice = null;
        private readonly object _lock = new object();
        private bool _isDisposing = false;
        /// <summary>
        /// Fires every second on a thread-pool thread, starting immediately; each tick runs
        /// PollForDevice.
        /// </summary>
        private Timer _pollTimer;
        /// <summary>
        /// Set while a tick runs, so a tick that starts before the previous one finishes returns at
        /// once.
        /// </summary>
        private bool _isPolling = false;

        public event EventHandler<FingerprintCapturedEventArgs> OnFingerprintCaptured;
        public event EventHandler<string> OnStatusChanged;
        public event EventHandler<string> OnError;

        public bool IsInitialized { get; private set; } = false;
        public bool IsScanning { get; private set; } = false;
        public bool ProcessCheckIns { get; set; } = true;

        /// <summary>
        /// Reading Description of an unplugged reader can throw; the catch turns that into the same
        /// "Ninguno" returned when there is no reader.
        /// </summary>
        public string ReaderName
        {
            get
            {
                if (_currentReader != null)
                {
                    try
                    {
                        return _currentReader.Description.Name ?? "Desconocido";
                    }
                    catch
                    {
                    }
                }
                return "Ninguno";
            }
        }

        public string ReaderSerialNumber
        {
            get
            {
                if (_currentReader != null)
                {
                    try
                    {
                        return _currentReader.Description.SerialNumber ?? "N/A";
                    }
                    catch
                    {
                    }
                }
                return "N/A";
            }
        }

        public string ReaderID
        {
            get
            {
                if (_currentReader != null)
                {
                    try
                    {
                        return _currentReader.Description.Id.ToString() ?? "N/A";
                    }
                    catch
                    {
                    }
                }
                return "N/A";
            }
        }

        /// <summary>
        /// Polling starts as soon as the object exists, so connection and capture begin without any
        /// call to Initialize or StartScanning.
        /// </summary>
        public FingerprintScanner()
        {
            _pollTimer = new Timer(PollForDevice, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Each tick either checks the current reader or tries to open one, never both. Example:
        /// the reader is unplugged, GetStatus fails, HandleDisconnection clears it; once it is
        /// plugged back in, a later tick finds it by name, opens it and starts capture again.
        /// </summary>
        private void PollForDevice(object state)
        {
            if (_isPolling || _isDisposing) return;
            _isPolling = true;

            ReaderCollection readers = null;
            try
            {
                lock (_lock)
                {
                    // Dispose may have run while this tick waited for the lock
                    if (_isDisposing) return;

                    // 1. Refresh list
                    readers = ReaderCollection.GetReaders();

                    // 2. If initialized, check if it's still there
                    if (IsInitialized && _currentReader != null)
                    {
                        try
                        {
                            var status = _currentReader.GetStatus();
                            if (status != Constants.ResultCode.DP_SUCCESS)
                            {
                                // Likely disconnected
                                HandleDisconnection();
                            }
                        }
                        catch
                        {
                            HandleDisconnection();
                        }
                        return; // Done, we are connected
                    }

                    // 3. If NOT initialized, try to connect
                    if (!IsInitialized && readers != null && readers.Count > 0)
                    {
                        Reader device = null;

                        // Try to select target device if set
                        if (_targetDevice != null)
                        {
                            // Readers are matched by name only; if no listed reader has that name,
                            // device stays null and the tick ends without connecting.
                            string targetName = _targetDevice.Description.Name;
                            foreach (Reader r in readers)
                            {
                                if (r.Description.Name == targetName)
                                {
                                    device = r;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // No target, take first
                            device = readers[0];
                            _targetDevice = device; // Lock onto it
                        }

                        if (device != null)
                        {
                            // This is assigned before Open succeeds. If Open fails, the field is
                            // cleared again so the finally below disposes the unopened reader.
                            _currentReader = device;
                            // Exclusive priority stops other applications from opening the reader
                            // while this one holds it.
                            var result = _currentReader.Open(Constants.CapturePriority.DP_PRIORITY_EXCLUSIVE);
                            if (result == Constants.ResultCode.DP_SUCCESS)
                            {
                                try
                                {
                                    // Throws on device failure or invalid device; the catch below
                                    // turns that into a retry on the next tick.
                                    GetStatus();
                                    IsInitialized = true;

                                    // Auto-start capture on new connection
                                    StartCapture();
                                }
                                catch
                                {
                                    // The reader is still in this tick's list, so clearing the
                                    // field lets the finally block dispose it.
                                    IsInitialized = false;
                                    _currentReader = null;
                                }
                            }
                            else
                            {
                                _currentReader = null;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Catch-all to prevent timer crash
            }
            finally
            {
                // Dispose all readers except the one we are using (if valid)
                if (readers != null)
                {
                    try
                    {
                        // When already connected, _currentReader came from an earlier tick's list,
                        // so every reader in this fresh list is disposed; only the open reader is
                        // kept, found by reference comparison.
                        foreach (Reader r in readers)
                        {
                            if (r != _currentReader)
                            {
                                try { r?.Dispose(); } catch { }
                            }
                        }
                    }
                    catch { }
                }

                // Cleared in finally so that a return inside the lock, or a swallowed error, still
                // lets the next tick run.
                _isPolling = false;
            }
        }

        /// <summary>
        /// Leaves the state that PollForDevice treats as not connected, with IsInitialized false
        /// and no reader, so the next tick reconnects; errors from a reader that is already gone
        /// are ignored.
        /// </summary>
        private void HandleDisconnection()
        {
            IsInitialized = false;
            IsScanning = false;
            // Do NOT clear _targetDevice, so we can reconnect when it comes back
            if (_currentReader != null)
            {
                try
                {
                    _currentReader.CancelCapture();
                    _currentReader.On_Captured -= OnCaptured;
                    // Releases the exclusive open so the device can be opened again
                    _currentReader.Dispose();
                }
                catch { }
                _currentReader = null;
            }
        }

        private void StartCapture()
        {
            if (_currentReader == null || !IsInitialized) return;

            try
            {
                // Subscribed before CaptureAsync so the first result reaches OnCaptured;
                // HandleDisconnection and Dispose remove it, so each new connection subscribes
                // only once.
                _currentReader.On_Captured += OnCaptured;
                // Resolutions[0] is the first resolution the reader reports; the resulting FID is
                // later passed to FeatureExtraction, and its raw views are used to build the
                // bitmap.
                var result = _currentReader.CaptureAsync(
                    Constants.Formats.Fid.ANSI,
                    Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
                    _currentReader.Capabilities.Resolutions[0]
                );

                if (result == Constants.ResultCode.DP_SUCCESS)
                {
                    IsScanning = true;
                }
                else
                {
                    // Not capturing: dropped so the next tick connects again
                    HandleDisconnection();
                }
            }
            catch
            {
                HandleDisconnection();
            }
        }

        /// <summary>
        /// Each CaptureAsync call yields one On_Captured result, so it is called again after each
        /// result to keep the reader listening; its result code is not checked.
        /// </summary>
        private void RestartCapture()
        {
            if (_currentReader == null || _isDisposing) return;
            // Restart silently
            try
            {
                _currentReader.CaptureAsync(
                    Constants.Formats.Fid.ANSI,
                    Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
                    _currentReader.Capabilities.Resolutions[0]
                );
            }
            catch { }
        }

        /// <summary>
        /// The attribute lets catch blocks in this method receive corrupted-state exceptions, such
        /// as AccessViolationException raised from the native driver.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void GetStatus()
        {
            if (_currentReader == null) return;

            Constants.ResultCode result = _currentReader.GetStatus();

            switch (result)
            {
                // A busy device only causes a single 50 ms wait, with no recheck, and connection
                // then proceeds.
                case Constants.ResultCode.DP_DEVICE_BUSY:
                    System.Threading.Thread.Sleep(50);
                    break;
                case Constants.ResultCode.DP_DEVICE_FAILURE:
                    throw new Exception("Device failure");
                case Constants.ResultCode.DP_INVALID_DEVICE:
                    throw new Exception("Invalid device");
                case Constants.ResultCode.DP_SUCCESS:
                    break;
                default:
                    // Any other status code triggers Calibrate and a 100 ms pause; errors from
                    // Calibrate are ignored and connection proceeds.
                    try { _currentReader.Calibrate(); System.Threading.Thread.Sleep(100); } catch { }
                    break;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void OnCaptured(CaptureResult captureResult)
        {
            // _isDisposing is checked first so results that arrive while Dispose runs are ignored.
            if (_isDisposing) return;

            try
            {
                if (captureResult?.Data == null || captureResult.ResultCode != Constants.ResultCode.DP_SUCCESS)
                {
                    // Device failure or an invalid device means the reader is gone, so it is
                    // dropped and PollForDevice reconnects; other failure codes only restart
                    // capture.
                    if (captureResult.ResultCode == Constants.ResultCode.DP_DEVICE_FAILURE ||
                        captureResult.ResultCode == Constants.ResultCode.DP_INVALID_DEVICE)
                    {
                        HandleDisconnection();
                        return;
                    }

                    // Keep capturing unless the capture was cancelled
                    if (captureResult.Quality != Constants.CaptureQuality.DP_QUALITY_CANCELED)
                    {
                        // A cancelled result comes from CancelCapture in HandleDisconnection or
                        // Dispose, where the reader is being released, so capture is not restarted
                        // in that case.
                        RestartCapture();
                    }
                    return;
                }

                // Handlers run synchronously here, so the next capture starts only after every
                // OnFingerprintCaptured subscriber has returned.
                ProcessCapture(captureResult);
                RestartCapture();
            }
            catch (AccessViolationException)
            {
                // An access violation from the native layer is treated as a lost device.
                HandleDisconnection();
            }
            catch
            {
                // Don't crash
            }
        }

        /// <summary>
        /// Builds the image, template and quality from one result. A result with no usable view is
        /// dropped without raising the event, while an empty template string is still passed on.
        /// </summary>
        private void ProcessCapture(CaptureResult captureResult)
        {
            try
            {
                Bitmap bitmap = ConvertCaptureResultToBitmap(captureResult);
                if (bitmap == null) return;

                string templateData = ExtractTemplate(captureResult);
                int quality = CalculateQuality(captureResult);

                string imageData = ConvertBitmapToBase64(bitmap);

                FingerprintCapturedEventArgs eventArgs = new FingerprintCapturedEventArgs
                {
                    ImageData = imageData,
                    TemplateData = templateData,
                    Width = bitmap.Width,
                    Height = bitmap.Height,
                    Quality = quality
                };

                try
                {
                    OnFingerprintCaptured?.Invoke(this, eventArgs);
                }
                finally
                {
                    // The bitmap is disposed after the handlers return; they receive only the
                    // Base64 PNG and its size, never the bitmap itself.
                    bitmap.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error processing capture: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses the first view that has raw pixels and positive dimensions; any later views are
        /// ignored.
        /// </summary>
        private Bitmap ConvertCaptureResultToBitmap(CaptureResult captureResult)
        {
            if (captureResult?.Data == null || captureResult.Data.Views == null)
                return null;

            foreach (var view in captureResult.Data.Views)
            {
                if (view.RawImage != null && view.Width > 0 && view.Height > 0)
                {
                    return CreateBitmap(view.RawImage, view.Width, view.Height);
                }
            }
            return null;
        }

        /// <summary>
        /// Expects one 8-bit grey value per pixel, row after row, and at least width*height bytes,
        /// otherwise Marshal.Copy throws. Each grey byte is written three times to fill a 24-bit
        /// pixel, so the image stays grey.
        /// </summary>
        private Bitmap CreateBitmap(byte[] bytes, int width, int height)
        {
            byte[] rgbBytes = new byte[bytes.Length * 3];
            for (int i = 0; i < bytes.Length; i++)
            {
                rgbBytes[i * 3] = bytes[i];
                rgbBytes[i * 3 + 1] = bytes[i];
                rgbBytes[i * 3 + 2] = bytes[i];
            }

            Bitmap bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(
                new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);

            // Copies one row at a time because Stride is padded to a multiple of four bytes.
            // Example: width 357 needs 1071 bytes per row but Stride is 1072, so a single block
            // copy would shift every row.
            for (int y = 0; y < bitmap.Height; y++)
            {
                IntPtr rowStart = new IntPtr(bitmapData.Scan0.ToInt64() + bitmapData.Stride * y);
                System.Runtime.InteropServices.Marshal.Copy(rgbBytes, y * bitmap.Width * 3, rowStart, bitmap.Width * 3);
            }

            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }

        /// <summary>
        /// Returns the ANSI template bytes as Base64, or an empty string when extraction fails or
        /// throws; BackendClient trims the value and sends it as matchResult.
        /// </summary>
        private string ExtractTemplate(CaptureResult captureResult)
        {
            if (captureResult?.Data == null) return "";
            try
            {
                // Template en formato ANSI
                var result = FeatureExtraction.CreateFmdFromFid(captureResult.Data, Constants.Formats.Fmd.ANSI);
                if (result.ResultCode == Constants.ResultCode.DP_SUCCESS && result.Data?.Bytes != null)
                {
                    return Convert.ToBase64String(result.Data.Bytes);
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// PNG keeps the grey pixels without loss, and Base64 lets the bytes travel in the JSON
        /// string field.
        /// </summary>
        private string ConvertBitmapToBase64(Bitmap bitmap)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// The result is always between 0 and 100. Examples: stdDev 25 gives 10, 45 gives 50, and
        /// 70 or more gives 100; with a GOOD sensor result, a value of 10 is raised to 75. Without
        /// raw pixels it falls back to 85 for GOOD and 60 otherwise.
        /// </summary>
        private int CalculateQuality(CaptureResult captureResult)
        {
            if (captureResult?.Data == null) return 0;
            try
            {
                var uruQuality = captureResult.Quality;

                // Si la captura expiró o fue cancelada
                if (uruQuality == Constants.CaptureQuality.DP_QUALITY_TIMED_OUT ||
                    uruQuality == Constants.CaptureQuality.DP_QUALITY_CANCELED)
                {
                    return 0;
                }

                // Si tiene datos Views, calcular un estimado mejorado basado en contraste, no en el Quality del sensor
                // que a veces reporta "GOOD" (0) pero la imagen es mala.
                var fid = captureResult.Data;
                if (fid != null && fid.Views != null && fid.Views.Count > 0)
                {
                    var rawImage = fid.Views[0].RawImage;
                    if (rawImage != null && rawImage.Length > 0)
                    {
                        // Calcular el contraste (std deviation de los píxeles)
                        double mean = 0;
                        foreach (var b in rawImage) mean += b;
                        mean /= rawImage.Length;

                        double variance = 0;
                        foreach (var b in rawImage) variance += (b - mean) * (b - mean);
                        variance /= rawImage.Length;
                        var stdDev = Math.Sqrt(variance);

                        int estimatedQuality = (int)Math.Min(100, Math.Max(0, (stdDev - 20) * 2)); // stdDev=40 => q=40, stdDev=60 => q=80

                        // Ajustar por el resultado nativo si fue GOOD
                        if (uruQuality == Constants.CaptureQuality.DP_QUALITY_GOOD)
                            estimatedQuality = Math.Max(estimatedQuality, 75);

                        return estimatedQuality;
                    }
                }

                // Fallback basado en el código del Reader
                if (uruQuality == Constants.CaptureQuality.DP_QUALITY_GOOD) return 85;
                return 60;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error calculating quality: {ex.Message}");
                // Puente por si falla el calc de bytes
                return captureResult.Quality == Constants.CaptureQuality.DP_QUALITY_GOOD ? 85 : 60;
            }
        }

        // Dummy methods to maintain compatibility with frontend code
        public bool Initialize() => true;
        public bool StartScanning() => true;
        public void StopScanning() { }

        /// <summary>
        /// _isDisposing is set first so running ticks and capture callbacks return early. The timer
        /// is stopped before the lock is taken, and taking the lock makes Dispose wait for any tick
        /// that is inside it, so the reader is not released while it is being opened.
        /// </summary>
        public void Dispose()
        {
            _isDisposing = true;

            // Stop polling
            _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _pollTimer?.Dispose();

            lock (_lock)
            {
                if (_currentReader != null)
                {
                    // Same release steps as HandleDisconnection, performed under the lock so no
                    // tick can open a reader at the same time.
                    try { _currentReader.CancelCapture(); _currentReader.On_Captured -= OnCaptured; _currentReader.Dispose(); } catch { }
                    _currentReader = null;
                }
            }
        }
    }
}
