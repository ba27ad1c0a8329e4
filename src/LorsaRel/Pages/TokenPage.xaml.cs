using LorsaRel.Services;

namespace LorsaRel.Pages;

/// <summary>
/// Página para capturar el token de monitor
/// </summary>
public partial class TokenPage : ContentPage
{
    private readonly SettingsManager _settingsManager;

    /// <summary>
    /// Token de monitor capturado
    /// </summary>
    public string Token { get; private set; } = "";

    public TokenPage(string currentToken, SettingsManager settingsManager)
    {
        InitializeComponent();
        _settingsManager = settingsManager;
        
        // Cargar token existente si hay uno
        TokenEntry.Text = currentToken;
    }

    /// <summary>
    /// Validates the text as typed, so a blank or whitespace-only token is refused and nothing is
    /// saved or closed.
    /// </summary>
    private async void OnSaveClicked(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TokenEntry.Text))
        {
            await DisplayAlert("Error", "El token no puede estar vacío", "OK");
            return;
        }

        // The trimmed text is what gets saved and exposed, so surrounding spaces never reach the
        // settings.
        Token = TokenEntry.Text.Trim();
        
        // Guardar el token
        _settingsManager.SaveToken(Token);
        
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Token is only set by a successful save on this page, so a prefilled current token still
    /// counts as missing here.
    /// </summary>
    private async void OnCancelClicked(object sender, EventArgs e)
    {
        // Si no hay token guardado, preguntar si quiere cerrar la aplicación
        if (string.IsNullOrEmpty(Token))
        {
            bool answer = await DisplayAlert(
                "Token Requerido", 
                "Se requiere un token de monitor para continuar. ¿Desea salir de la aplicación?", 
                "Sí", 
                "No");
            
            if (answer)
            {
                // Declining the prompt leaves the page open, so the user must still save a token.
                Application.Current?.Quit();
            }
        }
        else
        {
            await Navigation.PopModalAsync();
        }
    }
}
