using Microsoft.Maui.Controls;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using LorsaRel.Services;

namespace LorsaRel.Pages;

public partial class MainPage
{
    /// <summary>
    /// Cancels the pending reset and summary timers.
    /// </summary>
    private void CancelAllPendingTimers()
    {
        _resetCts?.Cancel();
        _summaryDelayCts?.Cancel();
    }

    /// <summary>
    /// Start reset timer after showing result
    /// </summary>
    private void StartResetTimer()
    {
        _resetCts?.Cancel();
        _resetCts = new System.Threading.CancellationTokenSource();
        var cancelToken = _resetCts.Token;

        Task.Delay(2500, cancelToken).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Hide result/member panels
                ResultPanel.IsVisible = false;
                LoadingPanel.IsVisible = false;
                MemberStack.IsVisible = false;
                
                // Clear all labels
                ResultLabel.Text = "";
                ReasonLabel.Text = "";
                MemberNameLabel.Text = "";
                MemberDenialReasonLabel.Text = "";
                MemberDenialReasonLabel.IsVisible = false;
                StatusLabel.Text = "";
                IdentifyingLabel.Text = "";
                StatusLabel.IsVisible = false;
                
                // Reset to idle state: blue fingerprint with slow pulse
                FingerprintIcon.IsVisible = true;
                SetInstructionText("Escanee su huella", Color.FromRgb(172, 172, 172));
                _isRedIcon = false;
                FingerprintIcon.Source = _blueFingerprintIcon;
                UpdateTextPosition();
                // Reset pulse animation
                _pulseTime = -MathF.PI / 2;
                FingerprintIcon.Opacity = 1.0;
                FingerprintIcon.Scale = 0.95f;
            });
        }, cancelToken);
    }

    private async void ShowSummaryScreen(BackendResponse response, ImageSource? preloadedMemberImage = null, CancellationToken cancelToken = default)
    {
        try
        {
            Services.MonitorService.ActivateWindow(this.GetParentWindow());
            var summaryPage = new SummaryPage(response, preloadedMemberImage);
            await Navigation.PushModalAsync(summaryPage);

            _ = Task.Delay(5000, cancelToken).ContinueWith(async t =>
            {
                if (t.IsCanceled) return;
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    if (Navigation.ModalStack.Count > 0)
                        await Navigation.PopModalAsync();
                    
                    // Force complete reset to idle state (like fingerprint reader after summary/denial screen)
                    ResetToIdleState();
                });
            }, cancelToken);
        }
        catch (Exception ex)
        {
            Logger.Error($"Error showing summary screen: {ex.Message}");
            ResetToIdleState();
        }
    }

    /// <summary>
    /// Resets the UI to idle state (like fingerprint reader after summary/denial screen)
    /// </summary>
    private void ResetToIdleState()
    {
        // Hide member/result panels
        ResultPanel.IsVisible = false;
        LoadingPanel.IsVisible = false;
        MemberStack.IsVisible = false;
        StatusLabel.IsVisible = false;
        
        // Clear all labels
        ResultLabel.Text = "";
        ReasonLabel.Text = "";
        MemberNameLabel.Text = "";
        MemberDenialReasonLabel.Text = "";
        MemberDenialReasonLabel.IsVisible = false;
        StatusLabel.Text = "";
        IdentifyingLabel.Text = "";
        
        // Reset to idle state: blue fingerprint in center with instruction text
        FingerprintIcon.IsVisible = true;
        SetInstructionText("Escanee su huella", Color.FromRgb(172, 172, 172));
        _isRedIcon = false;
        FingerprintIcon.Source = _blueFingerprintIcon;
        UpdateTextPosition();
        // Reset pulse animation
        _pulseTime = -MathF.PI / 2;
        FingerprintIcon.Opacity = 1.0;
        FingerprintIcon.Scale = 0.95f;
    }

    /// <summary>
    /// Display access result and trigger appropriate action
    /// </summary>
    private void DisplayResult(BackendResponse response)
    {
        // Hide loading panel first
        LoadingPanel.IsVisible = false;
        
        // Hide member stack first
        MemberStack.IsVisible = false;
        
        // Hide result panel first - will be shown only for non-member cases
        ResultPanel.IsVisible = false;
        
        // Hide fingerprint icon initially - will be shown only for specific cases
        FingerprintIcon.IsVisible = false;
        
        // Hide all status labels initially
        StatusLabel.IsVisible = false;
        
        // Reset opacity to full (no glass effect) if MemberImage exists
        if (MemberImage != null)
            MemberImage.Opacity = 1.0;
        
        // Clear all labels
        ResultLabel.Text = "";
        ReasonLabel.Text = "";
        MemberNameLabel.Text = "";
        MemberDenialReasonLabel.Text = "";
        MemberDenialReasonLabel.IsVisible = false;
        SetInstructionText("", Color.FromRgb(172, 172, 172));
        StatusLabel.Text = "";

        var memberImageUrl = response.MemberImageUrl ?? ExtractMemberImageUrl(response);
        var extractedMemberName = response.MemberName;
        var friendlyMessage = GetFriendlyMessage(response);

        var message = response.Message ?? "";

        // Check for fingerprint not recognized first (message may have different casing)
        if (response.ErrorType == "fingerprint-not-recognized" ||
            message.IndexOf("not recognized", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            SetInstructionText("Huella no reconocida", _errorRed);
            _isRedIcon = true;
            FingerprintIcon.IsVisible = true;
            // Set immediately to avoid red-then-blue flash (async images can race)
            if (_redFingerprintIcon != null && _redFingerprintIcon != _blueFingerprintIcon)
            {
                FingerprintIcon.Source = _redFingerprintIcon;
                Logger.Info("Set fingerprint icon to RED (blue replaced with red)");
            }
            else
            {
                Logger.Warn("Red fingerprint icon not available, using blue");
                FingerprintIcon.Source = _blueFingerprintIcon;
            }
            // Reset pulse animation
            _pulseTime = -MathF.PI / 2;
            FingerprintIcon.Opacity = 1.0;
            FingerprintIcon.Scale = 0.95f;
            ResultPanel.IsVisible = false;
            // Update IconTextStack position after setting text
            UpdateTextPosition();
            
            // Play denied sound (can run in parallel)
            PlaySound(_deniedSoundPath);
            
            StartResetTimer();
        }
        else if (response.AccessGranted)
        {
            // ========== ACCESS GRANTED ==========
            // Hide left labels and show the identifying state
            IconTextStack.IsVisible = false;
            LoadingPanel.IsVisible = true;
            IdentifyingLabel.Text = "Identificando...";
            IdentifyingLabel.TextColor = _primaryBlue;
            MemberStack.IsVisible = false;
            MemberInstructionLabel.Text = "Acceso permitido";
            MemberInstructionLabel.TextColor = Color.FromRgb(100, 100, 100);
            MemberInstructionLabel.FontFamily = "ManropeRegular";
            MemberFrame.Stroke = new SolidColorBrush(_successGreen);
            ResultPanel.IsVisible = false;
            MemberNameLabel.Text = !string.IsNullOrEmpty(extractedMemberName) ? extractedMemberName : "Usuario identificado";
            MemberNameLabel.TextColor = _successGreen;
            MemberDenialReasonLabel.IsVisible = false;
            _memberPulseTime = 0f;

            // Load member image async, then schedule the summary
            if (!string.IsNullOrEmpty(memberImageUrl))
            {
                LoadMemberImageAsync(memberImageUrl, OnGrantedMemberImageLoaded);
            }
            else
            {
                LoadDefaultMemberImage(OnGrantedMemberImageLoaded);
            }
        }
        else if (!string.IsNullOrEmpty(extractedMemberName))
        {
            // ========== MEMBER FOUND BUT ACCESS DENIED ==========
            // Hide left labels, icon, and loading
            IconTextStack.IsVisible = false;
            LoadingPanel.IsVisible = false;
            
            // Show member stack
            MemberStack.IsVisible = true;
            MemberImageLoadingIndicator.IsVisible = true;
            MemberImage.IsVisible = false;
            ResultPanel.IsVisible = false;
            
            // Set labels - "Acceso denegado" is the main instruction above member name
            MemberInstructionLabel.Text = "Acceso denegado";
            MemberInstructionLabel.TextColor = Color.FromRgb(100, 100, 100);
            MemberInstructionLabel.FontFamily = "ManropeRegular";
            
            // Red frame border for denied access
            MemberFrame.Stroke = new SolidColorBrush(_errorRed);
            
            MemberNameLabel.Text = extractedMemberName;
            MemberNameLabel.TextColor = _errorRed;
            MemberDenialReasonLabel.Text = friendlyMessage;
            MemberDenialReasonLabel.TextColor = Color.FromRgb(172, 172, 172);
            MemberDenialReasonLabel.IsVisible = true;
            
            // Start pulse animation for icon
            _memberPulseTime = 0f;
            
            // Play denied sound (parallel)
            PlaySound(_deniedSoundPath);

            // Load member image async and keep loading state until ready
            if (!string.IsNullOrEmpty(memberImageUrl))
            {
                LoadMemberImageAsync(memberImageUrl, () => StartResetTimer());
            }
            else
            {
                LoadDefaultMemberImage(() => StartResetTimer());
            }
        }
        else
        {
            SetInstructionText("Acceso denegado", _errorRed);
            ResultPanel.IsVisible = false;
            // Update IconTextStack position after setting text
            UpdateTextPosition();
            // Play denied sound (parallel)
            PlaySound(_deniedSoundPath);
            StartResetTimer();
        }

        void OnGrantedMemberImageLoaded()
        {
            // Schedule summary after the member image is shown
            _summaryDelayCts?.Cancel();
            _summaryDelayCts = new System.Threading.CancellationTokenSource();
            var summaryCancel = _summaryDelayCts.Token;
            ImageSource? resolvedMemberImage = MemberImage.Source;
            Task.Delay(3000, summaryCancel).ContinueWith(t =>
            {
                if (t.IsCanceled)
                    return;
                MainThread.BeginInvokeOnMainThread(() => ShowSummaryScreen(response, resolvedMemberImage, summaryCancel));
            }, summaryCancel);
        }
    }

    private string? ExtractMemberImageUrl(BackendResponse response)
    {
        // This is a fallback - in practice, memberImageUrl should come from the top level
        return null;
    }

    private string GetFriendlyMessage(BackendResponse response)
    {
        // errorType comes directly from backend - use it as source of truth
        var errorType = response.ErrorType?.ToLowerInvariant() ?? "";
        var message = response.Message ?? "";

        // Use errorType from backend to determine friendly message
        if (errorType == "fingerprint-not-recognized" || 
            message.IndexOf("not recognized", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Huella no reconocida";
        }
        if (errorType == "expired-inactive-membership" || 
            message.IndexOf("membresía", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Membresía vencida o inactiva";
        }
        if (errorType == "outside-schedule" || 
            message.IndexOf("horario", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Fuera del horario permitido";
        }
        if (errorType == "service-unavailable" || 
            message.IndexOf("matching service unavailable", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return "Servicio de huellas no disponible";
        }
        
        if (string.IsNullOrEmpty(response.Message))
            return "Acceso denegado";

        return response.Message;
    }

    /// <summary>
    /// Appends a width parameter to the image URL so the server can return a smaller image.
    /// </summary>
    private static string BuildResizeUrl(string url, int maxWidth)
    {
        if (maxWidth <= 0)
            return url;

        var separator = url.Contains('?') ? "&" : "?";
        return $"{url}{separator}w={maxWidth}";
    }

    /// <summary>
    /// Tries the resized URL first; falls back to the original URL on failure or empty content.
    /// </summary>
    private static async Task<byte[]> TryDownloadImageBytes(HttpClient client, string tryUrl, string fallbackUrl)
    {
        try
        {
            using (var resp = await client.GetAsync(tryUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                if (resp.IsSuccessStatusCode)
                {
                    var bytes = await resp.Content.ReadAsByteArrayAsync();
                    if (bytes != null && bytes.Length != 0)
                        return bytes;
                }
            }
        }
        catch
        {
        }

        return await client.GetByteArrayAsync(fallbackUrl);
    }

    /// <summary>
    /// Shared HttpClient for member images (no proxy, gzip/deflate, 12s timeout).
    /// </summary>
    private static HttpClient GetImageHttpClient()
    {
        lock (_imageHttpClientLock)
        {
            if (_imageHttpClient != null)
                return _imageHttpClient;

            var client = new HttpClient(new HttpClientHandler
            {
                UseProxy = false,
                Proxy = null,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            client.Timeout = TimeSpan.FromSeconds(12);
            _imageHttpClient = client;
            _imageHttpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
            return _imageHttpClient;
        }
    }
    
    /// <summary>
    /// Load member image from URL and display it (downloads once, caches bytes in memory)
    /// </summary>
    private async void LoadMemberImageAsync(string url, Action? onLoaded = null)
    {
        try
        {
            var startTime = DateTime.UtcNow;
            byte[]? imageBytes = null;

            lock (_imageCacheLock)
            {
                if (_imageCache.TryGetValue(url, out var cachedBytes))
                {
                    imageBytes = cachedBytes;
                    Logger.Info($"Image served from cache ({cachedBytes.Length} bytes)");
                }
            }

            if (imageBytes == null)
            {
                var httpClient = GetImageHttpClient();
                var resizedUrl = BuildResizeUrl(url, MemberImageMaxWidth);
                imageBytes = await TryDownloadImageBytes(httpClient, resizedUrl, url);

                var downloadTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
                Logger.Info($"Image downloaded in {downloadTime:F0}ms, size: {imageBytes.Length} bytes");

                lock (_imageCacheLock)
                {
                    if (!_imageCache.ContainsKey(url))
                    {
                        while (_imageCache.Count >= MaxImageCacheEntries)
                        {
                            var firstKey = _imageCache.Keys.First();
                            _imageCache.Remove(firstKey);
                        }
                        _imageCache[url] = imageBytes;
                    }
                }
            }

            var copy = (byte[])imageBytes.Clone();
            var imageSource = ImageSource.FromStream(() => new MemoryStream(copy));
            MainThread.BeginInvokeOnMainThread(() =>
            {
                MemberImage.Source = null;
                MemberImage.Opacity = 1.0;
                MemberImage.Source = imageSource;
                MemberImageLoadingIndicator.IsVisible = false;
                MemberImage.IsVisible = true;
                onLoaded?.Invoke();
                var displayTime = (DateTime.UtcNow - startTime).TotalMilliseconds;
                Logger.Info($"Image displayed in {displayTime:F0}ms");
            });
        }
        catch (Exception ex)
        {
            Logger.Warn($"No se pudo cargar la imagen del miembro: {ex.Message}");
            // Fallback to default image
            LoadDefaultMemberImage(onLoaded);
        }
    }
    
    /// <summary>
    /// Load default member image (opendoor_nouser.jpg if exists, otherwise from Resources/Images)
    /// </summary>
    private void LoadDefaultMemberImage(Action? onLoaded = null)
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                var defaultImageSource = GetDefaultMemberImageSource();
                if (defaultImageSource != null)
                {
                    MemberImage.Source = null;
                    MemberImage.Source = defaultImageSource;
                }

                MemberImageLoadingIndicator.IsVisible = false;
                MemberImage.IsVisible = true;
                onLoaded?.Invoke();
            });
        }
        catch (Exception ex)
        {
            Logger.Error($"Error loading default member image: {ex.Message}");
            onLoaded?.Invoke();
        }
    }

    /// <summary>
    /// Default member image: opendoor_nouser.jpg beside the app if it exists, otherwise member.svg
    /// </summary>
    private static ImageSource? GetDefaultMemberImageSource()
    {
        var customImage = Path.Combine(AppContext.BaseDirectory, "opendoor_nouser.jpg");
        return File.Exists(customImage) ? ImageSource.FromFile(customImage) : SvgImageLoader.LoadSvg("member.svg");
    }

    /// <summary>
    /// Sets the instruction text on the member stack when visible, otherwise on the icon text stack.
    /// </summary>
    private void SetInstructionText(string text, Color color)
    {
        if (MemberStack.IsVisible)
        {
            MemberInstructionLabel.Text = text;
            MemberInstructionLabel.TextColor = color;
            if (IconTextStack != null)
                IconTextStack.IsVisible = false;
        }
        else
        {
            var stackLabel = IconTextStack?.Children.OfType<Label>().FirstOrDefault();
            if (stackLabel != null)
            {
                stackLabel.Text = text;
                stackLabel.TextColor = color;
            }
            MemberInstructionLabel.Text = "";
        }
    }
    
    /// <summary>
    /// Shows IconTextStack only when the member stack is hidden.
    /// </summary>
    private void UpdateTextPosition()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (MemberStack.IsVisible)
            {
                IconTextStack.IsVisible = false;
            }
            else
            {
                IconTextStack.IsVisible = true;
            }
        });
    }

    /// <summary>
    /// Find the actual sound file location (may be in different paths depending on deployment)
    /// </summary>
    private string? FindSoundFile(string baseDir, string fileName)
    {
        // Option 1: Direct in sounds folder
        var path1 = Path.Combine(baseDir, "sounds", fileName);
        if (File.Exists(path1)) 
        {
            Logger.Info($"Found sound file at: {path1}");
            return path1;
        }
        
        // Option 2: In Resources/Raw (for MAUI apps)
        var path2 = Path.Combine(baseDir, "Resources", "Raw", "sounds", fileName);
        if (File.Exists(path2)) 
        {
            Logger.Info($"Found sound file at: {path2}");
            return path2;
        }
        
        // Option 3: In Resources
        var path3 = Path.Combine(baseDir, "Resources", "sounds", fileName);
        if (File.Exists(path3)) 
        {
            Logger.Info($"Found sound file at: {path3}");
            return path3;
        }
        
        // Option 4: Parent directory sounds folder
        var path4 = Path.Combine(Path.GetDirectoryName(baseDir) ?? "", "sounds", fileName);
        if (File.Exists(path4)) 
        {
            Logger.Info($"Found sound file at: {path4}");
            return path4;
        }
        
        // Option 5: Parent directory Resources/Raw/sounds
        var path5 = Path.Combine(Path.GetDirectoryName(baseDir) ?? "", "Resources", "Raw", "sounds", fileName);
        if (File.Exists(path5)) 
        {
            Logger.Info($"Found sound file at: {path5}");
            return path5;
        }
        
        Logger.Warn($"Sound file not found: {fileName}. Tried paths: {path1}, {path2}, {path3}, {path4}, {path5}");
        return null;
    }

    /// <summary>
    /// Ensures sound files are not marked as read-only and have proper permissions.
    /// This helps prevent PlatformNotSupportedException on Windows ARM64.
    /// </summary>
    private void EnsureSoundFilesAccessible()
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var soundFiles = new[]
            {
                Path.Combine(baseDir, "sounds", "success.mp3"),
                Path.Combine(baseDir, "sounds", "denied.mp3"),
                Path.Combine(baseDir, "Resources", "Raw", "sounds", "success.mp3"),
                Path.Combine(baseDir, "Resources", "Raw", "sounds", "denied.mp3")
            };

            foreach (var soundFile in soundFiles)
            {
                if (File.Exists(soundFile))
                {
                    try
                    {
                        var fileInfo = new FileInfo(soundFile);
                        
                        // Remove read-only attribute if set
                        if (fileInfo.IsReadOnly)
                        {
                            fileInfo.IsReadOnly = false;
                            Logger.Info($"Removed read-only attribute from: {soundFile}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn($"Could not check/update attributes for {soundFile}: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Warn($"Error ensuring sound files are accessible: {ex.Message}");
        }
    }

    /// <summary>
    /// Play sound file (fire and forget - doesn't block UI)
    /// MP3 files only. If MP3 file not found, logs error and skips (doesn't block).
    /// </summary>
    private async void PlaySound(string soundPath)
    {
        // Run in background - don't block UI
        await Task.Run(() =>
        {
            try
            {
                if (string.IsNullOrEmpty(soundPath))
                {
                    Logger.Error("Sound path is null or empty - skipping sound playback");
                    return;
                }

                if (!File.Exists(soundPath))
                {
                    Logger.Error($"MP3 file: {soundPath} not found - skipping sound playback");
                    return;
                }

                Logger.Info($"Playing sound: {soundPath}");

                // Ensure file is not read-only (can cause PlatformNotSupportedException on Windows ARM64)
                try
                {
                    var fileInfo = new FileInfo(soundPath);
                    if (fileInfo.IsReadOnly)
                    {
                        fileInfo.IsReadOnly = false;
                        Logger.Info($"Removed read-only attribute from sound file: {soundPath}");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Could not check/update file attributes for {soundPath}: {ex.Message}");
                }

#if WINDOWS
                // Use WMPLib.WindowsMediaPlayer for non-blocking playback
                try
                {
                    // Create new player instance per play to avoid SDK issues with multiple plays
                    var player = new WMPLib.WindowsMediaPlayer();
                    player.settings.volume = 90; // Set volume to 90%
                    player.URL = soundPath;
                    player.controls.play();
                    Logger.Info("Sound playback started successfully");
                    // Player will be garbage collected when playback completes
                }
                catch (UnauthorizedAccessException ex)
                {
                    Logger.Error($"Access denied when playing sound {soundPath}: {ex.Message}", ex);
                }
                catch (PlatformNotSupportedException ex)
                {
                    Logger.Error($"Platform not supported for {soundPath}: {ex.Message}", ex);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Failed to play sound {soundPath}: {ex.GetType().Name} - {ex.Message}", ex);
                    // Don't throw - sound failure shouldn't break the app
                }
#else
                Logger.Warn($"Sound playback not implemented for this platform");
#endif
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to play sound {soundPath}: {ex.Message}", ex);
                // Don't throw - sound failure shouldn't break the app
            }
        });
    }
}
