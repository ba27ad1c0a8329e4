/*
 * Builds the MAUI app. It loads an optional appsettings.json from the executable's folder, then
 * registers each service and MainPage as singletons so that App.CreateWindow can resolve MainPage
 * with its dependencies. The assembly version string is built once and passed to the updater.
 */
using System.Reflection;
using LorsaRel.Pages;
using LorsaRel.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace LorsaRel;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        // Configuración: appsettings.json junto al ejecutable (AppSettings:*)
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true);
        IConfiguration configuration = builder.Configuration;

        var version = Assembly.GetExecutingAssembly().GetName().Version!;
        var currentVersion = $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";

        builder.Services.AddSingleton(_ => new SettingsManager(configuration));
        builder.Services.AddSingleton<FingerprintScanner>();
        // BackendClient is given the same SettingsManager singleton that the container hands out,
        // so both work with one instance.
        builder.Services.AddSingleton(sp => new BackendClient(configuration, sp.GetRequiredService<SettingsManager>()));
        builder.Services.AddSingleton(_ => new EnrollmentHttpService(8082));
        builder.Services.AddSingleton(_ => new AutoUpdater(currentVersion, configuration));
        builder.Services.AddSingleton<MainPage>();

        return builder.Build();
    }
}
