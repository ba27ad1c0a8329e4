namespace LorsaRel.Pages;

using Microsoft.Maui.Controls.Shapes;
using LorsaRel.Services;
using DPUruNet;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using System;

public partial class SettingsPage : ContentPage
{
    private Border AuthTabHeader = null!;
    private Label AuthTabLabel = null!;
    private Border ReaderTabHeader = null!;
    private Label ReaderTabLabel = null!;
    private Border WebSocketTabHeader = null!;
    private Label WebSocketTabLabel = null!;
    private Border UpdateTabHeader = null!;
    private Label UpdateTabLabel = null!;
    private ScrollView AuthTabContent = null!;
    private Entry BackendUrlEntry = null!;
    private Entry TokenEntry = null!;
    private ScrollView ReaderTabContent = null!;
    private Label ReaderStatusLabel = null!;
    private Label ReaderNameLabel = null!;
    private Label ReaderSerialLabel = null!;
    private Label ReaderIdLabel = null!;
    private Button TestButton = null!;
    private ScrollView WebSocketTabContent = null!;
    private Label WebSocketStatusLabel = null!;
    private Label WebSocketPortLabel = null!;
    private Label WebSocketClientCountLabel = null!;
    private CollectionView WebSocketClientsList = null!;
    private ScrollView UpdateTabContent = null!;
    private Label UpdateCurrentVersionLabel = null!;
    private Label UpdateLatestVersionLabel = null!;
    private Label UpdateStatusLabel = null!;
    private Label UpdateLastCheckLabel = null!;
    private Button UpdateCheckButton = null!;

    public SettingsPage()
    {
        // This builds every control and assigns the fields. It must run before LoadSettings and
        // the status refreshes, which dereference them.
        InitializeComponent();
        LoadSettings();
        UpdateBackendStatusUI();
        // A null sender and empty args reuse the event handler to fill the reader panel once at
        // construction.
        OnLectorStatusChanged(null, EventArgs.Empty);
        UpdateWebSocketStatusUI();
    }

    private async void OnTestButtonClicked(object? sender, EventArgs e)
    {
        // The alert is awaited first, so the capture only starts after the user confirms.
        await DisplayAlert("Prueba de Escaneo", "Coloque cualquier dedo en el lector y presione aceptar.", "OK");

        TestButton.IsEnabled = false;
        TestButton.Text = "Esperando dedo...";

        try
        {
            // A null capture is treated as no finger detected, not as an error.
            var capture = await ZKTecoManager.CaptureFingerprint();
            if (capture != null)
            {
                await DisplayAlert("Éxito", $"Huella leída correctamente.\nCalidad: {capture.Quality}", "OK");
            }
            else
            {
                await DisplayAlert("Cancelado", "No se detectó ninguna huella.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Fallo al leer huella: {ex.Message}", "OK");
        }
        finally
        {
            // Runs on success, cancel and exception alike, so the button is always restored.
            TestButton.IsEnabled = true;
            TestButton.Text = "Probar Huella";
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Handlers are attached on appear and detached in OnDisappearing. The two lists must stay
        // paired, or a hidden page keeps receiving events.
        APIServer.StatusChanged += OnLectorStatusChanged;
        ZKTecoManager.BackendStatusChanged += OnBackendStatusChanged;
        APIServer.WebSocketStatusChanged += OnWebSocketActivityChanged;
        APIServer.WebSocketClientsChanged += OnWebSocketClientsChanged;
        UpdateBackendStatusUI();
        UpdateWebSocketStatusUI();
        UpdateUpdateStatusUI();
        // Fire-and-forget. A finished check updates the labels and always shows an alert, even
        // when nothing is available.
        _ = CheckForUpdatesAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        APIServer.StatusChanged -= OnLectorStatusChanged;
        ZKTecoManager.BackendStatusChanged -= OnBackendStatusChanged;
        APIServer.WebSocketStatusChanged -= OnWebSocketActivityChanged;
        APIServer.WebSocketClientsChanged -= OnWebSocketClientsChanged;
    }

    private void LoadSettings()
    {
        BackendUrlEntry.Text = Preferences.Default.Get("BackendURL", "https://admin.lorsarel.example");
        TokenEntry.Text = Preferences.Default.Get("LannovanMonToken", "");
    }

    private void OnLectorStatusChanged(object? sender, EventArgs e)
    {
        string name = ZKTecoManager.DeviceName;
        string sn = ZKTecoManager.DeviceSerial;
        string id = ZKTecoManager.DeviceId;

        // The manager reports its state through fixed sentinel strings, so these comparisons must
        // match its exact text. Renaming a sentinel on either side silently stops the mapping to
        // the friendlier labels.
        if (name == "No inicializado")
            name = "Buscando lector...";
        else if (name == "No encontrado")
            name = "Ninguno";

        if (sn == "Error" || sn == "Pendiente")
            sn = "N/A";
        if (id == "Error" || id == "Pendiente")
            id = "N/A";

        // The status event may be raised off the UI thread. The strings are read and mapped before
        // marshalling, so the closure shows the values from this call, while IsConnected is read
        // later when the callback runs.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (ZKTecoManager.IsConnected)
            {
                ReaderStatusLabel.Text = "●  Conectado";
                ReaderStatusLabel.TextColor = Colors.Green;
                TestButton.IsEnabled = true;
            }
            else
            {
                ReaderStatusLabel.Text = "●  Desconectado";
                ReaderStatusLabel.TextColor = (Color)Application.Current!.Resources["ErrorRed"];
                TestButton.IsEnabled = false;
            }

            ReaderNameLabel.Text = name;
            ReaderSerialLabel.Text = sn;
            ReaderIdLabel.Text = id;
        });

        // Re-actualizar en 1.5s en caso de que el evento llegue mientras los datos aún se están descargando
        if (name == "Buscando lector..." || sn == "N/A")
        {
            // This reschedules itself. Each pass that still sees "Buscando lector..." or a missing
            // serial queues another check 1.5 s later, so polling continues until both name and
            // serial resolve. Only the serial is tested, so an id stuck at "N/A" alone does not
            // keep it going.
            _ = Task.Delay(1500).ContinueWith(_ =>
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    OnLectorStatusChanged(null, EventArgs.Empty);
                });
            });
        }
    }

    private void OnBackendStatusChanged(object? sender, bool connected)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            UpdateBackendStatusUI();
        });
    }

    private void UpdateBackendStatusUI()
    {
        if (ZKTecoManager.IsBackendConnected)
        {
            AuthStatusLabel.Text = "Estado: Conectado";
            AuthStatusLabel.TextColor = Colors.Green;
        }
        else
        {
            AuthStatusLabel.Text = "Estado: Desconectado";
            AuthStatusLabel.TextColor = (Color)Application.Current!.Resources["ErrorRed"];
        }
    }

    private void OnWebSocketActivityChanged(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            WebSocketStatusLabel.Text = "●  Activo";
            WebSocketStatusLabel.TextColor = Colors.Green;
        });
    }

    private void OnWebSocketClientsChanged(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            UpdateWebSocketStatusUI();
            // Setting null first forces the CollectionView to re-read the list. Assigning the same
            // collection instance again would not refresh the rows.
            WebSocketClientsList.ItemsSource = null;
            WebSocketClientsList.ItemsSource = APIServer.WebSocketClients;
        });
    }

    private void UpdateWebSocketStatusUI()
    {
        // A port of zero or less means the server has not bound one, so it is shown as "N/A".
        WebSocketPortLabel.Text = APIServer.WebSocketPort > 0
            ? APIServer.WebSocketPort.ToString()
            : "N/A";

        WebSocketClientCountLabel.Text = APIServer.WebSocketClientCount.ToString();

        // Same null-then-reassign step, so a list that changed in place is redrawn.
        WebSocketClientsList.ItemsSource = null;
        WebSocketClientsList.ItemsSource = APIServer.WebSocketClients;
    }

    private async void TabTap(object? sender, TappedEventArgs e)
    {
        AuthTabContent.IsVisible = false;
        ReaderTabContent.IsVisible = false;
        WebSocketTabContent.IsVisible = false;
        UpdateTabContent.IsVisible = false;

        // Every header and pane is reset first and then only the tapped one is highlighted. An
        // unknown or missing parameter leaves all panes hidden.
        AuthTabHeader.SetDynamicResource(Border.BackgroundColorProperty, "BgLight");
        AuthTabHeader.StrokeThickness = 0;
        AuthTabLabel.SetDynamicResource(Label.TextColorProperty, "TextGray");
        ReaderTabHeader.SetDynamicResource(Border.BackgroundColorProperty, "BgLight");
        ReaderTabHeader.StrokeThickness = 0;
        ReaderTabLabel.SetDynamicResource(Label.TextColorProperty, "TextGray");
        WebSocketTabHeader.SetDynamicResource(Border.BackgroundColorProperty, "BgLight");
        WebSocketTabHeader.StrokeThickness = 0;
        WebSocketTabLabel.SetDynamicResource(Label.TextColorProperty, "TextGray");
        UpdateTabHeader.SetDynamicResource(Border.BackgroundColorProperty, "BgLight");
        UpdateTabHeader.StrokeThickness = 0;
        UpdateTabLabel.SetDynamicResource(Label.TextColorProperty, "TextGray");

        switch (e.Parameter as string)
        {
            case "Auth":
                AuthTabContent.IsVisible = true;
                AuthTabHeader.SetDynamicResource(Border.BackgroundColorProperty, "PrimaryBlue");
                AuthTabHeader.StrokeThickness = 0;
                // A direct TextColor replaces the dynamic resource binding. The reset above
                // re-applies "TextGray" on the next tap, so the reset must keep running before the
                // switch.
                AuthTabLabel.TextColor = Colors.White;
                break;
            case "Reader":
                ReaderTabContent.IsVisible = true;
                ReaderTabHeader.SetDynamicResource(Border.BackgroundColorProperty, "PrimaryBlue");
                ReaderTabHeader.StrokeThickness = 0;
                ReaderTabLabel.TextColor = Colors.White;
                break;
            case "WebSocket":
                WebSocketTabContent.IsVisible = true;
                WebSocketTabHeader.SetDynamicResource(Border.BackgroundColorProperty, "PrimaryBlue");
                WebSocketTabHeader.StrokeThickness = 0;
                WebSocketTabLabel.TextColor = Colors.White;
                break;
            case "Update":
                UpdateTabContent.IsVisible = true;
                UpdateTabHeader.SetDynamicResource(Border.BackgroundColorProperty, "PrimaryBlue");
                UpdateTabHeader.StrokeThickness = 0;
                UpdateTabLabel.TextColor = Colors.White;
                UpdateUpdateStatusUI();
                // Opening the Update tab starts a new check every time, and each finished check
                // shows an alert.
                _ = CheckForUpdatesAsync();
                break;
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // An empty entry is stored as an empty string, never null.
        var url = BackendUrlEntry.Text ?? "";
        var token = TokenEntry.Text ?? "";
        Preferences.Default.Set("BackendURL", url);
        Preferences.Default.Set("LannovanMonToken", token);
        // The preferences must be written before the reload, since the reload is expected to pick
        // up the stored values.
        ZKTecoManager.ReloadBackendConfiguration();

        await DisplayAlert("Configuración", "Configuración guardada y aplicada.", "OK");
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        // Cancel leaves the page only when the backend is configured. Otherwise the screen stays
        // open, so a terminal cannot leave setup without settings.
        if (ZKTecoManager.IsBackendConfigured)
            await (Shell.Current?.GoToAsync("..") ?? Task.CompletedTask);
    }

    private void UpdateUpdateStatusUI()
    {
        var current = UpdateService.CurrentVersion;
        UpdateCurrentVersionLabel.Text = current ?? "Cargando...";

        // Mostrar la última versión disponible desde el Release consultado, no la versión
        // instalada. Si no se ha consultado o no hay release todavía, usar la de instalada.
        var latest = UpdateService.LatestVersion ?? UpdateService.CurrentVersion;
        UpdateLatestVersionLabel.Text = latest ?? "No verificada";

        // Determinar y reflejar el estado desde UpdateService.Status cuando sea posible.
        var status = UpdateService.Status;

        if (status == "Checking")
        {
            UpdateStatusLabel.Text = "Verificando...";
            UpdateStatusLabel.TextColor = (Color)Application.Current!.Resources["PrimaryBlue"];
            UpdateCheckButton.IsEnabled = false;
        }
        else if (status == "UpdateAvailable")
        {
            UpdateStatusLabel.Text = "Actualización disponible";
            UpdateStatusLabel.TextColor = Colors.Orange;
            UpdateCheckButton.IsEnabled = true;

            // Si tenemos la información del release, mostrar detalles adicionales
            var release = UpdateService.LastRelease;
            if (release != null)
            {
                // Mantener la última versión mostrada desde el release
                UpdateLatestVersionLabel.Text = release.Version;
            }
        }
        else if (status == "NoUpdate")
        {
            UpdateStatusLabel.Text = "Aplicación actualizada";
            UpdateStatusLabel.TextColor = Colors.Green;
            UpdateCheckButton.IsEnabled = true;
        }
        else if (status != null && (status.StartsWith("Error") || status == "Timeout"))
        {
            UpdateStatusLabel.Text = "Error al verificar";
            UpdateStatusLabel.TextColor = (Color)Application.Current!.Resources["ErrorRed"];
            UpdateCheckButton.IsEnabled = true;
        }
        else
        {
            // Estado por defecto si no tenemos un estado reciente
            UpdateStatusLabel.Text = "No verificada";
            UpdateStatusLabel.TextColor = (Color)Application.Current!.Resources["TextGray"];
            UpdateCheckButton.IsEnabled = true;
        }

        // The check time is converted to local time for display.
        UpdateLastCheckLabel.Text = UpdateService.LastCheckTime != null
            ? $"Última verificación: {UpdateService.LastCheckTime.Value.ToLocalTime():yyyy-MM-dd HH:mm:ss}"
            : "Última verificación: Nunca";
    }

    private async void OnUpdateCheckButtonClicked(object? sender, EventArgs e)
    {
        UpdateCheckButton.IsEnabled = false;
        UpdateCheckButton.Text = "Verificando...";

        // The button stays disabled with its busy text until the check and any alert it raises are
        // dismissed.
        await CheckForUpdatesAsync();

        UpdateCheckButton.IsEnabled = true;
        UpdateCheckButton.Text = "Verificar Actualizaciones Ahora";
    }

    private async Task CheckForUpdatesAsync()
    {
        // A true result means an update is available. False covers both "no update" and a failed
        // check, which the branches below tell apart.
        var result = await UpdateService.CheckForUpdatesAsync();
        UpdateUpdateStatusUI();

        if (result)
        {
            var release = UpdateService.LastRelease;
            if (release != null)
            {
                await DisplayAlert("Actualización Disponible",
                    $"Hay una nueva versión disponible: {release.Version}\n\nLa actualización se descargará e instalará automáticamente.",
                    "OK");
            }
        }
        else
        {
            // Mostrar mensaje más descriptivo con los datos disponibles.
            var current = UpdateService.CurrentVersion ?? "desconocida";
            var release = UpdateService.LastRelease;

            if (release != null)
            {
                var available = release.Version;
                var msg = $"Versión instalada: {current}\nÚltima versión disponible: {available}\n\nNo hay actualizaciones disponibles en este momento.";
                await DisplayAlert("Actualizaciones", msg, "OK");
            }
            else
            {
                var status = UpdateService.Status;
                var lastCheck = UpdateService.LastCheckTime?.ToString("yyyy-MM-dd HH:mm:ss");
                var msg = $"Versión instalada: {current}\nEstado de actualizaciones: {status ?? "desconocido"}";
                if (!string.IsNullOrEmpty(lastCheck)) msg += $"\nÚltima verificación: {lastCheck}";

                // No se pudo obtener la última versión (sin conexión, API bloqueada, etc.)
                if (status == "UpdateAvailable" && release == null)
                {
                    msg += "\n\nSe pudo detectar disponibilidad pero no se pudo obtener el changelog.";
                }
                else if (status != null && status.StartsWith("Error"))
                {
                    msg += "\n\nHubo un error consultando GitHub (posible bloqueo, límite de API o falta de conexión).";
                }
                else if (status == "NoUpdate")
                {
                    msg += "\n\nLa aplicación está actualizada con la versión disponible.";
                }
                else
                {
                    msg += "\n\nNo se pudo comprobar si hay una actualización.";
                }

                await DisplayAlert("Actualizaciones", msg, "OK");
            }
        }
    }

    private void InitializeComponent()
    {
        Title = "Configuración del Monitor";
        BackgroundColor = GetResourceColor("BgLight");

        // Pestañas
        AuthTabLabel = new Label
        {
            Text = "Autenticación",
            FontSize = 14,
            FontFamily = "SegoeUIBold",
            TextColor = Colors.White
        };
        AuthTabHeader = CreateTabHeader(AuthTabLabel, "PrimaryBlue");

        ReaderTabLabel = CreateValueLabel("Lector", 14, "TextGray");
        ReaderTabHeader = CreateTabHeader(ReaderTabLabel, "BgLight");

        WebSocketTabLabel = CreateValueLabel("Registro", 14, "TextGray");
        WebSocketTabHeader = CreateTabHeader(WebSocketTabLabel, "BgLight");

        UpdateTabLabel = CreateValueLabel("Actualizar", 14, "TextGray");
        UpdateTabHeader = CreateTabHeader(UpdateTabLabel, "BgLight");

        var tabBar = new HorizontalStackLayout
        {
            Spacing = 0,
            Margin = new Thickness(0, 0, 0, 20),
            Children = { AuthTabHeader, ReaderTabHeader, WebSocketTabHeader, UpdateTabHeader }
        };
        Grid.SetRow(tabBar, 0);

        // Autenticación
        BackendUrlEntry = new Entry
        {
            Placeholder = "https://admin.lorsarel.example",
            FontSize = 14,
            HeightRequest = 40
        };

        TokenEntry = new Entry
        {
            Placeholder = "Token",
            FontSize = 14,
            HeightRequest = 40,
            IsPassword = true
        };

        AuthTabContent = new ScrollView
        {
            IsVisible = true,
            Content = new VerticalStackLayout
            {
                Spacing = 20,
                Padding = new Thickness(20),
                Children =
                {
                    CreateCaption("URL del Backend:", false),
                    BackendUrlEntry,
                    CreateCaption("Token de Monitor (LANNOVAN_MON_...):"),
                    TokenEntry,
                    CreateHint("El token de monitor se utiliza para autenticar este terminal con el backend.\nPresione F5 en cualquier momento para abrir esta ventana.", new Thickness(0, 20, 0, 0))
                }
            }
        };

        // Lector
        ReaderStatusLabel = CreateValueLabel("●  Desconectado", 16, "ErrorRed");
        ReaderNameLabel = CreateValueLabel("Ninguno", 14, "TextGray");
        ReaderSerialLabel = CreateValueLabel("N/A", 14, "TextGray");
        ReaderIdLabel = CreateValueLabel("N/A", 14, "TextGray");

        TestButton = new Button
        {
            Text = "Probar Huella",
            FontSize = 14,
            FontFamily = "SegoeUIBold",
            BackgroundColor = GetResourceColor("PrimaryBlue"),
            TextColor = Colors.White,
            WidthRequest = 150,
            HeightRequest = 40,
            CornerRadius = 4,
            IsEnabled = false
        };
        TestButton.Clicked += OnTestButtonClicked;

        ReaderTabContent = new ScrollView
        {
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 20,
                Padding = new Thickness(20),
                Children =
                {
                    CreateCaption("Estado del Lector:", false),
                    ReaderStatusLabel,
                    CreateCaption("Dispositivo:"),
                    ReaderNameLabel,
                    CreateCaption("Número de Serie:"),
                    ReaderSerialLabel,
                    CreateCaption("ID del Dispositivo:"),
                    ReaderIdLabel,
                    CreateHint("El lector se conecta y desconecta automáticamente.\nNo es necesario reiniciar la aplicación.", new Thickness(0, 20, 0, 0)),
                    new BoxView
                    {
                        HeightRequest = 2,
                        BackgroundColor = Color.FromRgb(224, 224, 224),
                        Margin = new Thickness(0, 30, 0, 0)
                    },
                    CreateCaption("Prueba de Escaneo:"),
                    TestButton
                }
            }
        };

        // Registro
        WebSocketStatusLabel = CreateValueLabel("●  Inactivo", 16, "ErrorRed");
        WebSocketPortLabel = CreateValueLabel("N/A", 14, "TextGray");
        WebSocketClientCountLabel = CreateValueLabel("—", 14, "TextGray");

        WebSocketClientsList = new CollectionView();
        WebSocketClientsList.SetBinding(ItemsView.ItemsSourceProperty, "WebSocketClients");

        var clientsBorder = new Border
        {
            Padding = new Thickness(10),
            BackgroundColor = Colors.White,
            StrokeThickness = 1,
            Stroke = new SolidColorBrush(Color.FromRgb(224, 224, 224)),
            HeightRequest = 150,
            Content = new ScrollView { Content = WebSocketClientsList }
        };

        WebSocketTabContent = new ScrollView
        {
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 20,
                Padding = new Thickness(20),
                Children =
                {
                    CreateCaption("Estado del servidor de registro:", false),
                    WebSocketStatusLabel,
                    CreateCaption("Puerto:"),
                    WebSocketPortLabel,
                    CreateCaption("Uso (frontend):"),
                    WebSocketClientCountLabel,
                    CreateCaption("Instrucciones:"),
                    clientsBorder,
                    CreateHint("El navegador debe llamar POST /start-enrollment para iniciar\ny GET /enrollment-status cada 0,5 s para recibir las 3 capturas.", new Thickness(0, 20, 0, 0))
                }
            }
        };

        // Actualizar
        UpdateCurrentVersionLabel = CreateValueLabel("Cargando...", 16, "PrimaryBlue");
        UpdateLatestVersionLabel = CreateValueLabel("No verificada", 16, "TextGray");
        UpdateStatusLabel = CreateValueLabel("La aplicación verifica actualizaciones cada 10 minutos", 14, "TextGray");
        UpdateLastCheckLabel = CreateHint("Última verificación: Nunca", new Thickness(0, 10, 0, 0));

        UpdateCheckButton = new Button
        {
            Text = "Verificar Actualizaciones Ahora",
            FontSize = 14,
            FontFamily = "SegoeUIBold",
            BackgroundColor = GetResourceColor("PrimaryBlue"),
            TextColor = Colors.White,
            WidthRequest = 250,
            HeightRequest = 45,
            CornerRadius = 4,
            Margin = new Thickness(0, 20, 0, 0)
        };
        UpdateCheckButton.Clicked += OnUpdateCheckButtonClicked;

        UpdateTabContent = new ScrollView
        {
            IsVisible = false,
            Content = new VerticalStackLayout
            {
                Spacing = 20,
                Padding = new Thickness(20),
                Children =
                {
                    CreateCaption("Versión Actual:", false),
                    UpdateCurrentVersionLabel,
                    CreateCaption("Última Versión Disponible:"),
                    UpdateLatestVersionLabel,
                    CreateCaption("Estado:"),
                    UpdateStatusLabel,
                    UpdateLastCheckLabel,
                    UpdateCheckButton,
                    CreateHint("La aplicación se actualiza automáticamente cuando hay una nueva versión disponible.\nLas actualizaciones se descargan e instalan con tu confirmación.", new Thickness(0, 20, 0, 0))
                }
            }
        };

        var tabContent = new Grid
        {
            Children = { AuthTabContent, ReaderTabContent, WebSocketTabContent, UpdateTabContent }
        };
        Grid.SetRow(tabContent, 1);

        var card = new Border
        {
            Padding = new Thickness(20),
            BackgroundColor = Colors.White,
            Margin = new Thickness(20, 20, 20, 0),
            Shadow = new Shadow
            {
                Brush = Brush.Black,
                Opacity = 0.1f,
                Radius = 10,
                Offset = new Point(0, 2)
            },
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                },
                Children = { tabBar, tabContent }
            }
        };
        Grid.SetRow(card, 0);

        // Botones inferiores
        var cancelButton = new Button
        {
            Text = "Cancelar",
            WidthRequest = 90,
            HeightRequest = 40,
            BackgroundColor = Colors.White,
            TextColor = GetResourceColor("TextGray"),
            BorderWidth = 1,
            BorderColor = Color.FromRgb(200, 200, 200),
            CornerRadius = 4,
            FontSize = 14,
            FontFamily = "SegoeUIRegular"
        };
        cancelButton.Clicked += OnCancelClicked;

        var saveButton = new Button
        {
            Text = "Guardar",
            WidthRequest = 90,
            HeightRequest = 40,
            BackgroundColor = GetResourceColor("PrimaryBlue"),
            TextColor = Colors.White,
            CornerRadius = 4,
            FontSize = 14,
            FontFamily = "SegoeUIBold"
        };
        saveButton.Clicked += OnSaveClicked;

        var buttonRow = new HorizontalStackLayout
        {
            Spacing = 15,
            VerticalOptions = LayoutOptions.Center,
            Children = { cancelButton, saveButton }
        };
        Grid.SetColumn(buttonRow, 1);

        var footer = new Grid
        {
            Padding = new Thickness(20),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            Children = { buttonRow }
        };
        Grid.SetRow(footer, 1);

        Content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            Children = { card, footer }
        };
    }

    /// <summary>
    /// The cast throws when the key is missing from the application resources, so every key used
    /// here must exist there.
    /// </summary>
    private static Color GetResourceColor(string key) => (Color)Application.Current!.Resources[key];

    /// <summary>
    /// Headers start with no stroke. TabTap also sets StrokeThickness to 0, so selection is shown
    /// only by background and text color.
    /// </summary>
    private static Border CreateTabHeader(Label label, string backgroundKey) => new Border
    {
        BackgroundColor = GetResourceColor(backgroundKey),
        Padding = new Thickness(20, 10),
        StrokeThickness = 0,
        Content = label
    };

    /// <summary>
    /// Only the first caption of each pane passes false, so it sits flush with the pane's padding.
    /// </summary>
    private static Label CreateCaption(string text, bool withTopMargin = true)
    {
        var label = new Label
        {
            Text = text,
            FontSize = 14,
            FontFamily = "SegoeUIBold",
            TextColor = GetResourceColor("TextGray")
        };
        if (withTopMargin)
            label.Margin = new Thickness(0, 20, 0, 0);
        return label;
    }

    private static Label CreateValueLabel(string text, double fontSize, string colorKey) => new Label
    {
        Text = text,
        FontSize = fontSize,
        FontFamily = "SegoeUIRegular",
        TextColor = GetResourceColor(colorKey)
    };

    private static Label CreateHint(string text, Thickness margin) => new Label
    {
        Text = text,
        FontSize = 12,
        FontFamily = "SegoeUIRegular",
        FontAttributes = FontAttributes.Italic,
        TextColor = Color.FromRgb(150, 150, 150),
        Margin = margin
    };
}
