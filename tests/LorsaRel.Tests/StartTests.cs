/*
 * Starts the app through MauiProgram with a local TestServer saved as the backend URL, then checks
 * how the container wires it up: the App and its PrimaryBlue resource, a single TokenPage pushed
 * modally over MainPage, a running EnrollmentHttpService, and one BackendClient shared with the
 * page. The test then saves a padded token on that page and checks that the next check-in sends it
 * trimmed. The finally block stops the HTTP service and disposes the scanner that the container
 * holds, so no listener or reader outlives the test.
 */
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
        // Clears any reader folder that an earlier TestReader.CreateFolder set, so this start sees
        // none.
        Environment.SetEnvironmentVariable("DPURUNET_READER_DIR", null);
        using var server = new TestServer();
        new SettingsManager().SaveBackendUrl(server.BaseUrl);
        var mauiApp = MauiProgram.CreateMauiApp();
        var services = mauiApp.Services;

        var app = Assert.IsType<App>(services.GetRequiredService<IApplication>());
        Assert.Equal(Microsoft.Maui.Graphics.Color.FromArgb("#635BFF"), app.Resources["PrimaryBlue"]);

        ((IApplication)app).CreateWindow(null);
        var page = services.GetRequiredService<MainPage>();
        try
        {
            var tokenPage = Assert.IsType<TokenPage>(Assert.Single(page.Navigation.ModalStack));
            Assert.True(services.GetRequiredService<EnrollmentHttpService>().IsRunning);
            var client = services.GetRequiredService<BackendClient>();
            // The page's private client must be the container's own instance, or the token saved
            // below would not reach the client used for the check-in.
            Assert.Equal(TestEnvironment.Field<BackendClient>(page, "_backendClient"), client);

            // The token saved on the token page, shown as the platform shows it, is the one the next check-in sends.
            tokenPage.SendAppearing();
            TestEnvironment.Field<Microsoft.Maui.Controls.Entry>(tokenPage, "TokenEntry").Text = " TOKEN_L1 ";
            TestEnvironment.Call(tokenPage, "OnSaveClicked", null, EventArgs.Empty);
            Assert.Empty(page.Navigation.ModalStack);
            client.SendFingerprintAsync("SU1H", "VEVNUA==", 10, 10, 80).Wait();
            Assert.Equal("TOKEN_L1", server.LastToken);
        }
        finally
        {
            services.GetRequiredService<EnrollmentHttpService>().Stop();
            services.GetRequiredService<FingerprintScanner>().Dispose();
        }
    }
}
