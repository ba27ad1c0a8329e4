using LorsaRel.Pages;
using LorsaRel.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Xunit;

namespace LorsaRel.Tests;

public class StartTests
{
    [Fact]
    public void MauiProgramBuildsTheAppAndMainPageWithTheTokenPageFirst()
    {
        TestEnvironment.ClearSettings();
        Environment.SetEnvironmentVariable("DPURUNET_READER_DIR", null);
        var mauiApp = MauiProgram.CreateMauiApp();
        var services = mauiApp.Services;

        var app = Assert.IsType<App>(services.GetRequiredService<IApplication>());
        Assert.Equal(Microsoft.Maui.Graphics.Color.FromArgb("#635BFF"), app.Resources["PrimaryBlue"]);

        var page = services.GetRequiredService<MainPage>();
        try
        {
            Assert.Same(page, services.GetRequiredService<MainPage>());
            Assert.IsType<TokenPage>(Assert.Single(page.Navigation.ModalStack));
            Assert.True(services.GetRequiredService<EnrollmentHttpService>().IsRunning);
            Assert.Equal(TestEnvironment.Field<BackendClient>(page, "_backendClient"), services.GetRequiredService<BackendClient>());
        }
        finally
        {
            services.GetRequiredService<EnrollmentHttpService>().Stop();
            services.GetRequiredService<FingerprintScanner>().Dispose();
        }
    }
}
