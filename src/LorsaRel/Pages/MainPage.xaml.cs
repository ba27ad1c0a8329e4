using LorsaRel.Services;
using System.Drawing;
using Microsoft.Maui.Graphics;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using LorsaRel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Color = Microsoft.Maui.Graphics.Color;

namespace LorsaRel.Pages;

public partial class MainPage : ContentPage
{
    private readonly FingerprintScanner _scanner;
    private readonly BackendClient _backendClient;
    private readonly EnrollmentHttpService _enrollmentService;
    private readonly AutoUpdater _autoUpdater;
    private readonly SettingsManager _settingsManager;
    private bool _isProcessing = false;
    private CancellationTokenSource? _resetCts;
    private CancellationTokenSource? _summaryDelayCts;
    private System.Timers.Timer? _pulseTimer;
    private System.Timers.Timer? _deviceCheckTimer;
    private CancellationTokenSource? _enrollmentCompletedDelayCts;
    private float _pulseTime = 0f;
    private float _memberPulseTime = 0f; // Efecto parpadeo para identificando
    private ImageSource? _blueFingerprintIcon;
    private ImageSource? _redFingerprintIcon;
    private ImageSource? _greenFingerprintIcon;
    private float _enrollmentPulseTime = 0f; // Efecto parpadeo para enrolamiento
    private bool _isRedIcon = false; // Si está mostrando ícono rojo (con parpadeo)
    private bool _devMode = false; // Modo desarrollo - mostrar controles de simulación
    private string? _successSoundPath = null;
    private string? _deniedSoundPath = null;
    /// <summary>
    /// This field is static, so every MainPage instance shares one client for image downloads.
    /// </summary>
    private static HttpClient? _imageHttpClient; // Cliente HTTP reutilizable para imágenes
    private const int MaxImageCacheEntries = 30;
    private const int MemberImageMaxWidth = 480;
    private readonly Color _primaryBlue = Color.FromRgb(99, 91, 255); // #635BFF
    private readonly Color _successGreen = Color.FromRgb(76, 175, 80);
    private readonly Color _errorRed = Color.FromRgb(244, 67, 54);
    private readonly Color _textGray = Color.FromRgb(96, 125, 139);

    public MainPage(FingerprintScanner scanner, BackendClient backendClient, EnrollmentHttpService enrollmentService, AutoUpdater autoUpdater, SettingsManager settingsManager)
    {

        InitializeComponent();
        _scanner = scanner;
        _backendClient = backendClient;
        _enrollmentService = enrollmentService;
        _autoUpdater = autoUpdater;
        _settingsManager = settingsManager;

        // Detectar si está en modo desarrollo (/dev)
        var args = Environment.GetCommandLineArgs();
        // Only the first argument after the executable path is checked, and the comparison is
        // case-insensitive, so "/DEV" also enables it.
        _devMode = args.Length > 1 && args[1].ToLower() == "/dev";

        // Inicializar rutas de sonidos (buscar archivos una sola vez al inicio)
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        _successSoundPath = FindSoundFile(baseDirectory, "success.mp3");
        _deniedSoundPath = FindSoundFile(baseDirectory, "denied.mp3");
        
        // Copiar archivos de sonido a una ubicación accesible para la app
        EnsureSoundFilesAccessible();
        
        // File.Exists returns false for a null path, so a missing sound logs "exists: False"
        // instead of throwing.
        Logger.Info($"Success sound path: {_successSoundPath} (exists: {File.Exists(_successSoundPath)})");
        Logger.Info($"Denied sound path: {_deniedSoundPath} (exists: {File.Exists(_deniedSoundPath)})");

        // Mostrar diálogo de token si no existe
        var storedToken = _settingsManager.LoadToken();
        // ShowTokenDialog is not awaited, so the constructor keeps loading icons and starting
        // services while the token page is open.
        if (string.IsNullOrEmpty(storedToken))
        {
            ShowTokenDialog();
        }

        // Cargar íconos SVG desde archivos
        LoadFingerprintIcons();

        // Inicializar servicios
        InitializeServices();
        
        // Iniciar animación de pulso
        StartPulseAnimation();
        
        // Iniciar verificación periódica de dispositivo
        StartDeviceCheckTimer();

        // Asegurar que el ícono se muestre correctamente
        Loaded += (_, _) =>
        {
            // Verificar que FingerprintIcon sea visible desde el inicio
            if (FingerprintIcon != null)
            {
                // The icon is shown on Loaded even when the blue source is null. In that case it
                // keeps whatever Source it already had.
                FingerprintIcon.IsVisible = true;
                // Si el ícono ya se cargó, asegurar que esté visible
                if (_blueFingerprintIcon != null)
                {
                    FingerprintIcon.Source = _blueFingerprintIcon;
                    Logger.Info($"Fingerprint icon set - Source: {FingerprintIcon.Source}, Visible: {FingerprintIcon.IsVisible}");
                }
                else
                {
                    Logger.Error("Blue fingerprint icon is NULL!");
                }
            }
            else
            {
                Logger.Error("FingerprintIcon control is NULL!");
            }
        };
    }

    private async void ShowTokenDialog()
    {
        var tokenPage = new TokenPage(_settingsManager.LoadToken(), _settingsManager);
        tokenPage.Disappearing += (s, e) => _backendClient.UpdateToken(_settingsManager.LoadToken());
        await Navigation.PushModalAsync(tokenPage);
    }

    /// <summary>
    /// Exceptions are logged and swallowed. The page keeps running with whichever icon fields were
    /// set before the failure.
    /// </summary>
    private void LoadFingerprintIcons()
    {
        try
        {
            _blueFingerprintIcon = SvgImageLoader.LoadSvg("fingerprint_icon.svg");
            _redFingerprintIcon = SvgImageLoader.LoadSvg("fingerprint_icon_red.svg");
            // The green icon is the blue SVG tinted #4CAF50, the same color as _successGreen.
            // Change them together.
            _greenFingerprintIcon = SvgImageLoader.LoadSvg("fingerprint_icon.svg", SkiaSharp.SKColor.Parse("#4CAF50"));
            
            Logger.Info($"SVG icons loaded - Blue: {_blueFingerprintIcon != null}, Red: {_redFingerprintIcon != null}, Green: {_greenFingerprintIcon != null}");
            
            // The green icon is not checked here. Any icon that failed to load stays null, which
            // is why later code falls back to the blue one.
            if (_blueFingerprintIcon == null || _redFingerprintIcon == null)
            {
                Logger.Error("Failed to load SVG icons");
            }
        }
        catch (Exception ex)
        {
            Logger.Error("Error loading SVG icons: " + ex.Message);
        }
    }

    /// <summary>
    /// This returns a new bitmap of the same size, and the caller owns it. Pixels with alpha 0 are
    /// copied unchanged.
    /// </summary>
    private Bitmap ApplyColorFilter(Bitmap original, System.Drawing.Color targetColor)
    {
        var result = new Bitmap(original.Width, original.Height);
        
        // Color azul original aproximado (#2196F3 = RGB 33, 150, 243)
        var blueR = 33;
        var blueG = 150;
        var blueB = 243;
        var tolerance = 30;
        
        for (int x = 0; x < original.Width; x++)
        {
            for (int y = 0; y < original.Height; y++)
            {
                System.Drawing.Color pixel = original.GetPixel(x, y);
                
                // Si el pixel es azul (con tolerancia), cambiarlo al color objetivo
                if (pixel.A > 0) // Solo procesar pixels visibles
                {
                    var rDiff = Math.Abs(pixel.R - blueR);
                    var gDiff = Math.Abs(pixel.G - blueG);
                    var bDiff = Math.Abs(pixel.B - blueB);
                    
                    // Each channel must be within 30 of (33, 150, 243). For example, (50, 170,
                    // 230) gives diffs 17, 20 and 13, so it is recolored; (70, 150, 243) has an R
                    // diff of 37 and is kept.
                    if (rDiff <= tolerance && gDiff <= tolerance && bDiff <= tolerance)
                    {
                        // Cambiar al color objetivo manteniendo el alpha
                        var newColor = System.Drawing.Color.FromArgb(
                            pixel.A,
                            targetColor.R,
                            targetColor.G,
                            targetColor.B
                        );
                        result.SetPixel(x, y, newColor);
                    }
                    else
                    {
                        result.SetPixel(x, y, pixel);
                    }
                }
                else
                {
                    result.SetPixel(x, y, pixel);
                }
            }
        }
        
        return result;
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged(); 
#if WINDOWS
        // Agregar manejador de teclado para abrir settings con F5
        try
        {
            // The cast only succeeds on WinUI. If it yields null, no F5 or activation handlers are
            // attached, and any exception is logged and swallowed.
            var window = this.GetParentWindow()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
            if (window != null)
            {
                // Actualizar UI al reactivarse la ventana
                window.Activated += (s, _) =>
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        try
                        {
                            if (Navigation.ModalStack.Count > 0 && Navigation.ModalStack[^1] is not TokenPage)
                            {
                                // Modal abierto (salvo el de token, que espera al usuario): cerrarlo y ir a Idle
                                Navigation.PopModalAsync();
                                ResetToIdleState();
                            }
                            else
                            {
                                this.InvalidateMeasure();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn("Window activated refresh: " + ex.Message);
                        }
                    });
                };
                // Capturar el teclado a nivel de ventana
                if (window.Content is Microsoft.UI.Xaml.FrameworkElement rootElement)
                {
                    rootElement.PreviewKeyDown += (s, args) =>
                    {
                        if (args.Key == global::Windows.System.VirtualKey.F5)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                ShowSettingsDialog();
                            });
                            args.Handled = true;
                        }
                    };
                }

                // También agregar en el elemento principal
                if (Handler?.PlatformView is Microsoft.UI.Xaml.Controls.Page page)
                {
                    page.PreviewKeyDown += (s, args) =>
                    {
                        if (args.Key == global::Windows.System.VirtualKey.F5)
                        {
                            MainThread.BeginInvokeOnMainThread(() =>
                            {
                                ShowSettingsDialog();
                            });
                            args.Handled = true;
                        }
                    };
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Error setting up keyboard handler: {ex.Message}");
        }
#endif
    }

    private void ShowSettingsDialog()
    {
        var settingsPage = new SettingsPage(_settingsManager, _scanner, _enrollmentService, _autoUpdater);
        var window = new Microsoft.Maui.Controls.Window(settingsPage)
        {
            Title = "Configuración del Monitor",
            Width = 700,
            Height = 650,
            MinimumWidth = 600,
            MinimumHeight = 500
        };
        window.Destroying += (s, e) => _backendClient.UpdateToken(_settingsManager.LoadToken());
        
#if WINDOWS
        // Centrar la ventana respecto a la ventana principal
        var parentWindow = this.GetParentWindow()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (parentWindow != null)
        {
            var bounds = parentWindow.Bounds;
            // This centers the window using the same 700 x 650 as Width and Height above, so
            // change them together. For a 1920 x 1080 parent, X = bounds.X + 610 and Y = bounds.Y
            // + 215.
            window.X = bounds.X + (bounds.Width - 700) / 2;
            window.Y = bounds.Y + (bounds.Height - 650) / 2;
        }
#endif
        
        // This is a separate top-level window, not a modal. The ModalStack checks on window
        // activation and on capture never close it, and each F5 opens another one.
        Microsoft.Maui.Controls.Application.Current.OpenWindow(window);
    }

    private void InitializeServices()
    {
        // Suscribirse a eventos del escáner
        _scanner.OnStatusChanged += Scanner_OnStatusChanged;
        _scanner.OnError += Scanner_OnError;
        _scanner.OnFingerprintCaptured += Scanner_OnFingerprintCaptured;

        // Inicializar servicio de enrolamiento (núcleo de la aplicación)
        try
        {
            // Suscribirse a eventos de enrolamiento para cambiar UI
            _enrollmentService.EnrollmentStarted += (s, _) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ShowEnrollmentUI();
                });
            };

            _enrollmentService.EnrollmentAbandoned += (s, _) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Abandono (timeout o cancelación) - volver a Idle
                    HideEnrollmentUIAndReturnToIdle();
                });
            };

            // A false return or an exception leaves the kiosk running without the enrollment
            // endpoint. Check-ins still proceed.
            if (_enrollmentService.Start())
            {
                Logger.Info($"Enrollment HTTP service started successfully on port {_enrollmentService.Port}");
            }
            else
            {
                Logger.Warn("Enrollment HTTP service failed to start, but continuing...");
            }
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to initialize Enrollment HTTP service (non-critical): {ex.Message}");
            // No mostrar error al usuario, el servicio puede funcionar sin HTTP
        }

        // Inicializar servicio de actualización automática
        try
        {
            // Obtener versión desde el assembly
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // currentVersion is only written to the log here. The literal is used only when the
            // assembly reports no version.
            var currentVersion = version != null ? $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}" : "1.7.0.0";
            
            _autoUpdater.UpdateAvailable += (s, e) =>
            {
                try
                {
                // DisplayAlert needs the main thread. The inner try catches failures of the dialog
                // or the download call, and the outer one catches failures of the dispatch itself.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        bool install = await DisplayAlert(
                            "Actualización Disponible",
                            $"Hay una nueva versión disponible: {e.NewVersion}\n\n¿Desea descargar e instalar la actualización ahora?",
                            "Sí",
                            "No");

                        if (install)
                        {
                            Logger.Info("User accepted update. Starting download...");
                            _autoUpdater.DownloadAndInstallUpdate(e.DownloadUrl, e.NewVersion);
                        }
                        else
                        {
                            Logger.Info("User declined update.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Error in UpdateAvailable handler: {ex.Message}\n{ex.StackTrace}");
                    }
                });
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error invoking UpdateAvailable handler: {ex.Message}\n{ex.StackTrace}");
                }
            };

            Logger.Info($"Auto-updater initialized (Current version: {currentVersion})");
            
            // Verificar actualizaciones al iniciar (con un pequeño delay para no bloquear el inicio)
            Task.Delay(2000).ContinueWith(_ =>
            {
                _autoUpdater?.CheckForUpdates();
            });
        }
        catch (Exception ex)
        {
            Logger.Error($"Failed to initialize auto-updater: {ex.Message}");
            // No mostrar error al usuario, el servicio puede funcionar sin actualizaciones
        }

        // Inicializar escáner en background
        Task.Run(() =>
        {
            if (_scanner.Initialize())
            {
                MainThread.BeginInvokeOnMainThread(() => {
                    StatusLabel.IsVisible = false;

                    // Mostrar instrucción
                    SetInstructionText("Escanee su huella", Color.FromRgb(172, 172, 172));
                    _isRedIcon = false;
                    FingerprintIcon.IsVisible = true;  // Siempre visible cuando está listo
                    FingerprintIcon.Source = _blueFingerprintIcon;
                    
                    // Inicializar animación (escala 0.95 a 1.05, velocidad lenta)
                    _pulseTime = -(float)(Math.PI * 2 / 3);
                    FingerprintIcon.Opacity = 1.0;
                    FingerprintIcon.Scale = 0.95f;
                    
                    // Actualizar posición de textos
                    UpdateTextPosition();
                });
                
                // Capturar continuamente
                if (!_scanner.StartScanning())
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        StatusLabel.Text = "Error al iniciar escaneo";
                        StatusLabel.TextColor = _errorRed;
                        StatusLabel.IsVisible = true;
                    });
                }
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    StatusLabel.Text = "No se pudo inicializar el dispositivo";
                    StatusLabel.TextColor = _errorRed;
                    StatusLabel.IsVisible = true;
                });
            }
        });
    }

    /// <summary>
    /// The status and error strings are never shown. Either event only hides StatusLabel.
    /// </summary>
    private void Scanner_OnStatusChanged(object? sender, string status)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StatusLabel.IsVisible = false;
        });
    }

    private void Scanner_OnError(object? sender, string error)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            StatusLabel.IsVisible = false;
        });
    }

    private async void Scanner_OnFingerprintCaptured(object? sender, FingerprintCapturedEventArgs e)
    {
        // Si hay un enrolamiento activo, capturar como paso de enrolamiento
        if (_enrollmentService != null && _enrollmentService.IsEnrollmentActive())
        {
            int nextStep = _enrollmentService.GetNextStepIndex();
            // Only steps 1 to 3 are accepted. A capture with any other step index is dropped, and
            // it still returns below, so it never becomes a check-in while enrollment is active.
            if (nextStep >= 1 && nextStep <= EnrollmentHttpService.TotalSteps)
            {
                // Capturar esta huella como el siguiente paso
                _enrollmentService.AddStep(nextStep, e.ImageData, e.TemplateData);
                
                // Actualizar UI en paralelo
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    UpdateEnrollmentStepUI(nextStep, e.ImageData);
                });
            }
            return; // Ignorar la huella si hay enrolamiento activo
        }

        // Ignorar si no se procesan check-ins
        if (!_scanner.ProcessCheckIns)
        {
            return;
        }

        // Cancelar timers pendientes inmediatamente
        CancelAllPendingTimers();

        // Limpiar UI y mostrar "Identificando" inmediatamente
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            // Cerrar cualquier modal abierto, salvo el de token (settings es otra ventana)
            if (Navigation.ModalStack.Count > 0 && Navigation.ModalStack[^1] is not TokenPage)
            {
                // The modal is awaited so the panels below change only after it has closed.
                await Navigation.PopModalAsync();
            }

            // Ocultar todos los paneles
            MemberStack.IsVisible = false;
            ResultPanel.IsVisible = false;
            FingerprintIcon.IsVisible = false;  // Ocultar icono cuando hay resultado
            StatusLabel.IsVisible = false;      // Ocultar StatusLabel de fondo

            // Limpiar textos anteriores
            ResultLabel.Text = "";
            ReasonLabel.Text = "";
            MemberNameLabel.Text = "";
            MemberDenialReasonLabel.Text = "";
            MemberDenialReasonLabel.IsVisible = false;

            // Ocultar instrucción durante "Identificando"
            SetInstructionText("", Color.FromRgb(172, 172, 172));

            StatusLabel.Text = "";
            _isRedIcon = false;
            FingerprintIcon.Source = _blueFingerprintIcon;

            // Mostrar LoadingPanel
            LoadingPanel.IsVisible = true;
            IdentifyingLabel.Text = "Identificando...";
            IdentifyingLabel.TextColor = _primaryBlue;
        });

        // Evitar procesar múltiples huellas simultáneamente
        if (_isProcessing)
            return;

        // Procesar check-in
        _isProcessing = true;
        try
        {
            // _isProcessing only guards the backend call. Every capture that reaches this point
            // has already cleared the panels and shown "Identificando..." above, even when an
            // earlier check-in is still waiting for its response.
            var response = await _backendClient.SendFingerprintAsync(
                e.ImageData,
                e.TemplateData,
                e.Width,
                e.Height,
                e.Quality);

            // Mostrar resultado
            MainThread.BeginInvokeOnMainThread(() =>
            {
                DisplayResult(response);
            });
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Cambiar a ícono rojo con parpadeo en caso de error
                StatusLabel.Text = "Error: " + ex.Message;
                StatusLabel.TextColor = _errorRed;
                StatusLabel.IsVisible = true;
                LoadingPanel.IsVisible = false;
                FingerprintIcon.IsVisible = true;  // Mostrar icono en caso de error
                
                // Activar efecto parpadeo rojo
                _isRedIcon = true;
                FingerprintIcon.Source = _blueFingerprintIcon;
                FingerprintIcon.Source = _redFingerprintIcon ?? _blueFingerprintIcon;
                
                // Inicializar parpadeo
                _pulseTime = (float)(-Math.PI / 2); // Fase inicial
                FingerprintIcon.Opacity = 1.0;
                FingerprintIcon.Scale = 0.95f;
            });
        }
        finally
        {
            // The flag clears as soon as the backend call returns or throws. DisplayResult is only
            // queued to the main thread, so a new capture can start a check-in before the previous
            // result is drawn.
            _isProcessing = false;
        }
    }
}
