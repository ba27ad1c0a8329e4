/*
 * Shows a preview of each captured fingerprint while check-in processing is paused. While the page
 * is visible it turns off the scanner's ProcessCheckIns and listens for captures, then undoes both
 * when it leaves. Each capture's base64 image is decoded and shown on the main thread.
 */
using LorsaRel.Services;
using System;

namespace LorsaRel.Pages;

public partial class TestScanPage : ContentPage
{
    private readonly FingerprintScanner _scanner;
    /// <summary>
    /// True only between OnAppearing and OnDisappearing; it is checked both when the event arrives
    /// and again inside the queued UI callback, because the page may disappear in between.
    /// </summary>
    private bool _isActive;

    public TestScanPage(FingerprintScanner scanner)
    {
        InitializeComponent();
        _scanner = scanner;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _isActive = true;
        _scanner.ProcessCheckIns = false; // Disable check-in processing during test
        _scanner.OnFingerprintCaptured += Scanner_OnFingerprintCaptured;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _isActive = false;
        // Unsubscribing drops the scanner's delegate to this page, so captures no longer reach it.
        _scanner.OnFingerprintCaptured -= Scanner_OnFingerprintCaptured;
        _scanner.ProcessCheckIns = true; // Re-enable check-in processing
    }

    private void Scanner_OnFingerprintCaptured(object sender, FingerprintCapturedEventArgs e)
    {
        if (!_isActive)
            return;

        try
        {
            // Create a new array for each conversion to avoid reusing memory
            byte[] imageBytes = Convert.FromBase64String(e.ImageData);

            // Create a MemoryStream for the image source
            var imageSource = ImageSource.FromStream(() => new System.IO.MemoryStream(imageBytes));

            // Always update UI on main thread
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (_isActive)
                {
                    PreviewImage.Source = imageSource;
                    InstructionLabel.Text = "Huella capturada";
                }
            });
        }
        catch (Exception ex)
        {
            Logger.Error($"Error displaying fingerprint image: {ex.Message}");
        }
    }

    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await Navigation.PopModalAsync();
    }
}
