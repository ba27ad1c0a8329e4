/*
 * UI tests for MainForm and its dialogs, all driven on the test thread. DialogRobot answers each
 * dialog by filling private controls found through reflection, and it keeps the captions of
 * message boxes in order. The tests check that a missing token opens TokenDialog, that settings
 * changed with F5 reach the next check-in, that the reader tab and the test scan follow the reader
 * folder, and that the update tab reports each outcome of a version check. The constructor clears
 * settings, so every test starts without a saved token or URL.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace MonitorApp.Tests
{
    public class DialogTests
    {
        public DialogTests() => TestEnvironment.ClearSettings();

        [Fact]
        public void WithoutTokenTheTokenDialogComesFirstAndRefusesAnEmptyToken()
        {
            // Clears the reader folder so that MainForm starts without one left by earlier tests.
            Environment.SetEnvironmentVariable("DPURUNET_READER_DIR", null);
            int attempts = 0;
            using (var robot = new DialogRobot())
            {
                robot.Handler = form =>
                {
                    if (!(form is TokenDialog dialog)) return;
                    // The first attempt types only spaces, which must be refused with exactly one
                    // Token Requerido box; the second attempt enters the token the form must save.
                    TestEnvironment.Field<TextBox>(dialog, "_tokenTextBox").Text = attempts++ == 0 ? "   " : "TOKEN_M1";
                    TestEnvironment.Field<Button>(dialog, "_okButton").PerformClick();
                };
                // Both asserts below hold as soon as the constructor returns, so the token dialog
                // runs during construction.
                using (var form = new MainForm())
                {
                    Assert.Equal(new[] { "Token Requerido" }, robot.MessageBoxes);
                    Assert.Equal("TOKEN_M1", SettingsManager.LoadToken());
                    // Shown, so that closing runs OnFormClosing and disposes the form's scanner.
                    form.Show();
                    form.Close();
                }
            }
        }

        [Fact]
        public void F5SettingsSaveTokenAndUrlAndTheNextCheckInUsesThem()
        {
            // A saved token lets the form start without the token dialog, which this handler would
            // not answer.
            SettingsManager.SaveToken("OLD");
            string folder = TestReader.CreateFolder();
            using (var oldServer = new TestServer())
            using (var newServer = new TestServer())
            {
                SettingsManager.SaveBackendUrl(oldServer.BaseUrl);
                newServer.Body = "{\"success\":true,\"data\":{\"accessGranted\":true,\"matchResult\":{\"memberName\":\"Luis Romero\"}}}";
                int step = 0;
                string readerState = null;
                using (var robot = new DialogRobot())
                using (var form = new MainForm())
                {
                    robot.Handler = f =>
                    {
                        if (!(f is SettingsDialog dialog)) return;
                        readerState = TestEnvironment.Field<Label>(dialog, "_readerStatusLabel").Text;
                        TestEnvironment.Field<TextBox>(dialog, "_tokenTextBox").Text = "NEW_TOKEN";
                        // The first save sends a blank URL, which must be refused with URL
                        // Requerida; the handler then runs again and saves the new server's URL.
                        TestEnvironment.Field<TextBox>(dialog, "_urlTextBox").Text = step++ == 0 ? " " : newServer.BaseUrl;
                        TestEnvironment.Field<Button>(dialog, "_saveButton").PerformClick();
                    };
                    form.Show();
                    var scanner = TestEnvironment.Field<FingerprintScanner>(form, "_scanner");
                    // Waits until the form is scanning before F5, since the dialog's reader status
                    // is read and expected to say Conectado.
                    Assert.True(TestEnvironment.PumpUntil(() => scanner.IsScanning));

                    // The private KeyDown handler is called directly. The settings dialog and both
                    // message boxes have run by the time it returns, as the next assert shows.
                    TestEnvironment.Call(form, "MainForm_KeyDown", form, new KeyEventArgs(Keys.F5));

                    Assert.Equal(new[] { "URL Requerida", "Configuración Guardada" }, robot.MessageBoxes);
                    Assert.Equal("●  Conectado", readerState);
                    Assert.Equal("NEW_TOKEN", SettingsManager.LoadToken());
                    TestReader.Scan(folder, "luis.pgm", 20, 20, seed: 2);
                    var result = TestEnvironment.Field<Label>(form, "_resultLabel");
                    Assert.True(TestEnvironment.PumpUntil(() => result.Text == "Luis Romero"));
                    Assert.Equal("NEW_TOKEN", newServer.LastToken);
                    // The old server must have received no request at all, so the check-in went
                    // only to the new URL.
                    Assert.Empty(oldServer.Paths);
                    form.Close();
                }
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReaderTabFollowsTheReaderAndTestScanPausesCheckIns()
        {
            string folder = TestReader.CreateFolder();
            using (var scanner = new FingerprintScanner())
            using (var dialog = new SettingsDialog("T", "http://x", scanner, null, null))
            {
                int checkIns = 0;
                // Counts captures only while ProcessCheckIns is on, so an image taken during the
                // test scan, which pauses check-ins, leaves the count at zero.
                scanner.OnFingerprintCaptured += (s, e) => { if (scanner.ProcessCheckIns) checkIns++; };
                var state = TestEnvironment.Field<Label>(dialog, "_readerStatusLabel");
                dialog.Show();
                // Index 1 is the reader tab, whose labels follow the scanner's connection.
                TestEnvironment.Field<TabControl>(dialog, "_tabControl").SelectedIndex = 1;
                Assert.True(TestEnvironment.PumpUntil(() => state.Text == "●  Conectado"));
                Assert.StartsWith("Folder reader", TestEnvironment.Field<Label>(dialog, "_readerNameLabel").Text);

                bool previewShown = false;
                using (var robot = new DialogRobot())
                {
                    robot.Handler = f =>
                    {
                        if (!(f is TestScanDialog test)) return;
                        var preview = TestEnvironment.Field<PictureBox>(test, "_previewImage");
                        // The first ticks find no preview yet, so the handler drops one image into
                        // the folder, only once, and waits for a later tick to find it shown.
                        if (preview.Image == null)
                        {
                            if (!File.Exists(Path.Combine(folder, "t.pgm"))) TestReader.Scan(folder, "t.pgm", 24, 16, seed: 3);
                            return;
                        }
                        // Checked while the test dialog is still open: the preview must be 24
                        // pixels wide and check-ins must be paused.
                        previewShown = preview.Image.Width == 24 && !scanner.ProcessCheckIns;
                        test.Close();
                    };
                    TestEnvironment.Field<Button>(dialog, "_testButton").PerformClick();
                }
                Assert.True(previewShown);
                Assert.Equal(0, checkIns);
                // Closing the test dialog must turn check-ins back on.
                Assert.True(scanner.ProcessCheckIns);

                // Removing the folder acts as unplugging the reader: the label must turn to
                // Desconectado and the test button must be disabled.
                Directory.Delete(folder, true);
                Assert.True(TestEnvironment.PumpUntil(() => state.Text == "●  Desconectado"));
                Assert.False(TestEnvironment.Field<Button>(dialog, "_testButton").Enabled);
                dialog.Close();
            }
        }

        [Fact]
        public void UpdateTabReportsNewerVersionUpToDateOrError()
        {
            // Same fixed port as in AutoUpdaterTests. Every message box, including the offer of
            // the new version, is answered No.
            using (var server = new TestServer(18093))
            using (var robot = new DialogRobot { MessageBoxAnswer = DialogResult.No })
            using (var dialog = new SettingsDialog("T", "http://x", null, null, new AutoUpdater("1.0.0.0")))
            {
                dialog.Show();
                // Index 3 is the update tab.
                TestEnvironment.Field<TabControl>(dialog, "_tabControl").SelectedIndex = 3;
                var status = TestEnvironment.Field<Label>(dialog, "_updateStatusLabel");
                var button = TestEnvironment.Field<Button>(dialog, "_updateCheckButton");
                // Clears the served files and the label, clicks the button, then pumps until the
                // button is enabled again and the label is set. With null, version.xml is not
                // served, so the server answers with its default body and the check ends in an
                // error.
                string Check(string xml)
                {
                    server.Files.Clear();
                    if (xml != null) server.Files["/version.xml"] = System.Text.Encoding.UTF8.GetBytes(xml);
                    status.Text = "";
                    button.PerformClick();
                    Assert.True(TestEnvironment.PumpUntil(() => button.Enabled && status.Text != ""));
                    return status.Text;
                }

                Assert.Equal("✅ ¡Nueva versión disponible! v9.1.0.0", Check("<update><version>9.1.0.0</version></update>"));
                Assert.Equal("✅ Tienes la última versión instalada", Check("<update><version>1.0.0.0</version></update>"));
                Assert.StartsWith("❌ Error al verificar actualizaciones", Check(null));
                // One message box per outcome, in the order checked.
                Assert.Equal(new[] { "Actualización Disponible", "Actualizado", "Error de Conexión" }, robot.MessageBoxes);
                dialog.Close();
            }
        }
    }
}
