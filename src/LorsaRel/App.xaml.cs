using LorsaRel.Pages;
using Microsoft.Extensions.DependencyInjection;

namespace LorsaRel;

public partial class App : Application
{
    private readonly IServiceProvider _services;

    public App(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
    }

    /// <summary>
    /// La página principal se crea aquí, después de cargar los recursos de la aplicación que usa su XAML
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(_services.GetRequiredService<MainPage>()) { Title = "LorsaRel - Monitor de Huellas" };
    }
}
