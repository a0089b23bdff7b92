/*
 * Runs Engine against the local catalogue site of three pictures and a two-monitor DesktopShell,
 * checking new and favourite marks, the pools, setting the wallpaper, shuffling and the countdown.
 * DesktopWallpaper.Shell and the settings folder are process-wide, so the constructor resets both
 * before every test.
 */
using GarveRia.Wallpapers.Stubs;

namespace GarveRia.Wallpapers.Tests;

public class EngineTests
{
    private readonly DesktopShell _desktop = new((@"\\?\DISPLAY1", 1920, 1080), (@"\\?\DISPLAY2", 2560, 1440));

    public EngineTests()
    {
        Site.Fresh();
        DesktopWallpaper.Shell = () => _desktop;
    }

    /// <summary>
    /// Each call makes a new Engine, which loads the saved settings, so a second call sees what
    /// earlier ones saved.
    /// </summary>
    private static async Task<Engine> LoadedAsync()
    {
        var engine = new Engine();
        await engine.LoadAsync();
        return engine;
    }

    private static string[] Ids(IEnumerable<Wallpaper> pool) => pool.Select(w => w.Id).Order().ToArray();

    [Fact]
    public async Task Loading_marks_favourites_and_new_ones_and_fills_the_pools()
    {
        var first = await LoadedAsync();
        // This first load has no seen ids, so nothing is marked new, and it saves all three ids as
        // seen.
        Assert.Empty(first.Pool("new"));

        // A new settings folder with only lake seen makes forest and night new, and night a
        // favourite.
        Site.Fresh();
        new Settings { Seen = ["lake"], Favourites = ["night"] }.Save();
        var engine = await LoadedAsync();
        Assert.False(engine.Offline);
        Assert.Equal(["forest_3840x2160", "lake", "night"], Ids(engine.Pool("all")));
        Assert.Equal(["night"], Ids(engine.Pool("favourites")));
        Assert.Equal(["forest_3840x2160", "night"], Ids(engine.Pool("new")));
        Assert.Equal(["forest_3840x2160"], Ids(engine.Pool("4k")));
        // Any key other than the four filters matches the category, which the site names after the
        // picture's folder.
        Assert.Equal(["forest_3840x2160", "lake"], Ids(engine.Pool("nature")));
        Assert.Equal(3, Settings.Load().Seen.Count);
    }

    [Fact]
    public async Task A_favourite_outlasts_the_program()
    {
        var engine = await LoadedAsync();
        // Toggling saves at once, so both a fresh Settings.Load and a new Engine see the
        // favourite.
        engine.ToggleFavourite(engine.All.Single(w => w.Id == "lake"));
        Assert.Equal(["lake"], Settings.Load().Favourites);
        Assert.Equal(["lake"], Ids((await LoadedAsync()).Pool("favourites")));

        engine.ToggleFavourite(engine.All.Single(w => w.Id == "lake"));
        Assert.Empty(Settings.Load().Favourites);
    }

    [Fact]
    public async Task Setting_puts_the_cached_picture_on_the_desktop_or_one_screen()
    {
        var engine = await LoadedAsync();
        var changes = 0;
        engine.DesktopChanged += () => changes++;
        engine.Settings.Fit = FitMode.Fit;
        var lake = engine.All.Single(w => w.Id == "lake");
        var night = engine.All.Single(w => w.Id == "night");

        // With no screen, DesktopShell puts the picture on both monitors, and the fit mode arrives
        // through SetPosition.
        await engine.SetAsync(lake);
        // The picture is cached in Library.PictureFolder under its site filename before it is set.
        var lakeFile = Path.Combine(Library.PictureFolder, "lake.png");
        Assert.True(File.Exists(lakeFile));
        Assert.Equal(lakeFile, _desktop.GetWallpaper(@"\\?\DISPLAY1"));
        Assert.Equal(lakeFile, _desktop.GetWallpaper(@"\\?\DISPLAY2"));
        Assert.Equal(FitMode.Fit, _desktop.Position);
        Assert.Same(lake, engine.Current);

        // Screens()[1] is DISPLAY2, so only that monitor changes while DISPLAY1 keeps lake.
        await engine.SetAsync(night, DesktopWallpaper.Screens()[1]);
        Assert.Equal(lakeFile, _desktop.GetWallpaper(@"\\?\DISPLAY1"));
        Assert.Equal(Path.Combine(Library.PictureFolder, "night.png"), _desktop.GetWallpaper(@"\\?\DISPLAY2"));
        Assert.Same(night, engine.Current);
        Assert.True(night.IsCurrent);
        Assert.False(lake.IsCurrent);
        Assert.Equal("night", Settings.Load().CurrentId);
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task Next_picks_from_the_pool_and_leaves_out_the_current_one()
    {
        var engine = await LoadedAsync();
        engine.Settings.ShuffleFrom = "nature";
        engine.Settings.DifferentPerScreen = true;
        // The nature pool holds two pictures and there are two monitors, so after the shuffle each
        // picture lands on one monitor.
        await engine.NextAsync();
        Assert.Equal(["forest_3840x2160.png", "lake.png"],
            new[] { _desktop.GetWallpaper(@"\\?\DISPLAY1"), _desktop.GetWallpaper(@"\\?\DISPLAY2") }.Select(Path.GetFileName).Order());

        // With the current one left out of a two-picture pool, each pick is the other picture, so
        // the ten picks alternate forest and lake.
        engine.Settings.DifferentPerScreen = false;
        for (var i = 0; i < 10; i++)
        {
            var current = engine.Current!;
            await engine.NextAsync();
            Assert.Equal("nature", engine.Current!.Category);
            Assert.NotSame(current, engine.Current);
        }
    }

    [Fact]
    public async Task A_due_shuffle_runs_and_one_not_yet_due_does_not()
    {
        var engine = await LoadedAsync();
        var changed = new TaskCompletionSource();
        engine.DesktopChanged += () => changed.TrySetResult();

        engine.Settings.ShuffleMinutes = 15;
        // Fourteen of fifteen minutes have passed, so the countdown waits about a minute and
        // nothing changes within half a second.
        engine.Settings.LastChange = DateTime.Now.AddMinutes(-14);
        engine.ShuffleChanged();
        await Task.Delay(500);
        Assert.False(changed.Task.IsCompleted);

        // Sixteen minutes is overdue, so the restarted countdown calls NextAsync at once;
        // ShuffleChanged cancels the earlier wait.
        engine.Settings.LastChange = DateTime.Now.AddMinutes(-16);
        engine.ShuffleChanged();
        await changed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.NotNull(engine.Current);
        Assert.Equal(15, Settings.Load().ShuffleMinutes);
    }
}
