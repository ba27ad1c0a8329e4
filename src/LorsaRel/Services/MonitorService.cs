namespace LorsaRel.Services
{
    /// <summary>
    /// Trae la ventana del monitor al frente (solo en Windows)
    /// </summary>
    public static class MonitorService
    {
        public static void ActivateWindow(Microsoft.Maui.Controls.Window? window)
        {
#if WINDOWS
            (window?.Handler?.PlatformView as Microsoft.UI.Xaml.Window)?.Activate();
#endif
        }
    }
}
