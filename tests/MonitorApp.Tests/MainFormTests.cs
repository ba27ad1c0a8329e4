/*
 * Runs one check-in through MainForm from end to end. An image dropped in the reader folder is
 * sent with the saved token to a TestServer that grants access, and the form shows the granted
 * text, the member's name and the member frame. The form then returns to its prompt on its own,
 * with the name cleared.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MonitorApp.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void CaptureIsCheckedInAndTheResultShownThenIdleAgain()
        {
            TestEnvironment.ClearSettings();
            using (var server = new TestServer())
            {
                server.Body = "{\"success\":true,\"data\":{\"accessGranted\":true,\"matchResult\":{\"memberName\":\"Ana Torres\"}}}";
                SettingsManager.SaveToken("TOKEN_M3");
                SettingsManager.SaveBackendUrl(server.BaseUrl);
                string folder = TestReader.CreateFolder();

                // Controls refuse calls off the UI thread, as they do under a debugger on Windows.
                Control.CheckForIllegalCrossThreadCalls = true;
                try
                {
                    using (var form = new MainForm())
                    {
                        form.Show();
                        var instruction = TestEnvironment.Field<Label>(form, "_instructionLabel");
                        var result = TestEnvironment.Field<Label>(form, "_resultLabel");
                        var scanner = TestEnvironment.Field<FingerprintScanner>(form, "_scanner");
                        // Waits until the scanner is scanning before the image is written.
                        Assert.True(TestEnvironment.PumpUntil(() => scanner.IsScanning));
                        Assert.Equal("ESCANEE SU HUELLA", instruction.Text);

                        TestReader.Scan(folder, "ana.pgm", 32, 32, seed: 1);

                        Assert.True(TestEnvironment.PumpUntil(() => instruction.Text == "ACCESO PERMITIDO"));
                        Assert.Equal("Ana Torres", result.Text);
                        Assert.Equal("TOKEN_M3", server.LastToken);
                        Assert.True(TestEnvironment.Field<Panel>(form, "_memberFrame").Visible);

                        // The form returns to the prompt without any input, and the name label is
                        // emptied.
                        Assert.True(TestEnvironment.PumpUntil(() => instruction.Text == "ESCANEE SU HUELLA", 8000));
                        Assert.Equal("", result.Text);
                        form.Close();
                    }
                }
                finally
                {
                    // A failure here must not leave the check on for the other tests.
                    Control.CheckForIllegalCrossThreadCalls = false;
                }
                Directory.Delete(folder, true);
            }
        }
    }
}
