using System.Runtime.InteropServices;

namespace GarveRia.Wallpapers;

/// <summary>The Windows shell's desktop wallpaper object (Windows 8 and later), in vtable order up to SetPosition.</summary>
[ComImport, Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDesktopWallpaper
{
    void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
    [return: MarshalAs(UnmanagedType.LPWStr)]
    string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string? monitorId);
    [return: MarshalAs(UnmanagedType.LPWStr)]
    string GetMonitorDevicePathAt(uint monitorIndex);
    uint GetMonitorDevicePathCount();
    RECT GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorId);
    void SetBackgroundColor(uint color);
    uint GetBackgroundColor();
    /// <summary>FitMode's values are the shell's DESKTOP_WALLPAPER_POSITION values.</summary>
    void SetPosition(FitMode position);
}

[StructLayout(LayoutKind.Sequential)]
internal struct RECT
{
    public int Left, Top, Right, Bottom;
}

public sealed class Screen
{
    public Screen(int index, string devicePath, int width, int height)
    {
        Index = index;
        DevicePath = devicePath;
        Label = $"Screen {index + 1} · {width} × {height}";
    }
    public int Index { get; }
    public string DevicePath { get; }
    public string Label { get; }
}

public static class DesktopWallpaper
{
    /// <summary>Makes the shell object; the only place that does.</summary>
    internal static Func<IDesktopWallpaper> Shell = ()
        => (IDesktopWallpaper)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD"), true)!)!;

    /// <summary>The attached monitors; none where the shell cannot be reached.</summary>
    public static IReadOnlyList<Screen> Screens()
    {
        var screens = new List<Screen>();
        try
        {
            var shell = Shell();
            for (uint i = 0; i < shell.GetMonitorDevicePathCount(); i++)
            {
                var path = shell.GetMonitorDevicePathAt(i);
                RECT r;
                // A detached monitor is still listed, but has no rectangle.
                try { r = shell.GetMonitorRECT(path); }
                catch { continue; }
                screens.Add(new Screen(screens.Count, path, r.Right - r.Left, r.Bottom - r.Top));
            }
        }
        catch { }
        return screens;
    }

    /// <summary>A null screen puts the picture on every monitor.</summary>
    public static void Set(string file, Screen? screen, FitMode fit)
    {
        var shell = Shell();
        shell.SetPosition(fit);
        shell.SetWallpaper(screen?.DevicePath, file);
    }
}
