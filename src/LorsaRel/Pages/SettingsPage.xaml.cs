/*
 * Builds the settings page UI in code: a white card with a bar of four tab headers above four
 * stacked scroll views, and a footer with Cancel and Save buttons. At start only the
 * authentication tab is visible and only its header is primary blue, so switching tabs means
 * toggling visibility and header colors. Colors come from application resources by key, so those
 * keys must exist before the page is built.
 */
namespace LorsaRel.Pages;

using Microsoft.Maui.Controls.Shapes;
using LorsaRel.Services;
using DPUruNet;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;
using System;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// The null! initializers only silence nullable warnings, so these fields stay null until
    /// InitializeComponent runs.
    /// </summary>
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

    /// <summary>
    /// The clients list binds ItemsSource to "WebSocketClients" on the page's BindingContext, so it
    /// stays empty until a context with that property is set. TestButton starts disabled.
    /// </summary>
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
    /// Throws if no application exists, the key is absent or the value is not a Color.
    /// </summary>
    private static Color GetResourceColor(string key) => (Color)Application.Current!.Resources[key];

    /// <summary>
    /// Headers have no stroke, so SwitchTab shows the selection only by background and text color.
    /// </summary>
    private static Border CreateTabHeader(Label label, string backgroundKey) => new Border
    {
        BackgroundColor = GetResourceColor(backgroundKey),
        Padding = new Thickness(20, 10),
        StrokeThickness = 0,
        Content = label
    };

    /// <summary>
    /// The first caption of each tab passes false. Later captions get 20 on top of the stack
    /// spacing of 20, which leaves a gap of 40.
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

    /// <summary>
    /// Hints use a fixed gray rather than a resource color.
    /// </summary>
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
