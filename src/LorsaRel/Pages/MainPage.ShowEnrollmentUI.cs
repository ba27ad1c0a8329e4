using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using LorsaRel.Services;

namespace LorsaRel.Pages;

public partial class MainPage
{
    // ==================== ENROLLMENT METHODS ====================
    
    /// <summary>
    /// Shows the enrollment UI for gym registration.
    /// </summary>
    private void ShowEnrollmentUI()
    {
        // With no panel, nothing changes and pending timers keep running.
        if (EnrollmentPanel == null)
            return;

        // Cancel any pending timers
        CancelAllPendingTimers();

        // Hide normal UI
        CenterPanel.IsVisible = false;
        LoadingPanel.IsVisible = false;
        MemberStack.IsVisible = false;
        ResultPanel.IsVisible = false;
        StatusLabel.IsVisible = false;

        // Get enrollment info
        var enrollmentInfo = _enrollmentService?.GetEnrollmentInfo() ?? new EnrollmentInfo();

        // Show enrollment panel
        EnrollmentPanel.IsVisible = true;

        // Title and message
        EnrollmentTitleLabel.Text = enrollmentInfo.Type == "update"
            ? "Actualizar huella"
            : "Nuevo miembro";
        EnrollmentMemberNameLabel.Text = enrollmentInfo.MemberFullName;
        EnrollmentSubtitleLabel.Text = "Registro en progreso";
        EnrollmentSubtitleLabel.IsVisible = true;

        // Full card state: green fingerprint at rest (not pulse like scan screen)
        EnrollmentFingerprintIcon.IsVisible = true;
        // Falls back to the blue icon when the green one is not loaded.
        EnrollmentFingerprintIcon.Source = _greenFingerprintIcon ?? _blueFingerprintIcon;
        EnrollmentFingerprintIcon.Scale = 0.95f;
        EnrollmentFingerprintIcon.Opacity = 1.0;
        // Same starting phase that ResetToIdleState gives the idle pulse.
        _enrollmentPulseTime = -(MathF.PI / 2);
        
        // Reset checkmark
        EnrollmentCheckmarkBorder.IsVisible = false;
        if (EnrollmentEscaneeLabel != null)
            EnrollmentEscaneeLabel.IsVisible = true;

        // Show member photo if available
        if (!string.IsNullOrEmpty(enrollmentInfo.MemberPicture))
        {
            EnrollmentMemberPhotoBorder.IsVisible = true;
            // Handle both data URI and HTTP/HTTPS URLs
            if (enrollmentInfo.MemberPicture.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                // Data URI format: extract base64 part after comma
                var base64Part = enrollmentInfo.MemberPicture;
                // Without a comma the whole string is decoded, which fails below and leaves the
                // photo empty.
                var commaIndex = base64Part.IndexOf(",", StringComparison.Ordinal);
                if (commaIndex >= 0)
                {
                    base64Part = base64Part.Substring(commaIndex + 1);
                }
                
                try
                {
                    var bytes = Convert.FromBase64String(base64Part);
                    // The factory builds a new stream on each call, so the image can be reloaded
                    // from the captured bytes.
                    EnrollmentMemberPhoto.Source = ImageSource.FromStream(() => new MemoryStream(bytes));
                }
                catch
                {
                    // Bad base64 keeps the photo border visible with no image.
                    EnrollmentMemberPhoto.Source = null;
                }
            }
            else
            {
                // HTTP/HTTPS URL
                try
                {
                    // A relative or malformed URL makes the Uri constructor throw, which leaves
                    // the photo empty.
                    EnrollmentMemberPhoto.Source = ImageSource.FromUri(new Uri(enrollmentInfo.MemberPicture));
                }
                catch
                {
                    EnrollmentMemberPhoto.Source = null;
                }
            }
        }
        else
        {
            EnrollmentMemberPhotoBorder.IsVisible = false;
            EnrollmentMemberPhoto.Source = null;
        }

        // Progress steps - step images hidden initially (first scan is starting now)
        EnrollmentStep1Label.IsVisible = true;
        EnrollmentStep1Image.IsVisible = false;
        EnrollmentStep1Image.Source = null;

        EnrollmentStep2Label.IsVisible = true;
        EnrollmentStep2Image.IsVisible = false;
        EnrollmentStep2Image.Source = null;

        EnrollmentStep3Label.IsVisible = true;
        EnrollmentStep3Image.IsVisible = false;
        EnrollmentStep3Image.Source = null;
        
        // Fade in enrollment panel
        EnrollmentPanel.Opacity = 0;
        // The fade is not awaited, so the method returns while the panel is still fading in.
        _ = EnrollmentPanel.FadeTo(1, 280, Easing.CubicOut);
    }
    
    // ==================== ENROLLMENT METHODS ====================

    /// <summary>
    /// Updates the enrollment UI when a scan step completes.
    /// </summary>
    private void UpdateEnrollmentStepUI(int stepIndex, string base64Png)
    {
        // Step images that arrive after the panel is hidden are ignored.
        if (EnrollmentPanel == null || !EnrollmentPanel.IsVisible)
            return;

        ImageSource? imageSource = null;
        try
        {
            var bytes = Convert.FromBase64String(base64Png);
            imageSource = ImageSource.FromStream(() => new MemoryStream(bytes));
        }
        catch
        {
            // An undecodable image leaves the step unchanged, and for step 3 it also skips the
            // checkmark and the automatic return to idle.
            return;
        }

        // Update the appropriate step
        Label? stepLabel = stepIndex switch
        {
            1 => EnrollmentStep1Label,
            2 => EnrollmentStep2Label,
            3 => EnrollmentStep3Label,
            _ => null
        };

        Image? stepImage = stepIndex switch
        {
            1 => EnrollmentStep1Image,
            2 => EnrollmentStep2Image,
            3 => EnrollmentStep3Image,
            _ => null
        };

        // Only steps 1 to 3 exist, so any other index changes nothing.
        if (stepLabel == null || stepImage == null)
            return;

        stepLabel.IsVisible = false;
        stepImage.Source = imageSource;
        stepImage.IsVisible = true;
        // Starts transparent and at 60 % size so the animations below grow it to full.
        stepImage.Opacity = 0;
        stepImage.Scale = 0.6;
        _ = stepImage.FadeTo(1, 220, Easing.CubicOut);
        _ = stepImage.ScaleTo(1, 220, Easing.CubicOut);

        // If this is the last step (step 3), show checkmark instead of fingerprint and "Escaneele su dedo"
        if (stepIndex == EnrollmentHttpService.TotalSteps)
        {
            EnrollmentSubtitleLabel.IsVisible = false;
            EnrollmentFingerprintIcon.IsVisible = false;
            if (EnrollmentEscaneeLabel != null)
                EnrollmentEscaneeLabel.IsVisible = false;
            EnrollmentCheckmarkBorder.IsVisible = true;
            EnrollmentCheckmarkBorder.Opacity = 0;
            EnrollmentCheckmarkBorder.Scale = 0.5;
            _ = EnrollmentCheckmarkBorder.FadeTo(1, 300, Easing.CubicOut);
            _ = EnrollmentCheckmarkBorder.ScaleTo(1, 300, Easing.CubicOut);

            // Cancel any existing delay
            _enrollmentCompletedDelayCts?.Cancel();
            // Replacing the source after cancelling the old one means only the latest step 3
            // schedules the return to idle.
            _enrollmentCompletedDelayCts = new System.Threading.CancellationTokenSource();
            var cancelToken = _enrollmentCompletedDelayCts.Token;

            // Success image shown (~2s) before going back to idle; respects cancel on new stream/timeout
            Task.Delay(2000, cancelToken).ContinueWith(t =>
            {
                if (t.IsCanceled)
                    return;
                // The continuation runs on a thread-pool thread, so UI and service work is
                // marshalled back to the main thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _enrollmentService?.ResetToIdle();
                    HideEnrollmentUIAndReturnToIdle();
                });
            }, cancelToken);
        }
    }

    /// <summary>
    /// Hides enrollment UI and returns to idle.
    /// </summary>
    private void HideEnrollmentUIAndReturnToIdle()
    {
        // Cancels a pending 2 s auto-return so it cannot fire again after an earlier return to
        // idle.
        _enrollmentCompletedDelayCts?.Cancel();
        if (EnrollmentPanel != null)
            EnrollmentPanel.IsVisible = false;

        // ShowEnrollmentUI hid CenterPanel, and ResetToIdleState does not show it again.
        CenterPanel.IsVisible = true;
        ResetToIdleState();
    }
}
