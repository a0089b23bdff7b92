/*
 * Swaps DesktopWallpaper's static Shell factory for a DesktopShell with three monitors, one of
 * them detached, and checks which screens Screens reports.
 */
using GarveRia.Wallpapers.Stubs;

namespace GarveRia.Wallpapers.Tests;

public class DesktopWallpaperTests
{
    [Fact]
    public void Screens_are_the_attached_monitors()
    {
        var desktop = new DesktopShell((@"\\?\DISPLAY1", 1920, 1080), (@"\\?\DISPLAY2", 1280, 1024), (@"\\?\DISPLAY3", 2560, 1440));
        desktop.Detached.Add(@"\\?\DISPLAY2");
        DesktopWallpaper.Shell = () => desktop;
        // The detached second monitor is skipped, so the third takes index 1 and the label Screen
        // 2.
        Assert.Equal(["Screen 1 · 1920 × 1080", "Screen 2 · 2560 × 1440"], DesktopWallpaper.Screens().Select(s => s.Label));
        Assert.Equal(@"\\?\DISPLAY3", DesktopWallpaper.Screens()[1].DevicePath);

        DesktopWallpaper.Shell = () => throw new PlatformNotSupportedException();
        Assert.Empty(DesktopWallpaper.Screens());
    }
}
