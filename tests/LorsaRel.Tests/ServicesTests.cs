/*
 * Tests LorsaRel services and pages against a local TestServer, a test configuration and the
 * folder-based reader stub. The BackendClient tests check how backend replies, error statuses and
 * timeouts become BackendResponse fields. The SettingsManager test checks that saved values win
 * over the configuration. The scanner test covers capture, unplugging and reconnecting. Page tests
 * first create the MAUI application when none exists, then call page members by name and read
 * their labels.
 */
using System.Text.Json;
using LorsaRel.Pages;
using LorsaRel.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using SkiaSharp;
using Xunit;

namespace LorsaRel.Tests;

public class BackendClientTests : IDisposable
{
    /// <summary>
    /// Each test sets Body, Status or DelayMilliseconds before sending; the server records the
    /// path, token header and body of the last request.
    /// </summary>
    private readonly TestServer _server = new();

    public void Dispose() => _server.Dispose();

    private BackendResponse Send(string timeout = "30")
    {
        // Saved settings take precedence over the configuration (see SettingsManagerTests), so
        // they are cleared to make the client use this server's URL and token.
        TestEnvironment.ClearSettings();
        var configuration = TestEnvironment.Configuration(("BackendBaseUrl", _server.BaseUrl), ("MonitorToken", "TOKEN_L2"), ("BackendTimeoutSeconds", timeout));
        using var client = new BackendClient(configuration);
        // The second string is what reaches the server as "template", and 80 is sent as "quality",
        // as the assertions below read back.
        return client.SendFingerprintAsync("SU1H", "VEVNUA==", 10, 10, 80).Result;
    }

    [Fact]
    public void GrantedAnswerCarriesTheWorkoutCalendar()
    {
        // workoutDays holds three entries while daysInMonth is 31; the client keeps the list as
        // sent.
        _server.Body = "{\"success\":true,\"errorType\":null,\"data\":{\"accessGranted\":true," +
                       "\"matchResult\":{\"memberName\":\"Ana Torres\",\"similarity\":0.9,\"memberImageUrl\":\"http://x/ana.png\"}," +
                       "\"workoutCalendar\":{\"year\":2026,\"month\":12,\"daysInMonth\":31,\"workoutDays\":[true,false,true],\"totalWorkoutDays\":2}}}";

        var response = Send();

        Assert.True(response.AccessGranted);
        Assert.Equal(("Ana Torres", 0.9, "http://x/ana.png"), (response.MemberName, response.Similarity, response.MemberImageUrl));
        Assert.Equal(new[] { true, false, true }, response.WorkoutCalendar!.WorkoutDays);
        Assert.Equal((2026, 12, 31, 2), (response.WorkoutCalendar.Year, response.WorkoutCalendar.Month, response.WorkoutCalendar.DaysInMonth, response.WorkoutCalendar.TotalWorkoutDays));
        Assert.Equal("/api/memberships/check-ins/fingerprint-scan", _server.LastPath);
        Assert.Equal("TOKEN_L2", _server.LastToken);
        var sent = JsonDocument.Parse(_server.LastBody!).RootElement;
        Assert.Equal("VEVNUA==", sent.GetProperty("template").GetString());
        Assert.Equal(80, sent.GetProperty("quality").GetInt32());
        // The log holds no fingerprint data.
        Assert.DoesNotContain("VEVNUA==", File.ReadAllText(Path.Combine(TestEnvironment.ConfigFolder, "LorsaRel", "lorsarel.log")));
    }

    [Fact]
    public void DeniedWithANameAndNotRecognized()
    {
        // A denial can still name the member through matchResult.
        _server.Body = "{\"success\":false,\"message\":\"Membership expired\",\"errorType\":\"expired-inactive-membership\"," +
                       "\"data\":{\"accessGranted\":false,\"matchResult\":{\"memberName\":\"Marta Gil\"}}}";
        var denied = Send();
        Assert.False(denied.AccessGranted);
        Assert.Equal("Marta Gil", denied.MemberName);
        Assert.Equal("expired-inactive-membership", denied.ErrorType);

        // With no matchResult in the reply, MemberName stays null.
        _server.Body = "{\"success\":false,\"errorType\":\"fingerprint-not-recognized\",\"data\":{\"accessGranted\":false}}";
        var unknown = Send();
        Assert.Null(unknown.MemberName);
        Assert.Equal("fingerprint-not-recognized", unknown.ErrorType);
    }

    [Fact]
    public void ErrorStatusAndTimeout()
    {
        _server.Status = 500;
        // A non-JSON body on a 500 status ends up in the message after the status name: "Error del
        // servidor: InternalServerError - Internal failure".
        _server.Body = "Internal failure";
        var error = Send();
        Assert.False(error.Success);
        Assert.Equal("Error del servidor: InternalServerError - Internal failure", error.Message);

        _server.Status = 401;
        _server.Body = "{\"success\":false,\"message\":\"Token inválido\"}";
        // On a 401 with a JSON body, the message is taken from the body's own "message".
        Assert.Equal("Token inválido", Send().Message);

        _server.Status = 200;
        // A 3000 ms delay against a 1-second client timeout gives the timeout message, while the
        // status stays 200.
        _server.DelayMilliseconds = 3000;
        var slow = Send(timeout: "1");
        Assert.False(slow.Success);
        Assert.Equal("Tiempo de espera agotado al comunicarse con el servidor", slow.Message);
    }
}

public class SettingsManagerTests
{
    public SettingsManagerTests() => TestEnvironment.ClearSettings();

    [Fact]
    public void SavedValuesWinAndAppSettingsAreTheFallback()
    {
        var configuration = TestEnvironment.Configuration(("MonitorToken", "CFG"), ("BackendBaseUrl", "http://cfg"));
        Assert.Equal(("CFG", "http://cfg"), (new SettingsManager(configuration).LoadToken(), new SettingsManager(configuration).LoadBackendUrl()));
        Assert.Equal(("", "https://admin.example"), (new SettingsManager().LoadToken(), new SettingsManager().LoadBackendUrl()));

        new SettingsManager(configuration).SaveToken("T1");
        new SettingsManager(configuration).SaveBackendUrl("http://saved");
        // Separate instances share what was saved, and the later token overwrites the earlier one.
        new SettingsManager(configuration).SaveToken("T2");

        var reloaded = new SettingsManager(configuration);
        Assert.Equal(("T2", "http://saved"), (reloaded.LoadToken(), reloaded.LoadBackendUrl()));
    }
}

public class FingerprintScannerTests
{
    [Fact]
    public void StandInReaderConnectsCapturesAndDisconnects()
    {
        string folder = TestReader.CreateFolder();
        var captures = new List<FingerprintCapturedEventArgs>();
        using var scanner = new FingerprintScanner();
        scanner.OnFingerprintCaptured += (s, e) => { lock (captures) captures.Add(e); };
        // The scanner connects on its own after construction, with no explicit open call, so the
        // test waits for it.
        Assert.True(TestEnvironment.WaitUntil(() => scanner.IsInitialized));
        Assert.StartsWith("Folder reader", scanner.ReaderName);

        TestReader.Scan(folder, "finger.pgm", 40, 30, seed: 7);
        Assert.True(TestEnvironment.WaitUntil(() => captures.Count == 1));
        // The stub polls every 100 ms, so 300 ms spans several ticks in which a second capture of
        // the same file would show up.
        Thread.Sleep(300);

        var capture = Assert.Single(captures);
        Assert.Equal((40, 30), (capture.Width, capture.Height));
        using (var png = SKBitmap.Decode(Convert.FromBase64String(capture.ImageData)))
            Assert.Equal((40, 30), (png.Width, png.Height));
        // 32 bytes is the SHA-256 length that the stub's feature extraction returns.
        Assert.Equal(32, Convert.FromBase64String(capture.TemplateData).Length);
        Assert.InRange(capture.Quality, 75, 100);

        // The reader unplugged and plugged back in: the scanner reconnects.
        Directory.Delete(folder, true);
        Assert.True(TestEnvironment.WaitUntil(() => !scanner.IsInitialized));
        Assert.Equal("Ninguno", scanner.ReaderName);
        Directory.CreateDirectory(folder);
        Assert.True(TestEnvironment.WaitUntil(() => scanner.IsInitialized));
        Directory.Delete(folder, true);
    }
}

public class AutoUpdaterTests
{
    [Fact]
    public void NewerVersionOnTheUpdateServerIsOffered()
    {
        using var server = new TestServer();
        var configuration = TestEnvironment.Configuration(("UpdateBaseUrl", server.BaseUrl));
        UpdateAvailableEventArgs? found = null;

        // The version is newer, but the package URL is not under the update server, so no event
        // should arrive within 1 second.
        server.Body = "<update><version>1.0.10.0</version><url>http://u/LorsaRel-1.0.10.0.zip</url></update>";
        var updater = new AutoUpdater("1.0.9.0", configuration);
        updater.UpdateAvailable += (s, e) => found = e;
        // A package outside the update server is not offered.
        updater.CheckForUpdates();
        Assert.False(TestEnvironment.WaitUntil(() => found != null, 1000));
        Assert.Equal("/version.xml", server.LastPath);

        // The same version with the package under the server's base URL is offered.
        server.Body = $"<update><version>1.0.10.0</version><url>{server.BaseUrl}/LorsaRel-1.0.10.0.zip</url></update>";
        updater.CheckForUpdates();
        Assert.True(TestEnvironment.WaitUntil(() => found != null));
        Assert.Equal(("1.0.10.0", server.BaseUrl + "/LorsaRel-1.0.10.0.zip"), (found!.NewVersion, found.DownloadUrl));

        found = null;
        new AutoUpdater("1.0.10.0", configuration).CheckForUpdates();
        Assert.False(TestEnvironment.WaitUntil(() => found != null, 1000));

        // The check on the Settings window asks the same server.
        if (Microsoft.Maui.Controls.Application.Current == null)
            MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        var page = new SettingsPage(new SettingsManager(), autoUpdater: updater);
        // Off xUnit's context, which would wait for the alert that no platform shows here.
        SynchronizationContext.SetSynchronizationContext(null);
        TestEnvironment.Call(page, "OnUpdateCheckButtonClicked", null, EventArgs.Empty);
        // The label is set asynchronously from the check, as "v" plus the version.
        Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.Field<Microsoft.Maui.Controls.Label>(page, "UpdateLatestVersionLabel").Text == "v1.0.10.0"));
    }
}

public class SummaryPageTests
{
    [Fact]
    public void AccessInfoAndCalendarComeFromTheBackendResponse()
    {
        if (Microsoft.Maui.Controls.Application.Current == null)
            MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        var today = DateTime.Today;
        // An expiry 10 days from today gives "10 días restantes".
        var expiry = today.AddDays(10).ToString("yyyy-MM-dd");
        var json = "{\"data\":{\"checkIn\":{\"membershipInstance\":{\"type\":\"monthly\",\"startDate\":\"2026-01-05\",\"expiryDate\":\"" + expiry + "\"}," +
                   "\"allowanceBucket\":{\"limitType\":\"unlimited\"}}}}";
        var response = JsonSerializer.Deserialize<BackendResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        // The calendar is set after deserializing; its TotalWorkoutDays of 1 gives the label "1
        // día".
        response.WorkoutCalendar = new WorkoutCalendar { Year = 2026, Month = 2, DaysInMonth = 28, WorkoutDays = new List<bool> { false, true }, TotalWorkoutDays = 1 };

        var page = new SummaryPage(response);
        TestEnvironment.Call(page, "LoadAccessInfo");
        TestEnvironment.Call(page, "BuildCalendar");

        string Text(string label) => TestEnvironment.Field<Microsoft.Maui.Controls.Label>(page, label).Text;
        Assert.Equal("Acceso ilimitado", Text("AccessTypeLabel"));
        Assert.Equal("10 días restantes", Text("DaysRemainingLabel"));
        // A start date of "2026-01-05" is shown as "Inicio: 5 ene".
        Assert.Equal("Inicio: 5 ene", Text("StartDateLabel"));
        Assert.Equal("Febrero", Text("MonthYearHeader"));
        Assert.Equal("1 día", Text("WorkoutDaysLabel"));
        // February 2026 starts on a Sunday: 6 blank cells, then 28 days in 5 rows.
        var grid = TestEnvironment.Field<Microsoft.Maui.Controls.Grid>(page, "CalendarGrid");
        Assert.Equal(5, grid.RowDefinitions.Count);
        // Only the 28 day cells are children of the grid; the 6 blank cells add none, though they
        // push the days into a fifth row.
        Assert.Equal(28, grid.Children.Count);

        // With no allowance bucket the membership type is shown, and the dates stay.
        page = new SummaryPage(JsonSerializer.Deserialize<BackendResponse>(json.Replace("{\"limitType\":\"unlimited\"}", "null"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!);
        TestEnvironment.Call(page, "LoadAccessInfo");
        Assert.Equal(("Full Acceso (Mensual)", "10 días restantes"), (Text("AccessTypeLabel"), Text("DaysRemainingLabel")));
    }
}

public class TestScanPageTests
{
    [Fact]
    public void CheckInsStayPausedUntilTheTestPageCloses()
    {
        if (Microsoft.Maui.Controls.Application.Current == null)
            MauiProgram.CreateMauiApp().Services.GetRequiredService<IApplication>();
        // With no reader folder named, the stub finds no reader, so no capture can interfere.
        Environment.SetEnvironmentVariable("DPURUNET_READER_DIR", null);
        using var scanner = new FingerprintScanner();
        var page = new SettingsPage(new SettingsManager(), scanner);
        _ = new Microsoft.Maui.Controls.Window(page) { Parent = Microsoft.Maui.Controls.Application.Current };

        TestEnvironment.Call(page, "OnTestButtonClicked", null, EventArgs.Empty);
        var testPage = Assert.IsType<TestScanPage>(Assert.Single(page.Navigation.ModalStack));
        // Check-ins are paused while the test page is shown and resume once it disappears.
        testPage.SendAppearing();
        Assert.False(scanner.ProcessCheckIns);

        testPage.SendDisappearing();
        Assert.True(scanner.ProcessCheckIns);
    }
}
