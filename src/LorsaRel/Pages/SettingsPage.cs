/*
 * Runs a four-tab settings screen that edits and saves a token and backend URL, shows live
 * fingerprint-reader and enrollment-service status, and checks an update server for a newer build.
 * The constructor loads the saved settings into the entry fields, subscribes to the scanner's
 * status event, and starts two System.Timers timers whose callbacks marshal onto the main thread
 * to refresh the reader and enrollment sections. OnDisappearing unsubscribes and disposes both
 * timers and sets them to null. OnAppearing resubscribes and recreates any timer that is null, so
 * the two methods must stay in step. The scanner, enrollment service and updater are optional: the
 * sections that need a missing one are left unchanged, and the update check shows an error alert
 * instead.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Net.Http;
using System.Threading.Tasks;
using LorsaRel.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace LorsaRel.Pages
{
    public partial class SettingsPage : ContentPage
    {
        private readonly SettingsManager _settingsManager;
        private readonly FingerprintScanner _scanner;
        private readonly EnrollmentHttpService _enrollmentService;
        private readonly AutoUpdater _autoUpdater;
        /// <summary>
        /// Its Elapsed handler runs on a thread-pool thread, not the UI thread. The field is null
        /// between OnDisappearing and the next OnAppearing, which is how OnAppearing knows to
        /// create a new timer.
        /// </summary>
        private System.Timers.Timer _readerUpdateTimer;
        private System.Timers.Timer _enrollmentUpdateTimer;

        /// <summary>
        /// Index of the tab last chosen through SwitchTab, 0 to 3 when set from the header taps.
        /// </summary>
        private int _currentTab = 0;

        /// <summary>
        /// Bound from the page, since BindingContext is the page itself. UpdateEnrollmentStatus
        /// replaces its contents with a single explanatory line on every refresh.
        /// </summary>
        public ObservableCollection<string> WebSocketClients { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Holds the value loaded at construction, or the trimmed value from the last successful
        /// save.
        /// </summary>
        public string Token { get; private set; } = "";
        public string BackendUrl { get; private set; } = "";

        /// <summary>
        /// Only settingsManager is required; a null value for any other service disables its part
        /// of the screen. InitializeComponent must run first, because the named controls used below
        /// are created by it.
        /// </summary>
        public SettingsPage(SettingsManager settingsManager, FingerprintScanner scanner = null, EnrollmentHttpService enrollmentService = null, AutoUpdater autoUpdater = null)
        {
            InitializeComponent();
            BindingContext = this;

            _settingsManager = settingsManager;
            _scanner = scanner;
            _enrollmentService = enrollmentService;
            _autoUpdater = autoUpdater;

            // Load settings
            Token = _settingsManager.LoadToken();
            BackendUrl = _settingsManager.LoadBackendUrl();

            TokenEntry.Text = Token;
            BackendUrlEntry.Text = BackendUrl;

            // Subscribe to scanner events
            if (_scanner != null)
            {
                _scanner.OnStatusChanged += Scanner_OnStatusChanged;
            }

            // Setup tab clicks
            SetupTabHeaders();

            // Update UI
            UpdateReaderStatus();
            // The status sections are filled once here, so the screen shows real values before the
            // first tick of each timer (after 500 ms and 1 s).
            UpdateEnrollmentStatus();
            UpdateVersionInfo();

            // Start update timers
            StartReaderUpdateTimer();
            StartEnrollmentUpdateTimer();
        }

        /// <summary>
        /// The status event may be raised off the UI thread, so the refresh is queued to the main
        /// thread. It is a named method rather than a lambda so that the -= calls in OnAppearing
        /// and OnDisappearing can remove it.
        /// </summary>
        private void Scanner_OnStatusChanged(object sender, string status) => MainThread.BeginInvokeOnMainThread(UpdateReaderStatus);

        /// <summary>
        /// Each recognizer's lambda passes a fixed index, so tapping a header maps directly to the
        /// matching case in SwitchTab.
        /// </summary>
        private void SetupTabHeaders()
        {
            // Tab 0: Autenticación
            var tap0 = new TapGestureRecognizer();
            tap0.Tapped += (s, e) => SwitchTab(0);
            AuthTabHeader.GestureRecognizers.Add(tap0);

            // Tab 1: Lector de Huellas
            var tap1 = new TapGestureRecognizer();
            tap1.Tapped += (s, e) => SwitchTab(1);
            ReaderTabHeader.GestureRecognizers.Add(tap1);

            // Tab 2: WebSocket
            var tap2 = new TapGestureRecognizer();
            tap2.Tapped += (s, e) => SwitchTab(2);
            WebSocketTabHeader.GestureRecognizers.Add(tap2);

            // Tab 3: Actualizaciones
            var tap3 = new TapGestureRecognizer();
            tap3.Tapped += (s, e) => SwitchTab(3);
            UpdateTabHeader.GestureRecognizers.Add(tap3);
        }

        /// <summary>
        /// Resets all four tabs to the unselected look first, then highlights only the chosen one,
        /// so exactly one tab stays active. An index outside 0 to 3 leaves every content panel
        /// hidden and no header highlighted.
        /// </summary>
        private void SwitchTab(int tabIndex)
        {
            _currentTab = tabIndex;

            // Hide all content
            AuthTabContent.IsVisible = false;
            ReaderTabContent.IsVisible = false;
            WebSocketTabContent.IsVisible = false;
            UpdateTabContent.IsVisible = false;

            // Reset all tab backgrounds
            AuthTabHeader.BackgroundColor = Color.FromRgb(248, 249, 250);
            AuthTabLabel.FontFamily = "SegoeUIRegular";
            AuthTabLabel.TextColor = Color.FromRgb(96, 125, 139);

            ReaderTabHeader.BackgroundColor = Color.FromRgb(248, 249, 250);
            ReaderTabLabel.FontFamily = "SegoeUIRegular";
            ReaderTabLabel.TextColor = Color.FromRgb(96, 125, 139);

            WebSocketTabHeader.BackgroundColor = Color.FromRgb(248, 249, 250);
            WebSocketTabLabel.FontFamily = "SegoeUIRegular";
            WebSocketTabLabel.TextColor = Color.FromRgb(96, 125, 139);

            UpdateTabHeader.BackgroundColor = Color.FromRgb(248, 249, 250);
            UpdateTabLabel.FontFamily = "SegoeUIRegular";
            UpdateTabLabel.TextColor = Color.FromRgb(96, 125, 139);

            // Show selected tab
            switch (tabIndex)
            {
                case 0:
                    AuthTabContent.IsVisible = true;
                    AuthTabHeader.BackgroundColor = Color.FromRgb(33, 150, 243);
                    AuthTabLabel.FontFamily = "SegoeUIBold";
                    AuthTabLabel.TextColor = Colors.White;
                    break;
                case 1:
                    ReaderTabContent.IsVisible = true;
                    ReaderTabHeader.BackgroundColor = Color.FromRgb(33, 150, 243);
                    ReaderTabLabel.FontFamily = "SegoeUIBold";
                    ReaderTabLabel.TextColor = Colors.White;
                    break;
                case 2:
                    WebSocketTabContent.IsVisible = true;
                    WebSocketTabHeader.BackgroundColor = Color.FromRgb(33, 150, 243);
                    WebSocketTabLabel.FontFamily = "SegoeUIBold";
                    WebSocketTabLabel.TextColor = Colors.White;
                    break;
                case 3:
                    UpdateTabContent.IsVisible = true;
                    UpdateTabHeader.BackgroundColor = Color.FromRgb(33, 150, 243);
                    UpdateTabLabel.FontFamily = "SegoeUIBold";
                    UpdateTabLabel.TextColor = Colors.White;
                    break;
            }
        }

        private void StartReaderUpdateTimer()
        {
            // Polls every 500 ms in addition to the status event, so the labels follow
            // IsInitialized even when no event is raised.
            _readerUpdateTimer = new System.Timers.Timer(500);
            _readerUpdateTimer.Elapsed += (s, e) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    UpdateReaderStatus();
                });
            };
            _readerUpdateTimer.Start();
        }

        /// <summary>
        /// Rewrites every reader field on each call, so calling it repeatedly from the timer and
        /// the event gives the same result. With no scanner it returns before touching the
        /// controls, which then keep their initial state.
        /// </summary>
        private void UpdateReaderStatus()
        {
            if (_scanner == null) return;

            if (_scanner.IsInitialized)
            {
                ReaderStatusLabel.Text = "●  Conectado";
                ReaderStatusLabel.TextColor = Color.FromRgb(76, 175, 80);
                ReaderNameLabel.Text = _scanner.ReaderName;
                ReaderSerialLabel.Text = _scanner.ReaderSerialNumber;
                ReaderIdLabel.Text = _scanner.ReaderID;
                // The test button is usable only while the reader reports itself initialized, and
                // it is disabled again as soon as a refresh sees it disconnected.
                TestButton.IsEnabled = true;
            }
            else
            {
                ReaderStatusLabel.Text = "●  Desconectado";
                ReaderStatusLabel.TextColor = Color.FromRgb(244, 67, 54);
                ReaderNameLabel.Text = "Ninguno";
                ReaderSerialLabel.Text = "N/A";
                ReaderIdLabel.Text = "N/A";
                TestButton.IsEnabled = false;
            }
        }

        private void StartEnrollmentUpdateTimer()
        {
            // Refreshes the enrollment section once per second.
            _enrollmentUpdateTimer = new System.Timers.Timer(1000);
            _enrollmentUpdateTimer.Elapsed += (s, e) =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    UpdateEnrollmentStatus();
                });
            };
            _enrollmentUpdateTimer.Start();
        }

        /// <summary>
        /// The client count always shows a dash in both branches. The list is cleared and refilled
        /// with one message on each tick, so it never holds more than one entry.
        /// </summary>
        private void UpdateEnrollmentStatus()
        {
            if (_enrollmentService == null) return;

            if (_enrollmentService.IsRunning)
            {
                WebSocketStatusLabel.Text = "●  Activo";
                WebSocketStatusLabel.TextColor = Color.FromRgb(76, 175, 80);
                WebSocketPortLabel.Text = _enrollmentService.Port.ToString();
                WebSocketClientCountLabel.Text = "—";

                WebSocketClients.Clear();
                WebSocketClients.Add("El navegador debe usar POST /start-enrollment y GET /enrollment-status cada 0,5 s.");
            }
            else
            {
                WebSocketStatusLabel.Text = "●  Inactivo";
                WebSocketStatusLabel.TextColor = Color.FromRgb(244, 67, 54);
                WebSocketPortLabel.Text = "N/A";
                WebSocketClientCountLabel.Text = "—";
                WebSocketClients.Clear();
                WebSocketClients.Add("(Servicio no está corriendo)");
            }
        }

        private void UpdateVersionInfo()
        {
            if (_autoUpdater == null) return;

            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                string versionString = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
                UpdateCurrentVersionLabel.Text = $"v{versionString}";
                UpdateCurrentVersionLabel.TextColor = Color.FromRgb(33, 150, 243);
            }
            catch (Exception ex)
            {
                UpdateCurrentVersionLabel.Text = "Error al obtener versión";
                UpdateCurrentVersionLabel.TextColor = Color.FromRgb(244, 67, 54);
                Logger.Error("Error getting version: " + ex.Message);
            }
        }

        private async void OnTestButtonClicked(object sender, EventArgs e)
        {
            // Mirrors the disabled TestButton: without a scanner there is nothing to test and
            // check-in processing is left untouched.
            if (_scanner == null) return;

            // Suspend check-in processing while in test-scan.
            _scanner.ProcessCheckIns = false;
            try
            {
                var testScanPage = new TestScanPage(_scanner);
                await Navigation.PushModalAsync(testScanPage);
            }
            catch
            {
                // The test page resumes check-ins when it closes; they are restored here only if
                // building or pushing it throws.
                _scanner.ProcessCheckIns = true;
                throw;
            }
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            // Whitespace-only input is rejected. Accepted input is trimmed before it is stored, so
            // "  abc " is saved as "abc".
            if (string.IsNullOrWhiteSpace(TokenEntry.Text))
            {
                await DisplayAlert("Error", "El token no puede estar vacío", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(BackendUrlEntry.Text))
            {
                await DisplayAlert("Error", "La URL del backend no puede estar vacía", "OK");
                return;
            }

            Token = TokenEntry.Text.Trim();
            BackendUrl = BackendUrlEntry.Text.Trim();

            _settingsManager.SaveToken(Token);
            _settingsManager.SaveBackendUrl(BackendUrl);

            // The alert is awaited before the page closes, so the confirmation is still on screen
            // when the window goes away.
            await DisplayAlert("Configuración Guardada", "Los cambios se aplicarán en la próxima solicitud.", "OK");

            // Cerrar la ventana de Configuración en lugar de solo hacer PopModalAsync
            // PopModalAsync dentro de una ventana separada trabaja sobre el stack de la
            // ventana principal y puede causar navegaciones inesperadas.
            var settingsWindow = this.GetParentWindow();
            // The settings page is treated as living in its own window only when its parent window
            // differs from the main page's window. In that case the whole window is closed.
            if (settingsWindow != null && settingsWindow != Microsoft.Maui.Controls.Application.Current.MainPage.GetParentWindow())
            {
                Microsoft.Maui.Controls.Application.Current.CloseWindow(settingsWindow);
            }
            else
            {
                // This is the fallback when the page sits in the main window or has no parent
                // window yet.
                await Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// Closes the page in the same way as OnSaveClicked but saves nothing. Edits typed into the
        /// entries are discarded, and Token, BackendUrl and the stored settings are left unchanged.
        /// </summary>
        private async void OnCancelClicked(object sender, EventArgs e)
        {
            // Igual que OnSaveClicked: cerrar la ventana en lugar de hacer PopModalAsync
            var settingsWindow = this.GetParentWindow();
            if (settingsWindow != null && settingsWindow != Microsoft.Maui.Controls.Application.Current.MainPage.GetParentWindow())
            {
                Microsoft.Maui.Controls.Application.Current.CloseWindow(settingsWindow);
            }
            else
            {
                await Navigation.PopModalAsync();
            }
        }

        private async void OnUpdateCheckButtonClicked(object sender, EventArgs e)
        {
            if (_autoUpdater == null)
            {
                await DisplayAlert("Error", "El sistema de actualización no está disponible.", "OK");
                return;
            }

            // The button stays disabled for the whole check, so a second click cannot start a
            // parallel check. The finally block restores it on every path.
            UpdateCheckButton.IsEnabled = false;
            UpdateCheckButton.Text = "Verificando...";
            UpdateStatusLabel.Text = "Conectando al servidor de actualizaciones...";
            UpdateStatusLabel.TextColor = Color.FromRgb(33, 150, 243);

            bool updateFound = false;
            string latestVersion = "Error";
            // Used when the updater supplies no base URL. The same base URL is used for both
            // version.xml and the download.
            string updateBaseUrl = _autoUpdater.UpdateBaseUrl ?? "https://updates.example";

            try
            {
                // Task.Run moves the blocking .Result call off the UI thread. The inner catch
                // turns any network, timeout or parse failure into the "Error" value, so the outer
                // catch only sees failures in the UI code that follows.
                await Task.Run(() =>
                {
                    try
                    {
                        using (var client = new HttpClient())
                        {
                            // Limits the request to 10 seconds; a timeout ends up in the inner
                            // catch.
                            client.Timeout = TimeSpan.FromSeconds(10);
                            string versionXml = client.GetStringAsync($"{updateBaseUrl}/version.xml").Result;

                            string versionTag = "<version>";
                            string closeTag = "</version>";
                            int startIndex = versionXml.IndexOf(versionTag);
                            int endIndex = versionXml.IndexOf(closeTag);

                            // When either tag is missing, or the closing tag comes first,
                            // latestVersion keeps its initial "Error" value and the check is
                            // reported as a failure.
                            if (startIndex >= 0 && endIndex > startIndex)
                            {
                                startIndex += versionTag.Length;
                                latestVersion = versionXml.Substring(startIndex, endIndex - startIndex).Trim();

                                var currentVer = Assembly.GetExecutingAssembly().GetName().Version;
                                string currentVersionStr = $"{currentVer.Major}.{currentVer.Minor}.{currentVer.Build}.{currentVer.Revision}";

                                // Compare versions using Version class for proper comparison
                                var latestVer = new Version(latestVersion);
                                var installedVer = new Version(currentVersionStr);
                                updateFound = latestVer > installedVer;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Error checking for updates: " + ex.Message);
                        latestVersion = "Error";
                    }
                });

                // Stamped after every attempt, including failed ones.
                UpdateLastCheckLabel.Text = $"Última verificación: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

                // "Error" acts as the failure marker set both at declaration and in the inner
                // catch. Any other value is a version string read from the file.
                if (latestVersion != "Error")
                {
                    UpdateLatestVersionLabel.Text = $"v{latestVersion}";
                }
                else
                {
                    UpdateLatestVersionLabel.Text = "No disponible";
                }

                if (latestVersion == "Error")
                {
                    UpdateLatestVersionLabel.TextColor = Color.FromRgb(244, 67, 54);
                    UpdateStatusLabel.Text = "❌ Error al verificar actualizaciones. Verifica tu conexión a internet.";
                    UpdateStatusLabel.TextColor = Color.FromRgb(244, 67, 54);
                    await DisplayAlert("Error de Conexión", "No se pudo conectar al servidor de actualizaciones.\nVerifica tu conexión a internet.", "OK");
                }
                else if (updateFound)
                {
                    UpdateLatestVersionLabel.TextColor = Color.FromRgb(76, 175, 80);
                    UpdateStatusLabel.Text = $"✅ ¡Nueva versión disponible! v{latestVersion}";
                    UpdateStatusLabel.TextColor = Color.FromRgb(76, 175, 80);

                    bool userConfirmed = await DisplayAlert("Actualización Disponible",
                        $"Hay una nueva versión disponible: {latestVersion}\n\n¿Desea descargar e instalar la actualización ahora?",
                        "Sí", "No");

                    // The download is offered only when the server version is strictly newer and
                    // the user answers yes.
                    if (userConfirmed && _autoUpdater != null)
                    {
                        // The package URL is the base URL plus a file name built from the exact
                        // version text read from version.xml.
                        string downloadUrl = $"{updateBaseUrl}/LorsaRel-{latestVersion}.zip";
                        _autoUpdater.DownloadAndInstallUpdate(downloadUrl, latestVersion);
                    }
                }
                else
                {
                    UpdateLatestVersionLabel.TextColor = Color.FromRgb(76, 175, 80);
                    UpdateStatusLabel.Text = "✅ Tienes la última versión instalada";
                    UpdateStatusLabel.TextColor = Color.FromRgb(76, 175, 80);
                    await DisplayAlert("Actualizado", "Ya tienes la última versión de LorsaRel instalada.", "OK");
                }
            }
            catch (Exception ex)
            {
                UpdateStatusLabel.Text = "❌ Error al verificar actualizaciones";
                UpdateStatusLabel.TextColor = Color.FromRgb(244, 67, 54);
                Logger.Error("Error in update check: " + ex.Message);
                await DisplayAlert("Error", $"Error al verificar actualizaciones: {ex.Message}", "OK");
            }
            finally
            {
                // Runs on success, failure and early alert alike, so the button never stays stuck
                // in its "checking" state.
                UpdateCheckButton.IsEnabled = true;
                UpdateCheckButton.Text = "Verificar Actualizaciones Ahora";
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Back from the test page: the timers and the status handler released on disappearing
            // start again.
            if (_scanner != null)
            {
                // Removing before adding keeps exactly one subscription. On the first appearance
                // the constructor has already subscribed, and removing a handler that is not
                // attached does nothing.
                _scanner.OnStatusChanged -= Scanner_OnStatusChanged;
                _scanner.OnStatusChanged += Scanner_OnStatusChanged;
            }
            // The timers are null only after OnDisappearing. On the first appearance the
            // constructor has already started them, so no second timer is created.
            if (_readerUpdateTimer == null) StartReaderUpdateTimer();
            if (_enrollmentUpdateTimer == null) StartEnrollmentUpdateTimer();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The timers and the status handler are released here and started again in
            // OnAppearing. The null checks cover a page that disappears before construction has
            // finished.
            if (_scanner != null) _scanner.OnStatusChanged -= Scanner_OnStatusChanged;
            _readerUpdateTimer?.Stop();
            _readerUpdateTimer?.Dispose();
            // Setting the field to null is the signal OnAppearing checks before creating a
            // replacement timer.
            _readerUpdateTimer = null;
            _enrollmentUpdateTimer?.Stop();
            _enrollmentUpdateTimer?.Dispose();
            _enrollmentUpdateTimer = null;
        }
    }
}
