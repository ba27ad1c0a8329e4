/*
 * Tests an EnrollmentHttpService over real HTTP on the loopback address, counting its started and
 * abandoned events and feeding captures through AddStep directly, as the app's page does. xUnit
 * builds a new instance of the class for each test, so every test gets its own service. The
 * constructor starts that service and Dispose stops it. The tests cover the path from idle to
 * capturing to completed and back to idle, cancelling an enrollment, abandonment when status
 * polling stops, CORS preflight, unknown paths, and that the port answers only on loopback.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LorsaRel.Services;
using Xunit;

namespace LorsaRel.Tests;

public class EnrollmentHttpServiceTests : IDisposable
{
    private readonly EnrollmentHttpService _service = new(TestEnvironment.FreePort());
    private readonly HttpClient _http = new();
    /// <summary>
    /// Incremented by the event handlers below; tests assert exact counts, so a doubled event shows
    /// up as 2.
    /// </summary>
    private int _started, _abandoned;

    public EnrollmentHttpServiceTests()
    {
        _service.EnrollmentStarted += (s, e) => _started++;
        _service.EnrollmentAbandoned += (s, e) => _abandoned++;
        // Start must succeed before the base address is built, since the port is read back from
        // the service.
        Assert.True(_service.Start());
        _http.BaseAddress = new Uri($"http://127.0.0.1:{_service.Port}");
    }

    public void Dispose()
    {
        _service.Stop();
        _http.Dispose();
    }

    private HttpResponseMessage StartEnrollment(string json) =>
        _http.PostAsync("/start-enrollment", new StringContent(json, Encoding.UTF8, "application/json")).Result;

    private JsonElement Status() => JsonDocument.Parse(_http.GetStringAsync("/enrollment-status").Result).RootElement;

    /// <summary>Each capture becomes the next step, as MainPage hands them on during an enrollment.</summary>
    private void Capture(int seed)
    {
        Assert.True(_service.IsEnrollmentActive());
        // The step number is whatever the service says comes next, so three calls fill steps 1, 2
        // and 3. The image is one byte and the template is "T" plus the seed: seed 3 gives byte
        // 0x03, which is "Aw==" in base64, and template "T3", as checked below.
        _service.AddStep(_service.GetNextStepIndex(), Convert.ToBase64String(new[] { (byte)seed }), "T" + seed);
    }

    [Fact]
    public void ThreeCapturesCompleteTheEnrollmentAndTheStatusReturnsThem()
    {
        // A long data URL of 20000 characters; the assertion on the enrollment info checks that it
        // arrives whole.
        var picture = "data:image/png;base64," + new string('A', 20000);
        var response = StartEnrollment($"{{\"type\":\"update\",\"memberFullName\":\"Ana Torres\",\"memberPicture\":\"{picture}\"}}");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(1, _started);
        var info = _service.GetEnrollmentInfo();
        Assert.Equal(("update", "Ana Torres", picture), (info.Type, info.MemberFullName, info.MemberPicture));

        Capture(1);
        var status = Status();
        Assert.Equal("capturing", status.GetProperty("state").GetString());
        // After one capture the next step reported over HTTP is 2.
        Assert.Equal(2, status.GetProperty("nextStep").GetInt32());
        Capture(2);
        Capture(3);

        // Until the checkmark resets it, the enrollment stays active and a fourth capture has no step.
        Assert.True(_service.IsEnrollmentActive());
        // The next index runs one past the last step, so 4 here even though only three steps
        // exist.
        Assert.Equal(4, _service.GetNextStepIndex());
        status = Status();
        Assert.Equal("completed", status.GetProperty("state").GetString());
        var steps = status.GetProperty("steps").EnumerateArray().ToList();
        Assert.Equal(new[] { 1, 2, 3 }, steps.Select(s => s.GetProperty("step").GetInt32()));
        // The status returns each image as a PNG data URL built from the base64 given to AddStep.
        Assert.Equal("data:image/png;base64,Aw==", steps[2].GetProperty("image").GetString());
        Assert.Equal("T3", steps[2].GetProperty("template").GetString());

        _service.ResetToIdle();
        Assert.Equal("idle", Status().GetProperty("state").GetString());
        Assert.False(_service.IsEnrollmentActive());

        // A new enrollment clears the earlier captures.
        StartEnrollment("{\"type\":\"new\",\"memberFullName\":\"Luis\"}");
        Assert.Empty(Status().GetProperty("steps").EnumerateArray());
        Assert.Equal(1, _service.GetNextStepIndex());
        // Neither ResetToIdle nor starting again counts as an abandonment.
        Assert.Equal(0, _abandoned);
    }

    [Fact]
    public void CancelAbandonsTheEnrollment()
    {
        StartEnrollment("{\"type\":\"new\",\"memberFullName\":\"Luis\"}");
        Capture(1);

        Assert.Equal(HttpStatusCode.OK, _http.PostAsync("/cancel-enrollment", null).Result.StatusCode);

        Assert.Equal(1, _abandoned);
        Assert.False(_service.IsEnrollmentActive());
        Assert.Equal("idle", Status().GetProperty("state").GetString());
    }

    [Fact]
    public void WithoutStatusRequestsTheEnrollmentIsAbandoned()
    {
        StartEnrollment("{\"type\":\"new\",\"memberFullName\":\"Luis\"}");
        for (int i = 0; i < 4; i++)
        {
            // Four sleeps of a third of the timeout each add up to four thirds of it, longer than
            // the timeout, so the enrollment survives only because each status request keeps it
            // alive.
            Thread.Sleep(EnrollmentHttpService.StatusTimeoutSeconds * 1000 / 3);
            Status(); // the page is still there
        }
        Assert.True(_service.IsEnrollmentActive());

        // Once polling stops, the test allows the timeout plus 2 seconds for the abandonment to
        // fire.
        Assert.True(TestEnvironment.WaitUntil(() => _abandoned == 1, (EnrollmentHttpService.StatusTimeoutSeconds + 2) * 1000));
        Assert.False(_service.IsEnrollmentActive());
    }

    [Fact]
    public void PreflightAndUnknownPaths()
    {
        var preflight = _http.SendAsync(new HttpRequestMessage(HttpMethod.Options, "/start-enrollment")).Result;
        Assert.Equal(HttpStatusCode.OK, preflight.StatusCode);
        Assert.Equal("POST, GET, OPTIONS", preflight.Headers.GetValues("Access-Control-Allow-Methods").Single());

        Assert.Equal(HttpStatusCode.NotFound, _http.GetAsync("/other").Result.StatusCode);
        // Neither the preflight nor the unknown path starts an enrollment.
        Assert.Equal(0, _started);

        // Other hosts of the network don't reach the service.
        foreach (var address in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                     .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)))
            Assert.Throws<System.Net.Sockets.SocketException>(() => new System.Net.Sockets.TcpClient().Connect(address, _service.Port));
    }
}
