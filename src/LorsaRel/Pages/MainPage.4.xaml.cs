using LorsaRel.Models;
using LorsaRel.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Svg.Skia;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;
using LorsaRel.Pages;

using System.Diagnostics;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using System.Security.Cryptography;
using System;
using System.Threading; // For CancellationTokenSource
using Microsoft.UI.Xaml.Media;
using System.Diagnostics.CodeAnalysis;

namespace LorsaRel.Pages;

public partial class MainPage : ContentPage
{
    private static readonly object _imageHttpClientLock = new();
    private static readonly Dictionary<string, byte[]> _imageCache = new();
    private static readonly object _imageCacheLock = new();

    private void OnWindowActivated(object sender, WindowActivatedEventArgs e)
    {
        // Activation can be raised off the UI thread, and navigation and layout calls must run on
        // it. Queuing also lets the window finish activating first.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            try
            {
                if (Navigation.ModalStack.Count > 0)
                {
                    // The pop is not awaited, so ResetToIdleState runs while the overlay may still
                    // be closing. Only the topmost modal is removed; any below it stay open.
                    Navigation.PopModalAsync();
                    ResetToIdleState();
                }
                else
                {
                    // Force a layout refresh to ensure proper rendering after minimize/restore
                    ((Microsoft.Maui.IView)this).InvalidateMeasure();
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so an error here never escapes the queued callback.
                Logger.Warn("Window activated refresh: " + ex.Message);
            }
        });
    }

    private void OnPageKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Marking the key handled stops F5 from reaching other handlers, so the dialog opens once
        // per press.
        if (args.Key == Windows.System.VirtualKey.F5)
        {
            MainThread.BeginInvokeOnMainThread(() => ShowSettingsDialog());
            args.Handled = true;
        }
    }

    private void Page_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key == Windows.System.VirtualKey.F5)
        {
            MainThread.BeginInvokeOnMainThread(() => ShowSettingsDialog());
            args.Handled = true;
        }
    }

    /// <summary>
    /// Async void: callers cannot await it or see errors, so every failure is logged here instead.
    /// </summary>
    private async void PlaySound(string? soundPath)
    {
        if (string.IsNullOrEmpty(soundPath))
        {
            Logger.Warn("PlaySound called with null or empty path");
            return;
        }
        
        if (!File.Exists(soundPath))
        {
            Logger.Warn($"Sound file does not exist: {soundPath}");
            return;
        }
        
        try
        {
            Logger.Info($"Attempting to play sound: {soundPath}");
            
            // Load file from path
            var storageFile = await StorageFile.GetFileFromPathAsync(soundPath);
            var mediaSource = MediaSource.CreateFromStorageFile(storageFile);
            
            // Create media player
            var mediaPlayer = new Windows.Media.Playback.MediaPlayer();
            mediaPlayer.Source = mediaSource;
            mediaPlayer.Volume = 1.0;
            
            // Dispose when done
            mediaPlayer.MediaEnded += (sender, args) => mediaPlayer.Dispose();
            mediaPlayer.MediaFailed += (sender, args) => 
            {
                Logger.Error($"MediaPlayer failed: {args.ErrorMessage}");
                mediaPlayer.Dispose();
            };
            
            // Play
            mediaPlayer.Play();
            
            // Play returns before audio starts, so this logs the request, not audible playback.
            Logger.Info($"Sound playing successfully: {soundPath}");
        }
        catch (Exception ex)
        {
            Logger.Error($"Exception in PlaySound: {ex.Message}. Path: {soundPath}. StackTrace: {ex.StackTrace}");
        }
    }
}
