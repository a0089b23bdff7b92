// Stand-in for the Windows desktop, which this machine lacks: the shell's IDesktopWallpaper object
// for the monitors it is given. It keeps each monitor's wallpaper and the position, and gives no
// rectangle for a monitor named in Detached. Compiled into the tests only.
using System.Runtime.InteropServices;

namespace GarveRia.Wallpapers.Stubs;

internal sealed class DesktopShell(params (string Path, int Width, int Height)[] monitors) : IDesktopWallpaper
{
    private readonly Dictionary<string, string> _wallpapers = new();

    public HashSet<string> Detached { get; } = new();
    public FitMode Position { get; private set; }

    public void SetWallpaper(string? monitorId, string wallpaper)
    {
        // No monitor: all of them.
        foreach (var m in monitors)
            if (monitorId is null || m.Path == monitorId) _wallpapers[m.Path] = wallpaper;
    }

    public string GetWallpaper(string? monitorId) => _wallpapers.GetValueOrDefault(monitorId ?? monitors[0].Path, "");
    public string GetMonitorDevicePathAt(uint monitorIndex) => monitors[monitorIndex].Path;
    public uint GetMonitorDevicePathCount() => (uint)monitors.Length;

    public RECT GetMonitorRECT(string monitorId)
    {
        var m = monitors.Single(x => x.Path == monitorId);
        if (Detached.Contains(monitorId)) throw new COMException("The monitor is not attached.");
        return new RECT { Right = m.Width, Bottom = m.Height };
    }

    public void SetBackgroundColor(uint color) => throw new NotSupportedException();
    public uint GetBackgroundColor() => throw new NotSupportedException();
    public void SetPosition(FitMode position) => Position = position;
}
