/*
 * Keeps one DPUruNet reader open and capturing, and turns each successful capture into a
 * FingerprintCapturedEventArgs with a PNG image, an ANSI template and a quality score. A
 * one-second timer polls for readers. While connected, it only checks the reader's status;
 * otherwise it opens the first matching reader and starts asynchronous capture. Each capture
 * result arrives in OnCaptured, which raises the event and re-arms capture, or tears the reader
 * down on a device failure so the next poll can reconnect. _lock serializes polling, teardown and
 * disposal, and _isPolling keeps timer callbacks from overlapping.
 */
using System;
using System.Threading;
using DPUruNet;
using SkiaSharp;

namespace LorsaRel.Services
{
    /// <summary>
    /// Maneja la detección automática de lectores y la captura de huellas
    /// Busca el lector cada segundo y se reconecta si se desconecta
    /// </summary>
    public class FingerprintScanner : IDisposable
    {
        /// <summary>
        /// The open reader. It is assigned and cleared only under _lock, and it is null while
        /// disconnected.
        /// </summary>
        private Reader? _currentReader;
        /// <summary>
        /// Name of the first reader opened. It is kept after a disconnection, so later connections
        /// only accept a reader with that same name.
        /// </summary>
        private string? _targetName;
        private readonly object _lock = new object();
        private volatile bool _isDisposing;
        /// <summary>
        /// A 0/1 flag swapped with Interlocked. A tick that fires while the previous one is still
        /// running returns at once instead of waiting on the lock.
        /// </summary>
        private int _isPolling;
        private readonly Timer _pollTimer;

        public event EventHandler<FingerprintCapturedEventArgs>? OnFingerprintCaptured;
        public event EventHandler<string>? OnStatusChanged;
        public event EventHandler<string>? OnError;

        public bool IsInitialized { get; private set; }
        public bool ProcessCheckIns { get; set; } = true;

        public string ReaderName => _currentReader?.Description.Name ?? "Ninguno";
        public string ReaderSerialNumber => _currentReader?.Description.SerialNumber ?? "N/A";
        public string ReaderID => _currentReader?.Description.Id.ToString() ?? "N/A";

        public FingerprintScanner()
        {
            // A due time of zero makes the first poll happen immediately, followed by one poll
            // every second.
            _pollTimer = new Timer(PollForDevice, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }

        private void PollForDevice(object? state)
        {
            if (_isDisposing || Interlocked.Exchange(ref _isPolling, 1) == 1) return;

            ReaderCollection? readers = null;
            try
            {
                lock (_lock)
                {
                    // The reader list is fetched on every tick, even while connected. The finally
                    // block disposes every entry except the reader in use.
                    readers = ReaderCollection.GetReaders();

                    // Conectado: solo se comprueba que siga respondiendo; la reconexión ocurre en el siguiente ciclo
                    if (IsInitialized && _currentReader != null)
                    {
                        // A failed status check tears the reader down here, and the next tick,
                        // about a second later, searches for it again.
                        if (_currentReader.GetStatus() != Constants.ResultCode.DP_SUCCESS)
                            HandleDisconnection();
                        return;
                    }

                    // El primer lector encontrado queda como objetivo; luego solo se reconecta a uno del mismo nombre
                    Reader? device = null;
                    foreach (Reader r in readers)
                    {
                        // With no target yet, the first reader listed wins. Example: with readers
                        // "A" and "B", A is chosen; if A is unplugged, B is ignored until a reader
                        // named "A" is listed again.
                        if (_targetName == null || r.Description.Name == _targetName)
                        {
                            device = r;
                            break;
                        }
                    }
                    if (device == null) return;
                    _targetName = device.Description.Name;

                    // The reader is kept only if the exclusive open and the status check both
                    // succeed. Otherwise it is not stored, the finally block disposes it, and the
                    // next tick retries.
                    if (device.Open(Constants.CapturePriority.DP_PRIORITY_EXCLUSIVE) == Constants.ResultCode.DP_SUCCESS &&
                        device.GetStatus() == Constants.ResultCode.DP_SUCCESS)
                    {
                        _currentReader = device;
                        IsInitialized = true;
                        // The handler is attached before the first CaptureAsync call, so capture
                        // results from the start reach OnCaptured.
                        _currentReader.On_Captured += OnCaptured;
                        // Captures in the ANSI image format with default processing, at the first
                        // resolution the reader reports.
                        _currentReader.CaptureAsync(Constants.Formats.Fid.ANSI,
                            Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
                            _currentReader.Capabilities.Resolutions[0]);
                        OnStatusChanged?.Invoke(this, "Lector conectado: " + ReaderName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Un error nunca detiene el ciclo de búsqueda
                HandleDisconnection();
                // The timer is left running, so after an error the next tick simply tries again.
                OnError?.Invoke(this, ex.Message);
            }
            finally
            {
                // Se liberan todos los lectores de la lista salvo el que está en uso
                if (readers != null)
                {
                    foreach (Reader r in readers)
                    {
                        // The comparison is by reference, so the reader just opened or still in
                        // use stays alive.
                        if (r != _currentReader)
                        {
                            try { r.Dispose(); } catch { }
                        }
                    }
                }
                // Reset in finally, so the early returns inside the lock also release the flag.
                Interlocked.Exchange(ref _isPolling, 0);
            }
        }

        private void HandleDisconnection()
        {
            // "Lector desconectado" is raised only on the change from connected to disconnected,
            // so repeated calls while already disconnected stay silent.
            bool wasInitialized = IsInitialized;
            IsInitialized = false;
            if (_currentReader != null)
            {
                try
                {
                    // Cancel, detach and dispose may fail on a reader that is already gone, so
                    // their errors are ignored and the reference is cleared regardless.
                    _currentReader.CancelCapture();
                    _currentReader.On_Captured -= OnCaptured;
                    _currentReader.Dispose();
                }
                catch { }
                _currentReader = null;
            }
            if (wasInitialized)
                OnStatusChanged?.Invoke(this, "Lector desconectado");
        }

        private void RestartCapture()
        {
            if (_currentReader == null || _isDisposing) return;
            try
            {
                _currentReader.CaptureAsync(Constants.Formats.Fid.ANSI,
                    Constants.CaptureProcessing.DP_IMG_PROC_DEFAULT,
                    _currentReader.Capabilities.Resolutions[0]);
            }
            catch { }
        }

        private void OnCaptured(CaptureResult captureResult)
        {
            if (_isDisposing) return;

            try
            {
                // A missing result or any code other than success ends here without raising
                // OnFingerprintCaptured.
                if (captureResult?.Data == null || captureResult.ResultCode != Constants.ResultCode.DP_SUCCESS)
                {
                    // Estos códigos indican que el lector ya no está: el ciclo de búsqueda se encarga de reconectar
                    if (captureResult?.ResultCode == Constants.ResultCode.DP_DEVICE_FAILURE ||
                        captureResult?.ResultCode == Constants.ResultCode.DP_INVALID_DEVICE)
                    {
                        // Teardown takes _lock so it cannot interleave with a poll that is using
                        // the same reader.
                        lock (_lock) HandleDisconnection();
                        return;
                    }
                    // A canceled capture is not re-armed, since HandleDisconnection cancels
                    // capture before disposing the reader. Any other failure, such as a timeout,
                    // starts a new capture.
                    if (captureResult?.Quality != Constants.CaptureQuality.DP_QUALITY_CANCELED)
                        RestartCapture();
                    return;
                }

                // Subscribers run before capture is re-armed, so a slow handler delays the next
                // capture.
                ProcessCapture(captureResult);
                RestartCapture();
            }
            catch (Exception ex)
            {
                Logger.Error("Error processing capture", ex);
            }
        }

        private void ProcessCapture(CaptureResult captureResult)
        {
            Fid.Fiv? view = null;
            // Uses the first view that has pixels and positive dimensions. If there is none, no
            // event is raised.
            foreach (var v in captureResult.Data.Views)
            {
                if (v.RawImage != null && v.Width > 0 && v.Height > 0)
                {
                    view = v;
                    break;
                }
            }
            if (view == null) return;

            OnFingerprintCaptured?.Invoke(this, new FingerprintCapturedEventArgs
            {
                ImageData = ConvertToPngBase64(view.RawImage, view.Width, view.Height),
                TemplateData = ExtractTemplate(captureResult.Data),
                Width = view.Width,
                Height = view.Height,
                Quality = CalculateQuality(captureResult.Quality, view.RawImage)
            });
        }

        /// <summary>
        /// Cada píxel gris de 8 bits se copia tal cual en un bitmap Gray8 y se codifica como PNG
        /// </summary>
        private static string ConvertToPngBase64(byte[] pixels, int width, int height)
        {
            using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Gray8, SKAlphaType.Opaque));
            // The copy is capped at width*height bytes, so a larger raw buffer cannot write past
            // the bitmap, and a shorter one fills only the leading pixels.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), Math.Min(pixels.Length, width * height));
            // PNG is lossless, so the quality value of 100 does not change the pixels.
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return Convert.ToBase64String(data.ToArray());
        }

        private static string ExtractTemplate(Fid fid)
        {
            try
            {
                // Template en formato ANSI
                var result = FeatureExtraction.CreateFmdFromFid(fid, Constants.Formats.Fmd.ANSI);
                if (result.ResultCode == Constants.ResultCode.DP_SUCCESS && result.Data?.Bytes != null)
                    return Convert.ToBase64String(result.Data.Bytes);
            }
            catch { }
            // Sin template el evento se envía igual, solo con la imagen
            return "";
        }

        /// <summary>
        /// Calidad estimada por el contraste (desviación estándar) de la imagen: 20 o menos da 0,
        /// 70 o más da 100; una captura GOOD del lector no baja de 75
        /// </summary>
        private static int CalculateQuality(Constants.CaptureQuality uruQuality, byte[] rawImage)
        {
            // A timed-out or canceled capture scores 0 without analysing the pixels.
            if (uruQuality == Constants.CaptureQuality.DP_QUALITY_TIMED_OUT ||
                uruQuality == Constants.CaptureQuality.DP_QUALITY_CANCELED)
                return 0;

            double mean = 0;
            foreach (var b in rawImage) mean += b;
            mean /= rawImage.Length;
            double variance = 0;
            foreach (var b in rawImage) variance += (b - mean) * (b - mean);
            var stdDev = Math.Sqrt(variance / rawImage.Length);

            // Examples: a standard deviation of 45 gives (45-20)*2 = 50; 15 gives -10, clamped to
            // 0; 80 gives 120, clamped to 100. A GOOD capture scoring 50 is raised to 75.
            int estimatedQuality = (int)Math.Min(100, Math.Max(0, (stdDev - 20) * 2));
            if (uruQuality == Constants.CaptureQuality.DP_QUALITY_GOOD)
                estimatedQuality = Math.Max(estimatedQuality, 75);
            return estimatedQuality;
        }

        // Compatibilidad con el código de las páginas: la conexión y la captura son automáticas
        public bool Initialize() => true;
        public bool StartScanning() => true;

        public void Dispose()
        {
            // The flag is set first so callbacks and ticks already in progress return early.
            // Taking _lock lets a poll that is running finish before its reader is closed.
            _isDisposing = true;
            _pollTimer.Dispose();
            lock (_lock)
            {
                HandleDisconnection();
            }
        }
    }
}
