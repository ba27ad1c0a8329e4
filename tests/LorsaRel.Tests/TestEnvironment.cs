/*
 * Shared helpers for the LorsaRel tests. A module initializer points XDG_CONFIG_HOME at a fresh
 * temp folder before any test runs, and ClearSettings deletes LorsaRel/settings.config under that
 * folder. Reflection helpers reach private fields and methods of pages. TestServer answers HTTP on
 * a free loopback port and records the last request, and TestReader writes PGM images into the
 * folder named by DPURUNET_READER_DIR. Parallel runs are turned off for the assembly because these
 * helpers change process-wide environment variables and files.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using LorsaRel.Services;
using Microsoft.Extensions.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorsaRel.Tests;

public static class TestEnvironment
{
    public static string ConfigFolder { get; private set; } = "";

    /// <summary>Settings and log of the tests go to a folder of their own.</summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // The GUID in the folder name gives each run its own folder, so settings left by an
        // earlier run are not seen.
        ConfigFolder = Path.Combine(Path.GetTempPath(), "lorsarel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigFolder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
    }

    public static void ClearSettings()
    {
        var file = Path.Combine(ConfigFolder, "LorsaRel", "settings.config");
        if (File.Exists(file)) File.Delete(file);
    }

    /// <summary>
    /// Each key gets the AppSettings: prefix, so ("Url", "x") becomes AppSettings:Url = x in the
    /// built configuration.
    /// </summary>
    public static IConfiguration Configuration(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => new KeyValuePair<string, string?>("AppSettings:" + v.Key, v.Value))).Build();

    /// <summary>
    /// Only fields declared on the runtime type itself are searched, not private fields of a base
    /// class; an unknown name throws NullReferenceException.
    /// </summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static void Call(object owner, string name, params object?[] arguments) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, arguments);

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free port, and the listener is stopped
    /// right away so the caller can bind that port itself.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Polls every 50 ms. The last check after the deadline lets a condition that became true
    /// during the final sleep still count.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, int milliseconds = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < milliseconds)
        {
            if (condition()) return true;
            Thread.Sleep(50);
        }
        return condition();
    }
}

/// <summary>A local HTTP server whose answer each test sets.</summary>
public sealed class TestServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Each server gets its own free port when the instance is created.
    /// </summary>
    public string BaseUrl { get; } = $"http://127.0.0.1:{TestEnvironment.FreePort()}";
    public int Status { get; set; } = 200;
    public string Body { get; set; } = "{}";
    public int DelayMilliseconds { get; set; }
    public string? LastBody { get; private set; }
    public string? LastToken { get; private set; }
    public string? LastPath { get; private set; }

    public TestServer()
    {
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // A background thread serves requests so the test thread stays free to drive the app, and
        // being a background thread it does not keep the process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContext throws once Dispose stops the listener, which ends the loop and the
            // thread.
            try { context = _listener.GetContext(); } catch { return; }
            try
            {
                LastPath = context.Request.Url!.AbsolutePath;
                // The Last* values are overwritten by every request, so they describe only the
                // most recent one.
                LastToken = context.Request.Headers["X-Auth-Token"];
                using (var reader = new StreamReader(context.Request.InputStream)) LastBody = reader.ReadToEnd();
                // The delay comes after the body is read and before the answer, so the client sees
                // a slow reply rather than a slow upload.
                if (DelayMilliseconds > 0) Thread.Sleep(DelayMilliseconds);
                var bytes = Encoding.UTF8.GetBytes(Body);
                context.Response.StatusCode = Status;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
            catch { }
        }
    }

    /// <summary>
    /// Stopping the listener makes the pending GetContext in Serve throw, which ends the serving
    /// thread.
    /// </summary>
    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}

/// <summary>Drives the reader stand-in: its folder and the PGM images dropped into it.</summary>
public static class TestReader
{
    public static string CreateFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // The folder is published through DPURUNET_READER_DIR, which the tests set before they
        // create the code that reads from it.
        Environment.SetEnvironmentVariable("DPURUNET_READER_DIR", folder);
        return folder;
    }

    /// <summary>
    /// Writes a binary P5 PGM of random pixels; the same seed always gives the same image. The file
    /// is written under a .tmp name and then moved, so the final name appears only once the whole
    /// file is there.
    /// </summary>
    public static void Scan(string folder, string name, int width, int height, int seed)
    {
        var random = new Random(seed);
        var header = Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n");
        var pixels = new byte[width * height];
        random.NextBytes(pixels);
        string temp = Path.Combine(folder, name + ".tmp");
        File.WriteAllBytes(temp, header.Concat(pixels).ToArray());
        File.Move(temp, Path.Combine(folder, name));
    }
}
