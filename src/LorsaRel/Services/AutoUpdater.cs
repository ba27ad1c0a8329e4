/*
 * Looks for a newer release in a remote version.xml and installs it by downloading a zip and
 * handing the file swap to a batch script. StartPeriodicCheck runs CheckForUpdates at once and
 * then on a dispatcher timer. Each check reads the version and url elements, drops a url outside
 * the folder of the version file, and raises UpdateAvailable when the remote version is higher.
 * DownloadAndInstallUpdate is called separately with those values. It extracts the package to the
 * temp folder, starts an elevated script that copies it over the app folder and relaunches the
 * app, then ends this process.
 */
using System;
using System.Net.Http;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Maui.Dispatching;
using Microsoft.Extensions.Configuration;

namespace LorsaRel.Services
{
    public class AutoUpdater
    {
        /// <summary>
        /// Address of the version file, fixed at construction from the configured base or the
        /// built-in default. Its folder part also limits which download URLs are accepted.
        /// </summary>
        private readonly string _updateUrl;
        private string _currentVersion;
        private IDispatcherTimer _checkTimer;

        /// <summary>AppSettings:UpdateBaseUrl, or null when it is not set</summary>
        public string UpdateBaseUrl { get; }

        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;

        public AutoUpdater(string currentVersion, IConfiguration configuration = null)
        {
            _currentVersion = currentVersion;
            UpdateBaseUrl = configuration?["AppSettings:UpdateBaseUrl"];
            _updateUrl = (UpdateBaseUrl ?? "https://updater.example") + "/version.xml";
        }

        /// <summary>
        /// The timer comes from the current MAUI application's dispatcher. With no application yet,
        /// only the immediate check runs and nothing repeats, though the start is still logged.
        /// </summary>
        public void StartPeriodicCheck(int intervalMinutes = 60)
        {
            // Check immediately on startup
            CheckForUpdates();

            // Then check every interval
            _checkTimer = Microsoft.Maui.Controls.Application.Current?.Dispatcher.CreateTimer();
            if (_checkTimer != null)
            {
                _checkTimer.Interval = TimeSpan.FromMinutes(intervalMinutes);
                _checkTimer.Tick += (s, e) => CheckForUpdates();
                _checkTimer.Start();
            }
            
            Logger.Info($"Auto-updater started. Will check every {intervalMinutes} minutes.");
        }

        public void StopPeriodicCheck()
        {
            _checkTimer?.Stop();
        }

        /// <summary>
        /// Returns at once, because the work runs on a thread-pool task that nothing awaits, so
        /// network errors and timeouts end only in a log line. UpdateAvailable is raised on that
        /// pool thread, so a handler that touches UI must switch to the dispatcher itself.
        /// </summary>
        public void CheckForUpdates()
        {
            Task.Run(async () =>
            {
                try
                {
                    Logger.Info("Checking for updates...");
                    
                    using var client = new HttpClient();
                    var xmlContent = await client.GetStringAsync(_updateUrl);
                    
                    // Simple XML parsing without complex deserialization
                    var version = ExtractXmlValue(xmlContent, "version");
                    var url = ExtractXmlValue(xmlContent, "url");
                    
                    if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url))
                    {
                        Logger.Warn("Invalid update XML format");
                        return;
                    }

                    // Only a package on the update server itself is offered
                    if (!url.StartsWith(_updateUrl.Substring(0, _updateUrl.LastIndexOf('/') + 1), StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.Warn($"Update URL outside the update server ignored: {url}");
                        return;
                    }
                    
                    Logger.Info($"Current version: {_currentVersion}, Latest version: {version}");
                    
                    // System.Version compares component by component as numbers, so 1.10.0 is
                    // newer than 1.9.0; an equal or lower remote version only logs.
                    if (IsNewerVersion(version, _currentVersion))
                    {
                        Logger.Info($"Update available: {version}");
                        UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs
                        {
                            NewVersion = version,
                            DownloadUrl = url
                        });
                    }
                    else
                    {
                        Logger.Info("No updates available");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error checking for updates: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Blocking call. On success it never returns, because the process exits once the script
        /// starts. False comes only from an exception in download, extraction, script writing or
        /// launch, such as a refused elevation prompt, which Process.Start reports as a
        /// Win32Exception.
        /// </summary>
        public bool DownloadAndInstallUpdate(string downloadUrl, string newVersion)
        {
            try
            {
                Logger.Info($"Downloading update from: {downloadUrl}");
                
                // Download to temp folder
                var tempPath = Path.Combine(Path.GetTempPath(), $"LorsaRel-{newVersion}.zip");
                // The extract folder is cleared before extraction because ExtractToDirectory
                // throws when a target file already exists, as after an earlier attempt at the
                // same version.
                var extractPath = Path.Combine(Path.GetTempPath(), $"LorsaRel-{newVersion}");
                
                // Download
                using (var client = new System.Net.WebClient())
                {
                    client.DownloadFile(downloadUrl, tempPath);
                }
                
                Logger.Info($"Downloaded to: {tempPath}");
                
                // Clean extract folder
                if (Directory.Exists(extractPath))
                    Directory.Delete(extractPath, true);
                
                // Extract
                System.IO.Compression.ZipFile.ExtractToDirectory(tempPath, extractPath);
                
                Logger.Info($"Extracted to: {extractPath}");
                
                // Get current app folder
                var currentExePath = Environment.ProcessPath ?? AppDomain.CurrentDomain.BaseDirectory;
                var appFolder = Path.GetDirectoryName(currentExePath);
                
                // Create update script that restarts after closing
                var updaterScript = Path.Combine(Path.GetTempPath(), "update_lorsarel.bat");
                // The script waits, force-ends every LorsaRel.exe and polls the task list until
                // none remains, since files of a running executable cannot be overwritten. Then it
                // copies, clears read-only flags on both sound folders, removes the zip and
                // extract folder, restarts the app from currentExePath and deletes itself.
                var scriptContent = $@"@echo off
REM Silent update script - no output to user
timeout /t 5 /nobreak > nul

REM Kill any running instances
taskkill /F /IM LorsaRel.exe 2>nul
timeout /t 3 /nobreak > nul

REM Wait for process to close
:waitloop
tasklist /FI ""IMAGENAME eq LorsaRel.exe"" 2>NUL | find /I /N ""LorsaRel.exe"">NUL
if ""%ERRORLEVEL%""==""0"" (
    timeout /t 1 /nobreak > nul
    goto waitloop
)

REM Copy new files (silent) - ensure all files including sounds are copied
xcopy /E /I /Y /H /R /Q ""{extractPath}\*"" ""{appFolder}"" > nul 2>&1

REM Ensure sound files are accessible - remove any read-only attributes
attrib -R ""{appFolder}\sounds\*.*"" /S > nul 2>&1
attrib -R ""{appFolder}\Resources\Raw\sounds\*.*"" /S > nul 2>&1

REM Cleanup
if exist ""{extractPath}"" rd /s /q ""{extractPath}"" > nul 2>&1
if exist ""{tempPath}"" del /F /Q ""{tempPath}"" > nul 2>&1

REM Restart application
start """" ""{currentExePath}""

REM Delete this script
(goto) 2>nul & del ""%~f0""
";
                
                File.WriteAllText(updaterScript, scriptContent);
                
                Logger.Info($"Starting update script...");
                
                // Execute update script silently with admin privileges
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = updaterScript,
                    CreateNoWindow = true,
                    UseShellExecute = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    Verb = "runas" // Force admin privileges
                });
                
                // The runas verb takes effect only because UseShellExecute is true.
                // Environment.Exit below ends this process so the script's wait loop can move on
                // to the copy.
                Logger.Info("Update script started. Exiting application...");
                
                // Close current application
                Environment.Exit(0);
                
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Error downloading/installing update: {ex.Message}");
                return false;
            }
        }
        
        // Simple XML parsing helper methods
        private string ExtractXmlValue(string xml, string tagName)
        {
            // Plain text search, not XML parsing: it returns the trimmed text between the first
            // opening tag and the first closing tag, so <version> 2.1.0 </version> gives 2.1.0. It
            // returns null when either tag is missing or the closing tag comes first.
            var openTag = $"<{tagName}>";
            var closeTag = $"</{tagName}>";
            var start = xml.IndexOf(openTag);
            var end = xml.IndexOf(closeTag);
            
            if (start >= 0 && end > start)
            {
                start += openTag.Length;
                return xml.Substring(start, end - start).Trim();
            }
            return null;
        }
        
        /// <summary>
        /// Any parse failure, such as "v2.0" or a null current version, lands in the catch and
        /// gives false, so a malformed version never offers an update.
        /// </summary>
        private bool IsNewerVersion(string newVersion, string currentVersion)
        {
            try
            {
                var newVer = new Version(newVersion);
                var curVer = new Version(currentVersion);
                return newVer > curVer;
            }
            catch
            {
                return false;
            }
        }
    }
}
