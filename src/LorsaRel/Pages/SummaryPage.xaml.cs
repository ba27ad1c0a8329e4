using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using LorsaRel.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using SkiaSharp;
using MauiColor = Microsoft.Maui.Graphics.Color;

namespace LorsaRel.Pages;

public partial class SummaryPage : ContentPage
{
    private WorkoutCalendar? _workoutCalendar;
    private string? _memberImageUrl;
    private string? _memberName;
    private BackendResponse? _response;
    private ImageSource? _preloadedMemberImage;
    private double _lastAllocatedWidth = 0;
    private double _lastAllocatedHeight = 0;

    public SummaryPage(BackendResponse response, ImageSource? preloadedMemberImage = null)
    {
        InitializeComponent();
        _response = response;
        _workoutCalendar = response?.WorkoutCalendar;
        _memberImageUrl = response?.MemberImageUrl;
        _memberName = response?.MemberName;
        _preloadedMemberImage = preloadedMemberImage;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // LoadData is async void. It returns at the first await, the image download, so
        // UpdateLayout runs before the image, the access info and the calendar are filled in.
        LoadData();
        // Also runs on appearing, because OnSizeAllocated may fire before the header has its text
        // and height.
        UpdateLayout();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        _lastAllocatedWidth = width;
        _lastAllocatedHeight = height;
        UpdateLayout();
        
        // Después del layout, verificar nuevamente en el siguiente ciclo
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Runs after the current layout pass, once CardsGrid and the ScrollView have real
            // heights.
            VerifyAndAdjustLayout();
        });
    }

    private void VerifyAndAdjustLayout()
    {
        if (CardsGrid == null || MembershipCard == null || PictureCard == null || CalendarCard == null)
            return;

        // Esperar un ciclo más para que el layout se estabilice
        Task.Delay(100).ContinueWith(_ =>
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Verificar si el contenido se desborda
                if (CardsGrid.Height <= 0)
                    return;
                    
                // Only applies while CardsGrid sits directly inside a ScrollView; with any other
                // parent nothing is adjusted.
                var scrollView = CardsGrid.Parent as ScrollView;
                if (scrollView == null)
                    return;
                
                double availableHeight = scrollView.Height;
                double contentHeight = CardsGrid.Height;
                
                // Si el contenido se desborda, reducir aún más
                if (contentHeight > availableHeight && availableHeight > 0)
                {
                    // Current scale is recovered from the height UpdateLayout applied, relative to
                    // the 420 base height.
                    double currentScale = MembershipCard.HeightRequest / 420.0;
                    // Shrinks in proportion to the overflow, keeping a 30 margin; e.g. content
                    // 900, available 630, current scale 1.0 gives (600/900)*1.0 ≈ 0.667.
                    double additionalScale = (availableHeight - 30) / contentHeight * currentScale;
                    
                    // Applies only when this shrinks the cards further and stays above 0.3;
                    // otherwise the ScrollView is left to scroll the overflow.
                    if (additionalScale < currentScale && additionalScale > 0.3)
                    {
                        int finalHeight = (int)(420 * additionalScale);
                        int finalCardWidth = (int)(286 * additionalScale);
                        int finalPictureWidth = (int)(420 * additionalScale);
                        int finalCalendarWidth = (int)(420 * additionalScale);
                        
                        MembershipCard.WidthRequest = finalCardWidth;
                        MembershipCard.HeightRequest = finalHeight;
                        PictureCard.WidthRequest = finalPictureWidth;
                        PictureCard.HeightRequest = finalHeight;
                        CalendarCard.WidthRequest = finalCalendarWidth;
                        CalendarCard.HeightRequest = finalHeight;
                    }
                }
            });
        });
    }

    private void UpdateLayout()
    {
        if (CardsGrid == null || MembershipCard == null || PictureCard == null || CalendarCard == null || MemberNameHeader == null)
            return;

        // Calcular el ancho disponible para el grid de tarjetas
        double currentWidth = Width > 0 ? Width : _lastAllocatedWidth;
        // With no valid width the cards are never considered too wide, so the horizontal layout is
        // kept.
        double gridAvailableWidth = currentWidth > 0 ? currentWidth : double.PositiveInfinity; // Sin límite si la página no tiene dimensiones válidas
        
        // Calcular altura disponible: Height de la página menos padding y nombre
        double componentHeightForLayout = 0;
        
        // Estimar altura del nombre (si ya está renderizado, usar su altura real)
        if (MemberNameHeader.Height > 0)
        {
            componentHeightForLayout = MemberNameHeader.Height + MemberNameHeader.Margin.Top + MemberNameHeader.Margin.Bottom;
        }
        else
        {
            // Si no está renderizado, usar una altura estimada
            componentHeightForLayout = 120;
        }
        
        // Usar la altura de la página o la altura asignada
        double currentHeight = Height > 0 ? Height : _lastAllocatedHeight;
        // Subtracts the 20 page padding on top and bottom, then the name header. In the vertical
        // layout the padding is set to 10, so this keeps a little extra room.
        double availableHeight = currentHeight - (20 * 2) - componentHeightForLayout;
        if (availableHeight <= 0 && _lastAllocatedHeight > 0)
        {
            availableHeight = _lastAllocatedHeight - (20 * 2) - componentHeightForLayout;
        }
        
        // Definir tamaños originales
        int cardSpacing = 10;
        int verticalSpacing = 10;
        int originalMembershipWidth = 286;
        int originalMembershipHeight = 420;
        int originalPictureWidth = 420;
        int originalPictureHeight = 420;
        int originalCalendarWidth = 420;
        int originalCalendarHeight = 420;
        
        // Calcular ancho total si estuvieran en una fila
        int totalWidthInRow = originalMembershipWidth + cardSpacing + originalPictureWidth + cardSpacing + originalCalendarWidth;
        
        // Escala principal para verificar si necesitamos reducir o cambiar layout
        double scale = 1.0;
        
        // Usar layout vertical cuando el ancho disponible no alcanza para las tres cards en una fila
        bool useVerticalLayout = gridAvailableWidth < totalWidthInRow && gridAvailableWidth > 0;
        
        // Si está en layout vertical, verificar si necesitamos reducir basado en la altura disponible
        if (useVerticalLayout && availableHeight < (originalMembershipHeight * 2 + verticalSpacing) && availableHeight > 0)
        {
            // Cálculo de escala para layout vertical
            double verticalTotalHeight = originalMembershipHeight * 2 + verticalSpacing;
            if (availableHeight > 0)
            {
                // Keeps 20 of slack; e.g. available 630 gives (630-20)/850 ≈ 0.718. The horizontal
                // layout is never scaled here, only by VerifyAndAdjustLayout.
                scale = (availableHeight - 20) / verticalTotalHeight;
                if (scale < 0.4) scale = 0.4; // Reducción máxima del 60%
            }
            else
            {
                scale = 0.4; // Escala mínima si no hay altura disponible
            }
        }
        
        // Si cambiar a layout vertical, mover cards
        if (useVerticalLayout)
        {
            // Cambiar a layout vertical:
            // Membership y Picture en la primera fila
            // Calendar ocupa todo el ancho (2 columnas)
            
            // Reordenar y reposicionar cards
            CardsGrid.SetColumn(MembershipCard, 0);
            CardsGrid.SetRow(MembershipCard, 0);
            
            CardsGrid.SetColumn(PictureCard, 1);
            CardsGrid.SetRow(PictureCard, 0);
            
            CardsGrid.SetColumn(CalendarCard, 0);
            // The span has to be reset to 1 in the horizontal branch, otherwise it would stay at 2
            // after switching back.
            CardsGrid.SetColumnSpan(CalendarCard, 2); // Calendar ocupa ambas columnas
            CardsGrid.SetRow(CalendarCard, 1);
            
            // Padding lateral para layout vertical (10px por lado)
            if (PageRoot != null)
            {
                PageRoot.Padding = new Thickness(10);
            }
        }
        else
        {
            // Layout horizontal (original)
            CardsGrid.SetColumn(MembershipCard, 0);
            CardsGrid.SetRow(MembershipCard, 0);
            
            CardsGrid.SetColumn(PictureCard, 1);
            CardsGrid.SetRow(PictureCard, 0);
            
            CardsGrid.SetColumn(CalendarCard, 2);
            CardsGrid.SetColumnSpan(CalendarCard, 1);
            CardsGrid.SetRow(CalendarCard, 0);
            
            // Padding de 20px en layout horizontal
            if (PageRoot != null)
            {
                PageRoot.Padding = new Thickness(20);
            }
        }
        
        // Aplicar escala final
        int finalMembershipWidth = (int)(originalMembershipWidth * scale);
        int finalMembershipHeight = (int)(originalMembershipHeight * scale);
        int finalPictureWidth = (int)(originalPictureWidth * scale);
        int finalPictureHeight = (int)(originalPictureHeight * scale);
        int finalCalendarWidth = (int)(originalCalendarWidth * scale);
        int finalCalendarHeight = (int)(originalCalendarHeight * scale);
        
        MembershipCard.WidthRequest = finalMembershipWidth;
        MembershipCard.HeightRequest = finalMembershipHeight;
        
        PictureCard.WidthRequest = finalPictureWidth;
        PictureCard.HeightRequest = finalPictureHeight;
        
        CalendarCard.WidthRequest = finalCalendarWidth;
        CalendarCard.HeightRequest = finalCalendarHeight;
    }

    private async void LoadData()
    {
        // Mostrar nombre del miembro en la parte superior
        if (!string.IsNullOrEmpty(_memberName))
        {
            MemberNameHeader.Text = _memberName;
        }

        // Cargar iconos SVG
        // Calendario: icono en negro
        CalendarIcon.Source = SvgImageLoader.LoadSvg("calendar_icon.svg", SKColors.Black);
        // Racha de días: fire_icon.svg, color verde #4CAF50
        FireIcon.Source = SvgImageLoader.LoadSvg("fire_icon.svg", SKColor.Parse("#4CAF50"));
        // Vencimiento: calendar_icon.svg, color #7A73FF
        ExpiryDateIcon.Source = SvgImageLoader.LoadSvg("calendar_icon.svg", SKColor.Parse("#7A73FF"));
        
        // Cargar imagen del miembro (preloaded o descargar)
        if (_preloadedMemberImage != null)
        {
            MemberImage.Source = _preloadedMemberImage;
        }
        else if (!string.IsNullOrEmpty(_memberImageUrl))
        {
            // Descargar imagen directamente del backend
            try
            {
                // Any failure, whether network, HTTP status or a bad URL, falls back to the member
                // icon in the catch below.
                using (var httpClient = new HttpClient())
                {
                    var imageBytes = await httpClient.GetByteArrayAsync(_memberImageUrl);
                    // The factory makes a new MemoryStream over the same bytes each time, so the
                    // source can be read more than once.
                    MemberImage.Source = ImageSource.FromStream(() => new MemoryStream(imageBytes));
                }
            }
            catch
            {
                // Fallback a icono SVG
                MemberImage.Source = SvgImageLoader.LoadSvg("member.svg", SKColor.Parse("#635BFF"));
            }
        }
        else
        {
            // Si no hay imagen, usar icono SVG
            MemberImage.Source = SvgImageLoader.LoadSvg("member.svg", SKColor.Parse("#635BFF"));
        }
        
        LoadAccessInfo();
        
        if (_workoutCalendar != null)
        {
            BuildCalendar();
        }
    }

    private void LoadAccessInfo()
    {
        // Extraer información de acceso, fecha de inicio y vigencia del backend
        if (_response?.Data != null)
        {
            try
            {
                // data puede ser JsonElement dependiendo de la configuración
                if (_response.Data is JsonElement dataElement && dataElement.ValueKind == JsonValueKind.Object)
                {
                    // Usar la membresía del check-in (membershipInstance o, si no existe, membership)
                    var checkIn = dataElement.TryGetProperty("checkIn", out var checkInProp) && checkInProp.ValueKind == JsonValueKind.Object
                        ? checkInProp
                        : (JsonElement?)null;

                    JsonElement membershipToUse = default;
                    bool found = false;

                    if (checkIn.HasValue)
                    {
                        if (checkIn.Value.TryGetProperty("membershipInstance", out var membershipInstance) && membershipInstance.ValueKind == JsonValueKind.Object)
                        {
                            membershipToUse = membershipInstance;
                            found = true;
                        }
                        else if (checkIn.Value.TryGetProperty("membership", out var membershipFromCheckIn))
                        {
                            membershipToUse = membershipFromCheckIn;
                            found = true;
                        }
                    }

                    // If no membership object is found, the expiry is looked up on the root of
                    // data instead; the access type and start date keep their XAML defaults.
                    if (found && membershipToUse.ValueKind == JsonValueKind.Object)
                    {
                        // Tipo de acceso (allowanceBucket.limitType del check-in)
                        if (checkIn.Value.TryGetProperty("allowanceBucket", out var allowanceBucket) &&
                            allowanceBucket.ValueKind == JsonValueKind.Object &&
                            allowanceBucket.TryGetProperty("limitType", out var limitType))
                        {
                            var accessType = limitType.GetString();
                            // A limitType of "unlimited" maps to a fixed text; any other value is
                            // shown raw in parentheses.
                            AccessTypeLabel.Text = accessType == "unlimited" ? "Acceso ilimitado" : "Full Acceso (" + accessType + ")";
                        }
                        else if (membershipToUse.TryGetProperty("type", out var typeProp))
                        {
                            var t = typeProp.GetString();
                            AccessTypeLabel.Text = t == "monthly" ? "Full Acceso (Mensual)" : "Full Acceso (" + t + ")";
                        }

                        // Vencimiento y días restantes
                        TrySetExpiryAndDaysRemaining(membershipToUse);

                        // Inicio: fecha de inicio de la membresía aplicada
                        if (membershipToUse.TryGetProperty("startDate", out var startDateProp))
                        {
                            if (TryParseDate(startDateProp, out DateTime startDate))
                            {
                                var culture = new CultureInfo("es-ES");
                                StartDateLabel.Text = "Inicio: " + startDate.ToString("d MMM", culture);
                            }
                        }
                    }
                    else
                    {
                        // Fallback: raíz de data (por si el backend no envía checkIn/membership)
                        TrySetExpiryAndDaysRemaining(dataElement);
                    }
                }
            }
            catch
            {
                // Si hay error al parsear, usar valores por defecto
                AccessTypeLabel.Text = "Full Acceso";
                DaysRemainingLabel.Text = "— días restantes";
                StartDateLabel.Text = "Inicio: —";
                ExpiryDateLabel.Text = "Vence: —";
            }
        }
        else
        {
            // Valores por defecto si no hay datos
            AccessTypeLabel.Text = "Full Acceso";
            DaysRemainingLabel.Text = "— días restantes";
            StartDateLabel.Text = "Inicio: —";
            ExpiryDateLabel.Text = "Vence: —";
        }
    }

    /// <summary>
    /// Intenta parsear una fecha desde un JsonElement (ISO 8601 con/sin Z, o fecha sola como yyyy-MM-dd).
    /// </summary>
    private static bool TryParseDate(JsonElement element, out DateTime date)
    {
        date = default;
        try
        {
            if (element.ValueKind == JsonValueKind.String)
            {
                var str = element.GetString();
                if (string.IsNullOrEmpty(str)) return false;
                // ISO 8601 / fecha
                if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
                    return true;
                // Entorno es-ES
                if (DateTime.TryParse(str, new CultureInfo("es-ES"), DateTimeStyles.None, out date))
                    return true;
                // Formato libre
                return DateTime.TryParse(str, out date);
            }
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out long ticks))
            {
                // Tiempo Unix en segundos o milisegundos
                long seconds = ticks > 1000000000000L ? ticks / 1000L : ticks;
                date = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.Date;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Busca la fecha de vencimiento en el objeto de membresía (expiryDate, expiresAt, endDate, expiry)
    /// y calcula los días restantes desde hoy.
    /// </summary>
    private void TrySetExpiryAndDaysRemaining(JsonElement parent)
    {
        // Keys are tried in this order and the first one that parses wins; if none parses, the
        // labels keep their previous text.
        string[] expiryKeys = { "expiryDate", "expiresAt", "endDate", "expiry" };
        foreach (var key in expiryKeys)
        {
            if (parent.TryGetProperty(key, out var prop))
            {
                if (TryParseDate(prop, out DateTime expiry))
                {
                    // Counts whole calendar days between dates, so the time of day does not
                    // matter; an expiry of today gives 0, and a past expiry is clamped to 0 rather
                    // than shown negative.
                    int daysLeft = (expiry.Date - DateTime.Today).Days;
                    if (daysLeft < 0) daysLeft = 0;
                    DaysRemainingLabel.Text = $"{daysLeft} días restantes";
                    var culture = new CultureInfo("es-ES");
                    ExpiryDateLabel.Text = "Vence: " + expiry.ToString("d MMM", culture);
                    return;
                }
            }
        }
    }

    private void BuildCalendar()
    {
        if (_workoutCalendar == null)
        {
            MonthYearHeader.Text = "";
            WorkoutDaysLabel.Text = "0 días";
            return;
        }

        // Usar los valores del backend en lugar de calcular la fecha actual
        int year = _workoutCalendar.Year;
        int month = _workoutCalendar.Month;
        int daysInMonth = _workoutCalendar.DaysInMonth;
        
        // Validar los valores del backend
        if (month < 1 || month > 12)
        {
            // Si el mes es inválido, corregirlo
            if (month == 0)
            {
                // Si month es 0, el backend podría estar usando 0-indexed
                month = 1; // Enero
            }
            else
            {
                month = Math.Clamp(month, 1, 12);
            }
        }
        
        // A value of 1..31 is trusted even when it is larger than the real month length; only
        // values outside that range are recomputed.
        if (daysInMonth <= 0 || daysInMonth > 31)
        {
            daysInMonth = DateTime.DaysInMonth(year, month);
        }
        
        var workoutDays = _workoutCalendar.WorkoutDays ?? new List<bool>();
        
        // Actualizar encabezado (validar month antes de usar)
        var monthDate = new DateTime(year, month, 1);
        var culture = new CultureInfo("es-ES");
        string monthNameStr = monthDate.ToString("MMMM", culture);
        
        // Capitalizar primera letra
        monthNameStr = char.ToUpper(monthNameStr[0]) + monthNameStr.Substring(1);
        
        MonthYearHeader.Text = monthNameStr;
        
        // Actualizar total de días asistidos
        string diasText = _workoutCalendar.TotalWorkoutDays == 1 ? "día" : "días";
        WorkoutDaysLabel.Text = $"{_workoutCalendar.TotalWorkoutDays} {diasText}";
        
        // Limpiar grid del calendario
        CalendarGrid.Children.Clear();
        // Rows and columns are cleared too, so a rebuild on each OnAppearing does not leave
        // definitions piling up.
        CalendarGrid.RowDefinitions.Clear();
        CalendarGrid.ColumnDefinitions.Clear();
        
        // Crear columnas
        for (int i = 0; i < 7; i++)
        {
            CalendarGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        }
        
        // Primer día del mes
        var firstDay = new DateTime(year, month, 1);
        int firstDayOfWeek = (int)firstDay.DayOfWeek;
        // Ajustar para que Monday = 0
        firstDayOfWeek = firstDayOfWeek == 0 ? 6 : firstDayOfWeek - 1;
        
        // Crear filas necesarias
        int rows = (int)Math.Ceiling((firstDayOfWeek + daysInMonth) / 7.0);
        for (int i = 0; i < rows; i++)
        {
            CalendarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        }

        int day = 1;
        
        for (int row = 0; row < rows; row++)
        {
            for (int col = 0; col < 7; col++)
            {
                if (row == 0 && col < firstDayOfWeek)
                    continue;
                
                if (day > daysInMonth)
                    break;
                
                // Determinar si el día cumplió metas de entrenamiento
                bool isWorkoutDay = day <= workoutDays.Count && workoutDays[day - 1];
                
                // Verificar si es el día actual (hoy)
                var today = DateTime.Now;
                bool isCurrentDay = today.Year == year && today.Month == month && day == today.Day;
                
                // Colores según el tipo de día
                MauiColor backgroundColor, textColor;
                double cornerRadius;
                
                // Workout days are checked first, so today shows with corner radius 4 when it is a
                // workout day and 6 only when it is not.
                if (isWorkoutDay)
                {
                    // Días cumplidos: color primario de la app
                    backgroundColor = MauiColor.FromRgb(99, 91, 255); // Primario
                    textColor = MauiColor.FromRgb(255, 255, 255); // Blanco
                    cornerRadius = 4;
                }
                else if (isCurrentDay)
                {
                    // Día actual: hoy, esquinas más redondeadas
                    backgroundColor = MauiColor.FromRgb(99, 91, 255); // Primario
                    textColor = MauiColor.FromRgb(255, 255, 255); // Blanco
                    cornerRadius = 6;
                }
                else
                {
                    // Días no-entrenamiento: gris
                    backgroundColor = MauiColor.FromRgb(240, 240, 240); // Gris claro
                    textColor = MauiColor.FromRgb(180, 180, 180); // Gris oscuro
                    cornerRadius = 4;
                }

                var cellBorder = new Border
                {
                    StrokeThickness = 0,
                    BackgroundColor = backgroundColor,
                    Padding = new Thickness(4),
                    Margin = new Thickness(1),
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                    {
                        CornerRadius = cornerRadius
                    },
                    Shadow = new Shadow
                    {
                        Brush = new SolidColorBrush(MauiColor.FromRgb(0, 0, 0)),
                        Opacity = 0.1f,
                        Radius = 2f,
                        Offset = new Microsoft.Maui.Graphics.Point(0, 1)
                    }
                };
                
                var dayLabel = new Label
                {
                    Text = day.ToString(),
                    FontSize = 14,
                    FontFamily = "ManropeRegular",
                    TextColor = textColor,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                
                cellBorder.Content = dayLabel;
                
                // Agregar border al grid del calendario
                CalendarGrid.Add(cellBorder, col, row);
                
                day++;
            }
        }
    }
}
