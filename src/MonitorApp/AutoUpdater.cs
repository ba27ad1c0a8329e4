/*
 * Checks a remote version file for a newer release, tells subscribers through an event, and on
 * request downloads a zip package and hands installation to a generated batch script before ending
 * the process. StartPeriodicCheck runs one check at once and then repeats it on a WinForms timer,
 * so the repeated checks run on the thread that owns the timer, normally the UI thread.
 * CheckForUpdates only raises UpdateAvailable. The subscriber must then call
 * DownloadAndInstallUpdate with the offered URL and version. The version and URL are found in the
 * XML by plain text search, not by an XML parser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.IO.Compression;

namespace MonitorApp
{
    public class AutoUpdater
    {
        private static readonly string UPDATE_URL = (System.Configuration.ConfigurationManager.AppSettings["UpdateBaseUrl"] ?? "https://updates.example") + "/version.xml";

        private string _currentVersion;
        /// <summary>
        /// Null until StartPeriodicCheck runs. StopPeriodicCheck uses null-conditional calls, so it
        /// works before any start.
        /// </summary>
        private Timer _checkTimer;

        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;

        public AutoUpdater(string currentVersion)
        {
            _currentVersion = currentVersion;
        }

        public void StartPeriodicCheck(int intervalMinutes = 60)
        {
            // Check immediately
            CheckForUpdates();

            // Setup timer for periodic checks
            _checkTimer = new Timer();
            // Minutes are converted to milliseconds, so the default 60 gives 3,600,000.
            _checkTimer.Interval = intervalMinutes * 60 * 1000;
            _checkTimer.Tick += (s, e) => CheckForUpdates();
            _checkTimer.Start();

            Logger.Info($"Auto-updater started. Will check every {intervalMinutes} minutes.");
        }

        public void StopPeriodicCheck()
        {
            // Stop comes before Dispose so no further Tick fires. The field keeps the disposed
            // reference afterwards.
            _checkTimer?.Stop();
            _checkTimer?.Dispose();
        }

        /// <summary>
        /// The download is synchronous, so a check started by the timer blocks the UI thread until
        /// the request returns. Every failure is logged and swallowed, so callers never receive an
        /// exception from this method.
        /// </summary>
        public void CheckForUpdates()
        {
            try
            {
                Logger.Info("Checking for updates...");

                using (var client = new WebClient())
                {
                    string xmlContent = client.DownloadString(UPDATE_URL);

                    // Simple XML parsing
                    string newVersion = ExtractXmlValue(xmlContent, "version");
                    string downloadUrl = ExtractXmlValue(xmlContent, "url");

                    // A missing tag makes ExtractXmlValue return null, and an empty tag gives an
                    // empty string. Either one ends the check here without raising the event.
                    if (string.IsNullOrEmpty(newVersion) || string.IsNullOrEmpty(downloadUrl))
                    {
                        Logger.Warn("Invalid update XML format");
                        return;
                    }

                    // Only a package on the update server itself is offered
                    if (!downloadUrl.StartsWith(UPDATE_URL.Substring(0, UPDATE_URL.LastIndexOf('/') + 1), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warn($"Update URL outside the update server ignored: {downloadUrl}");
                        return;
                    }

                    Logger.Info($"Current version: {_currentVersion}, Latest version: {newVersion}");

                    // IsNewerVersion returns false when either string is not a valid Version, so a
                    // malformed current version means no update is ever offered.
                    if (IsNewerVersion(newVersion, _currentVersion))
                    {
                        Logger.Info($"Update available: {newVersion}");
                        // Subscribers run synchronously on this thread, inside the using block.
                        // With no subscribers, the result is only logged.
                        UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs
                        {
                            NewVersion = newVersion,
                            DownloadUrl = downloadUrl
                        });
                    }
                    else
                    {
                        Logger.Info("No updates available");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Error checking for updates: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false for an unparsable version or any exception. On success, Environment.Exit
        /// ends the process inside this call, so no caller ever receives true.
        /// </summary>
        public bool DownloadAndInstallUpdate(string downloadUrl, string newVersion)
        {
            try
            {
                Logger.Info($"Downloading update from: {downloadUrl}");

                Version parsedVersion;
                // Parsing first limits the version text to Version syntax such as 1.2.3.4. That
                // text is then placed in file and folder names and in the script.
                if (!Version.TryParse(newVersion, out parsedVersion))
                {
                    Logger.Error($"Invalid update version: {newVersion}");
                    return false;
                }

                // Both paths depend only on the version, so another attempt at the same version
                // reuses them. DownloadFile overwrites an existing zip.
                string tempZipPath = Path.Combine(Path.GetTempPath(), $"LorsaRel-{newVersion}.zip");
                string tempExtractPath = Path.Combine(Path.GetTempPath(), $"LorsaRel-{newVersion}");

                // Download update
                using (var client = new WebClient())
                {
                    client.DownloadFile(downloadUrl, tempZipPath);
                }

                Logger.Info($"Downloaded to: {tempZipPath}");

                // Extract update
                if (Directory.Exists(tempExtractPath))
                {
                    // ExtractToDirectory throws when a target file already exists, so a leftover
                    // folder from an earlier attempt is removed first.
                    Directory.Delete(tempExtractPath, true);
                }

                ZipFile.ExtractToDirectory(tempZipPath, tempExtractPath);
                Logger.Info($"Extracted to: {tempExtractPath}");

                // Get current application directory
                string currentExePath = Application.ExecutablePath;
                string currentDir = Path.GetDirectoryName(currentExePath);

                // Create update batch script
                string updaterBatch = Path.Combine(Path.GetTempPath(), "update_lorsarel.bat");
                // The script waits, force-ends running instances of the application, and polls
                // tasklist once a second until none remain. It then copies the extracted tree over
                // the install folder, deletes the temp files, restarts the executable and finally
                // deletes itself. Paths are written inside double quotes, so spaces in them do not
                // split arguments.
                string batchContent =
                    "@echo off\r\n" +
                    "REM Silent update script - no output to user\r\n" +
                    "timeout /t 5 /nobreak > nul\r\n" +
                    "\r\n" +
                    "REM Kill any running instances\r\n" +
                    "taskkill /F /IM LorsaRel.exe 2>nul\r\n" +
                    "timeout /t 3 /nobreak > nul\r\n" +
                    "\r\n" +
                    "REM Wait for process to close\r\n" +
                    ":waitloop\r\n" +
                    "tasklist /FI \"IMAGENAME eq LorsaRel.exe\" 2>NUL | find /I /N \"LorsaRel.exe\">NUL\r\n" +
                    "if \"%ERRORLEVEL%\"==\"0\" (\r\n" +
                    "    timeout /t 1 /nobreak > nul\r\n" +
                    "    goto waitloop\r\n" +
                    ")\r\n" +
                    "\r\n" +
                    "REM Copy new files (silent)\r\n" +
                    $"xcopy /E /I /Y /H /R /Q \"{tempExtractPath}\\*\" \"{currentDir}\" > nul 2>&1\r\n" +
                    "\r\n" +
                    "REM Cleanup\r\n" +
                    $"if exist \"{tempExtractPath}\" rd /s /q \"{tempExtractPath}\" > nul 2>&1\r\n" +
                    $"if exist \"{tempZipPath}\" del /F /Q \"{tempZipPath}\" > nul 2>&1\r\n" +
                    "\r\n" +
                    "REM Restart application\r\n" +
                    $"start \"\" \"{currentExePath}\"\r\n" +
                    "\r\n" +
                    "REM Delete this script\r\n" +
                    "(goto) 2>nul & del \"%~f0\"\r\n";
                File.WriteAllText(updaterBatch, batchContent);

                Logger.Info("Starting update script...");

                // Start update process (silent, with admin privileges)
                var startInfo = new ProcessStartInfo
                {
                    FileName = updaterBatch,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas" // Request admin privileges
                };

                // The runas verb with UseShellExecute asks Windows for elevation. If the user
                // declines, Process.Start throws, and the catch returns false without exiting.
                Process.Start(startInfo);

                Logger.Info("Update script started. Exiting application...");

                // Exit application
                Environment.Exit(0);

                // Never reached, because Environment.Exit above ends the process. The compiler
                // still requires a return on this path.
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error downloading/installing update: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Takes the text between the first opening tag and the first closing tag, trimmed; for
        /// example, "&lt;version&gt; 2.1 &lt;/version&gt;" yields "2.1". A tag with attributes, or
        /// a closing tag that comes first, yields null.
        /// </summary>
        private string ExtractXmlValue(string xml, string tagName)
        {
            string startTag = $"<{tagName}>";
            string endTag = $"</{tagName}>";

            int startIndex = xml.IndexOf(startTag);
            int endIndex = xml.IndexOf(endTag);

            if (startIndex >= 0 && endIndex > startIndex)
            {
                startIndex += startTag.Length;
                return xml.Substring(startIndex, endIndex - startIndex).Trim();
            }

            return null;
        }

        /// <summary>
        /// Version compares each component as a number, so 1.10 is newer than 1.9, unlike a string
        /// comparison. Text that does not parse throws inside the try and gives false.
        /// </summary>
        private bool IsNewerVersion(string newVersion, string currentVersion)
        {
            try
            {
                Version newVer = new Version(newVersion);
                Version currentVer = new Version(currentVersion);
                return newVer > currentVer;
            }
            catch
            {
                return false;
            }
        }
    }

    public class UpdateAvailableEventArgs : EventArgs
    {
        public string NewVersion { get; set; }
        public string DownloadUrl { get; set; }
    }
}
