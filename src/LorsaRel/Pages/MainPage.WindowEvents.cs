using LorsaRel.Services;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
#endif

namespace LorsaRel.Pages;

public partial class MainPage : ContentPage
{
    private static readonly object _imageHttpClientLock = new();
    private static readonly Dictionary<string, byte[]> _imageCache = new();
    private static readonly object _imageCacheLock = new();

#if WINDOWS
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
#endif
}
