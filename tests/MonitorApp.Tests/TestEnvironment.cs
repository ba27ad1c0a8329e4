using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(20);
            }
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

    /// <summary>A local HTTP server whose answer each test sets: status, body and delay.</summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public string BaseUrl { get; }
        public int Status { get; set; } = 200;
        public string Body { get; set; } = "{}";
        public byte[] Bytes { get; set; }
        public int DelayMilliseconds { get; set; }
        public List<string> Paths { get; } = new List<string>();
        public string LastBody { get; private set; }
        public string LastToken { get; private set; }

        public TestServer()
        {
            BaseUrl = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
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
                    if (DelayMilliseconds > 0) Thread.Sleep(DelayMilliseconds);
                    byte[] bytes = Bytes ?? Encoding.UTF8.GetBytes(Body);
                    context.Response.StatusCode = Status;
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
