/*
 * Shared helpers for the MonitorApp tests. The static constructor points XDG_CONFIG_HOME at a
 * fresh temp folder holding the MonitorApp/settings.config that ClearSettings deletes. PumpUntil
 * runs the Windows Forms message loop on the test thread, so forms and timers progress while a
 * test waits. DialogRobot answers open forms from a forms timer. TestServer serves preset files by
 * path or else a default body and status, and it records every path. Parallel runs are turned off
 * because all of this is process-wide state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonitorApp.Tests
{
    /// <summary>Keeps the settings file and the log of the tests in a folder of their own.</summary>
    public static class TestEnvironment
    {
        public static readonly string ConfigFolder;

        /// <summary>
        /// A static constructor runs only when a member is first used, so tests touch
        /// TestEnvironment, usually through ClearSettings, before anything reads settings.
        /// </summary>
        static TestEnvironment()
        {
            ConfigFolder = Path.Combine(Path.GetTempPath(), "monitorapp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
        }

        public static string SettingsFile => Path.Combine(ConfigFolder, "MonitorApp", "settings.config");

        public static void ClearSettings()
        {
            if (File.Exists(SettingsFile)) File.Delete(SettingsFile);
        }

        /// <summary>
        /// An unknown field name throws NullReferenceException, and private fields of base classes
        /// are not found.
        /// </summary>
        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        public static object Call(object owner, string name, params object[] args) =>
            owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);

        /// <summary>Runs the form's message loop on the test thread until the condition holds.</summary>
        public static bool PumpUntil(Func<bool> condition, int milliseconds = 8000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                // DoEvents processes pending messages, so BeginInvoke callbacks, forms timers and
                // work posted from other threads run here.
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(20);
            }
            // The final check after the deadline lets a condition met during the last sleep still
            // count.
            return condition();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Answers the dialogs a test opens: on each tick of a forms timer (which also runs inside
    /// modal loops) every open form is handed to the handler, and the captions of the message
    /// boxes shown are kept.
    /// </summary>
    public sealed class DialogRobot : IDisposable
    {
        /// <summary>
        /// A forms timer ticks through the message loop on the UI thread, so it keeps firing inside
        /// modal dialog loops and during PumpUntil.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// Keeps the handler from being queued again while an earlier call, possibly waiting inside
        /// a dialog's loop, has not returned.
        /// </summary>
        private bool _busy;
        public List<string> MessageBoxes { get; } = new List<string>();
        public DialogResult MessageBoxAnswer { get; set; } = DialogResult.OK;
        public Action<Form> Handler { get; set; }

        public DialogRobot()
        {
            _timer.Tick += (s, e) =>
            {
                Form last = null;
                // ToList copies OpenForms first, since answering a modal box closes it and would
                // change the collection during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Tag marks message boxes already answered, so each caption is recorded only
                    // once even if the box is still visible on the next tick.
                    if (!form.Visible || ReferenceEquals(form.Tag, this)) continue;
                    // Message boxes are recognized by the type name MessageBoxForm, and setting
                    // DialogResult closes such a box with MessageBoxAnswer.
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        form.Tag = this;
                        MessageBoxes.Add(form.Text);
                        form.DialogResult = MessageBoxAnswer;
                    }
                    else
                    {
                        last = form;
                    }
                }
                // The newest form is the one in front. The handler runs outside Tick: a dialog it
                // opens runs its own loop, in which this timer must keep ticking.
                if (last != null && !_busy && Handler != null)
                {
                    _busy = true;
                    last.BeginInvoke(new Action(() => { try { Handler(last); } finally { _busy = false; } }));
                }
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }

    /// <summary>A local HTTP server whose answer each test sets: status, body and delay.</summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string BaseUrl { get; }
        public int Status { get; set; } = 200;
        public string Body { get; set; } = "{}";
        public int DelayMilliseconds { get; set; }
        /// <summary>
        /// A path found here is served with status 200 and these bytes, taking precedence over Body
        /// and Status.
        /// </summary>
        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        /// <summary>
        /// Every request path is kept in order. Writes are locked because the serving thread adds
        /// paths while tests read them.
        /// </summary>
        public List<string> Paths { get; } = new List<string>();
        public string LastBody { get; private set; }
        public string LastToken { get; private set; }

        public TestServer(int port = 0)
        {
            // A port of zero or less takes a free port; a positive port is used as given.
            BaseUrl = $"http://127.0.0.1:{(port > 0 ? port : TestEnvironment.FreePort())}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch { return; }
                try
                {
                    lock (Paths) Paths.Add(context.Request.Url.AbsolutePath);
                    LastToken = context.Request.Headers["X-Auth-Token"];
                    using (var reader = new StreamReader(context.Request.InputStream)) LastBody = reader.ReadToEnd();
                    // The delay applies to files as well as to the default body.
                    if (DelayMilliseconds > 0) Thread.Sleep(DelayMilliseconds);
                    // The lookup uses the path alone, so a query string does not change the match.
                    bool isFile = Files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] file);
                    byte[] bytes = isFile ? file : Encoding.UTF8.GetBytes(Body);
                    context.Response.StatusCode = isFile ? 200 : Status;
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
