/*
 * Animates fingerprint and member visuals and shows or hides a scanner warning from two
 * System.Timers.Timer callbacks. These run off the UI thread, compute values there, and queue the
 * property writes with MainThread.BeginInvokeOnMainThread. The pulse callback advances three
 * separate phase fields, each only while its screen is visible, so a hidden screen keeps its phase
 * where it stopped. The welcome and member pulses also pause while _isProcessing is set. Each
 * Start method creates a new timer, stores it in its field and starts it.
 */
namespace LorsaRel.Pages;

public partial class MainPage : ContentPage
{
    private void StartPulseAnimation()
    {
        // Each tick adds 0.05 rad to a phase, so one 2π cycle takes about 126 ticks, roughly 2 s
        // at 16 ms.
        _pulseTimer = new System.Timers.Timer(16); // 60 FPS for smoother animation
        _pulseTimer.Elapsed += (s, e) =>
        {
            // Welcome screen pulse animation
            if (FingerprintIcon != null && FingerprintIcon.IsVisible && !_isProcessing)
            {
                _pulseTime += 0.05f;
                if (_pulseTime >= 3 * Math.PI / 2)
                {
                    // The phase runs from −π/2 to 3π/2, so each cycle starts at sine −1, the
                    // smallest scale.
                    _pulseTime = -MathF.PI / 2; // reset cycle
                }
                
                // Calculate pulse scale and opacity
                var normalizedPulse = (float)((Math.Sin(_pulseTime) + 1.0) / 2.0);
                var minScale = 0.95f;
                var maxScale = 1.07f;
                var scaleRange = maxScale - minScale;
                var pulseScale = minScale + (normalizedPulse * scaleRange);
                
                var minOpacity = 0.75f;
                var maxOpacity = 1.0f;
                var opacityRange = maxOpacity - minOpacity;
                // Opacity is subtracted from the maximum, so the icon is dimmest when it is
                // largest.
                var pulseOpacity = maxOpacity - (normalizedPulse * opacityRange);
                
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    FingerprintIcon.Scale = pulseScale;
                    FingerprintIcon.Opacity = pulseOpacity;
                });
            }
            
            // Enrollment screen pulse animation
            if (EnrollmentPanel != null && EnrollmentPanel.IsVisible && 
                EnrollmentFingerprintIcon != null && EnrollmentFingerprintIcon.IsVisible)
            {
                _enrollmentPulseTime += 0.05f;
                if (_enrollmentPulseTime >= 3 * Math.PI / 2)
                {
                    _enrollmentPulseTime = -MathF.PI / 2;
                }
                
                // Uses the same mapping as the welcome icon but its own phase, and this block does
                // not check _isProcessing.
                var normalizedPulse = (float)((Math.Sin(_enrollmentPulseTime) + 1.0) / 2.0);
                var minScale = 0.95f;
                var maxScale = 1.07f;
                var enScale = minScale + (normalizedPulse * (maxScale - minScale));
                var minOpacity = 0.75f;
                var maxOpacity = 1.0f;
                var enOpacity = maxOpacity - (normalizedPulse * (maxOpacity - minOpacity));
                
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    EnrollmentFingerprintIcon.Scale = enScale;
                    EnrollmentFingerprintIcon.Opacity = enOpacity;
                });
            }
            
            // Member screen circle overlay pulse animation - subtler than welcome screen
            if (MemberImage != null && MemberStack != null && MemberStack.IsVisible && !_isProcessing)
            {
                _memberPulseTime += 0.05f;
                // Use full cycle for circle
                if (_memberPulseTime >= (2.0 * Math.PI))
                {
                    // The phase restarts at 0, where sine is 0, so opacity is 0.85 there, rises to
                    // 1.0 at π/2 and falls to 0.7 at 3π/2.
                    _memberPulseTime = 0; // Reset to start
                }
                
                // Calculate subtle opacity only (no scaling) - range between 0.7 and 1.0
                var normalizedPulse = (float)((Math.Sin(_memberPulseTime) + 1.0) / 2.0);
                var minOpacity = 0.7f;
                var maxOpacity = 1.0f;
                var opacityRange = maxOpacity - minOpacity;
                var memberOpacity = minOpacity + (normalizedPulse * opacityRange);
                
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    MemberImage.Opacity = memberOpacity;
                });
            }
        };
        _pulseTimer.Start();
    }
    
    private void StartDeviceCheckTimer()
    {
        _deviceCheckTimer = new System.Timers.Timer(1000); // Check every second
        _deviceCheckTimer.Elapsed += (s, e) =>
        {
            // The try covers only the check on the timer thread; the queued lambda runs later on
            // the main thread, outside it.
            try
            {
                // Quick device connection check - show warning until device is confirmed
                bool isConnected = _scanner?.IsInitialized ?? false;
                
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    WarningPanel.IsVisible = !isConnected;
                });
            }
            catch
            {
                // Silent fail - don't interrupt app flow
            }
        };
        _deviceCheckTimer.Start();
    }
    
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
    }
}
