using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The tests share environment settings and the app's static services: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenneNex.Tests;

internal static class TestSetup
{
    /// <summary>This run's own folder; %AppData% (XDG_CONFIG_HOME) points into it.</summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "fennenex-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        // FfmpegHelper looks for tools/ffmpeg.exe beside the app once, when first used.
        var ffmpeg = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':')
            .Select(d => Path.Combine(d, "ffmpeg")).FirstOrDefault(File.Exists);
        var bundled = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg.exe");
        if (ffmpeg != null && !File.Exists(bundled))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(bundled)!);
            File.CreateSymbolicLink(bundled, ffmpeg);
        }
    }

    /// <summary>A fresh folder for one test.</summary>
    public static string NewDir()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>The website stand-in (stubs/PelriviaSite), started once on 127.0.0.1 with its own data folder.</summary>
internal static class Site
{
    public static readonly string Data = TestSetup.NewDir();
    private static readonly Lazy<string> Url = new(Start);

    /// <summary>Its API address, for PELRIVIA_API.</summary>
    public static string Api => Url.Value + "/api";

    /// <summary>An API address where nothing listens.</summary>
    public static string Closed
    {
        get
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return $"http://127.0.0.1:{port}/api";
        }
    }

    private static string Start()
    {
        var url = Closed.Replace("/api", "");
        var entry = Assembly.Load("PelriviaSite").EntryPoint!;
        var args = new[] { "--urls", url, "--data", Data, "--Logging:LogLevel:Default=Warning" };
        new Thread(() => entry.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
        using var http = new HttpClient();
        for (var i = 0; i < 100; i++)
        {
            try { http.GetAsync(url + "/api/files/none").Wait(); return url; }
            catch (AggregateException) { Thread.Sleep(100); }
        }
        throw new InvalidOperationException("The website stand-in did not start at " + url);
    }
}
