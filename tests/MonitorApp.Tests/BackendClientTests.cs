/*
 * Tests BackendClient against a TestServer whose answer each test sets, with a fresh settings file
 * holding TOKEN_1 and the server's URL. SettingsManagerTests check how saved settings and
 * App.config combine. Send creates a client for each call, waits on SendFingerprintAsync and
 * disposes the client. The cases covered are a granted answer read from data, denied and
 * unrecognized answers that keep their errorType, error statuses, a timeout, and falling back to
 * the App.config URL.
 */
using System;
using System.Web.Script.Serialization;
using Xunit;

namespace MonitorApp.Tests
{
    public class BackendClientTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a class instance per test, so each test gets its own server, and Dispose
        /// closes it.
        /// </summary>
        private readonly TestServer _server = new TestServer();

        public BackendClientTests()
        {
            // Settings are cleared first so nothing from an earlier test mixes with the token and
            // URL saved here.
            TestEnvironment.ClearSettings();
            SettingsManager.SaveToken("TOKEN_1");
            SettingsManager.SaveBackendUrl(_server.BaseUrl);
        }

        public void Dispose() => _server.Dispose();

        private BackendResponse Send()
        {
            var client = new BackendClient();
            // .Result blocks until the response arrives, and an exception thrown inside reaches
            // the test wrapped in an AggregateException.
            try { return client.SendFingerprintAsync("SU1H", "VEVNUExBVEU=", 10, 10, 80).Result; }
            finally { client.Dispose(); }
        }

        [Fact]
        public void GrantedAnswerIsReadFromData()
        {
            _server.Body = "{\"success\":true,\"message\":\"ok\",\"data\":{\"accessGranted\":true," +
                           "\"matchResult\":{\"memberName\":\"Ana Torres\",\"similarity\":0.93,\"memberImageUrl\":\"http://x/ana.png\"}}}";

            var response = Send();

            Assert.True(response.Success);
            Assert.True(response.AccessGranted);
            Assert.Equal("Ana Torres", response.MemberName);
            Assert.Equal(0.93, response.Similarity, 3);
            Assert.Equal("http://x/ana.png", response.MemberImageUrl);
            Assert.Equal("/api/memberships/check-ins/fingerprint-scan", _server.Paths[0]);
            Assert.Equal("TOKEN_1", _server.LastToken);
            // The request body is parsed back to check field names: the first argument goes under
            // image and the second under matchResult.
            var sent = new JavaScriptSerializer().DeserializeObject(_server.LastBody) as System.Collections.Generic.Dictionary<string, object>;
            Assert.Equal("VEVNUExBVEU=", sent["matchResult"]);
            Assert.Equal("SU1H", sent["image"]);
        }

        [Fact]
        public void DeniedAndNotRecognizedKeepTheirErrorType()
        {
            _server.Body = "{\"success\":false,\"message\":\"Membership expired\",\"errorType\":\"expired-inactive-membership\"," +
                           "\"data\":{\"accessGranted\":false,\"matchResult\":{\"memberName\":\"Marta Gil\"}}}";
            var denied = Send();
            Assert.False(denied.AccessGranted);
            Assert.Equal("Marta Gil", denied.MemberName);
            Assert.Equal("expired-inactive-membership", denied.ErrorType);
            // The answer carries no similarity, so it reads as 0.0.
            Assert.Equal(0.0, denied.Similarity);

            _server.Body = "{\"success\":false,\"message\":\"Fingerprint not recognized\",\"errorType\":\"fingerprint-not-recognized\",\"data\":{\"accessGranted\":false}}";
            var unknown = Send();
            Assert.False(unknown.AccessGranted);
            Assert.Null(unknown.MemberName);
            Assert.Equal("fingerprint-not-recognized", unknown.ErrorType);
        }

        [Fact]
        public void ErrorStatusUsesTheServerMessageOrTheRawBody()
        {
            // The body says success true, yet Success must be false: the 401 status decides, and
            // the server's message is kept.
            _server.Status = 401;
            _server.Body = "{\"success\":true,\"message\":\"Token inválido\"}";
            var json = Send();
            Assert.False(json.Success);
            Assert.Equal("Token inválido", json.Message);

            _server.Status = 502;
            _server.Body = "<html>Bad gateway</html>";
            var html = Send();
            Assert.False(html.Success);
            // When the body is not JSON, the message joins the status name with the raw body.
            Assert.Equal("Error del servidor: BadGateway - <html>Bad gateway</html>", html.Message);
        }

        [Fact]
        public void SlowServerTimesOut()
        {
            // The test relies on the client's timeout being shorter than this four-second delay.
            _server.DelayMilliseconds = 4000;

            var response = Send();

            Assert.False(response.Success);
            Assert.Equal("Tiempo de espera agotado al comunicarse con el servidor", response.Message);
        }
    }

    public class SettingsManagerTests
    {
        public SettingsManagerTests() => TestEnvironment.ClearSettings();

        [Fact]
        public void WithoutSettingsFileAppConfigApplies()
        {
            Assert.Equal("", SettingsManager.LoadToken());
            // The expected URL is the value the test project's App.config supplies; here it is
            // only compared, never contacted.
            Assert.Equal("http://127.0.0.1:9/appconfig", SettingsManager.LoadBackendUrl());
        }

        [Fact]
        public void TokenAndUrlAreSavedSideBySide()
        {
            SettingsManager.SaveToken("T1");
            SettingsManager.SaveBackendUrl("http://127.0.0.1:5080");
            SettingsManager.SaveToken("T2");

            Assert.Equal("T2", SettingsManager.LoadToken());
            Assert.Equal("http://127.0.0.1:5080", SettingsManager.LoadBackendUrl());

            // An empty saved URL counts as absent: App.config applies again.
            SettingsManager.SaveBackendUrl("");
            Assert.Equal("http://127.0.0.1:9/appconfig", SettingsManager.LoadBackendUrl());
            Assert.Equal("T2", SettingsManager.LoadToken());
        }

        [Fact]
        public void CorruptSettingsFileFallsBackToAppConfig()
        {
            // The settings file is cut off inside an element, so it is not well-formed XML.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(TestEnvironment.SettingsFile));
            System.IO.File.WriteAllText(TestEnvironment.SettingsFile, "<Settings><BackendBaseUrl>");

            Assert.Equal("http://127.0.0.1:9/appconfig", SettingsManager.LoadBackendUrl());
        }
    }
}
