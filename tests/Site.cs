using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using GarveRia.Wallpapers.Stubs;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarveRia.Wallpapers.Tests;

/// <summary>The catalogue stand-in on 127.0.0.1, serving three small pictures, and a fresh settings folder per test.</summary>
internal static class Site
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("garveria-site-").FullName;
    private static readonly string Url;
    private static WebApplication? _server;

    static Site()
    {
        // Library reads its base once, so the site keeps one port for the whole run.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("GARVERIA_WALLPAPERS_BASE", Url);
        Picture("nature", "forest_3840x2160.png", 3840, 2160);
        Picture("nature", "lake.png", 1920, 1080);
        Picture("city", "night.png", 2560, 1440);
        Start();
    }

    /// <summary>A new, empty settings and cache folder; the site running.</summary>
    public static void Fresh()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("garveria-data-").FullName);
        if (_server is null) Start();
    }

    public static void Start()
    {
        _server = CatalogueSite.Create(Folder, ["--urls", Url]);
        _server.StartAsync().GetAwaiter().GetResult();
    }

    public static void Stop()
    {
        _server!.StopAsync().GetAwaiter().GetResult();
        _server = null;
    }

    /// <summary>A PNG's signature and header, which is all that the site and the program read of it here.</summary>
    private static void Picture(string category, string name, int width, int height)
    {
        var png = new byte[64];
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), width);
        BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), height);
        Directory.CreateDirectory(Path.Combine(Folder, category));
        File.WriteAllBytes(Path.Combine(Folder, category, name), png);
    }
}
