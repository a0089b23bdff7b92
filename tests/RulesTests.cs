/*
 * Runs Wallpaper's naming and size rules on bare WallpaperDto values, and Settings' history and
 * loading rules on fresh objects; only the last test touches disk, through Site.Fresh.
 */
namespace GarveRia.Wallpapers.Tests;

/// <summary>The rules the gallery rests on: titles, size labels and the settings file.</summary>
public class RulesTests
{
    /// <summary>
    /// A leading wallpaper word, a WxH size and a hex tail are dropped. An all-digit name becomes
    /// Wallpaper plus the index plus one in three digits. Long titles are cut with an ellipsis.
    /// </summary>
    [Theory]
    [InlineData("sunset_over-the.sea.jpg", 0, "Sunset Over The Sea")]
    [InlineData("wallpaper_mountain_lake_3840x2160_a3f9c2d1e5.png", 0, "Mountain Lake")]
    [InlineData("1234567.jpg", 4, "Wallpaper 005")]
    [InlineData("quiet_mountain_villages_under_snow_at_the_end_of_a_long_road.jpg", 0, "Quiet Mountain Villages Under Snow At The End…")]
    public void Titles_are_cleaned(string filename, int index, string title)
        => Assert.Equal(title, new Wallpaper(new WallpaperDto { filename = filename }, index).Name);

    /// <summary>
    /// The label follows the width alone, so 3840 by 1600 is still 4K; an unlabelled width or an
    /// unreadable string is shown as given.
    /// </summary>
    [Theory]
    [InlineData("7680x4320", "8K", true)]
    [InlineData("3840 x 1600", "4K", true)]
    [InlineData("2560x1440", "1440p", false)]
    [InlineData("1280x720", "1280x720", false)]
    [InlineData("wide", "wide", false)]
    public void Sizes_are_labelled_by_width(string resolution, string label, bool ultraHd)
    {
        var w = new Wallpaper(new WallpaperDto { filename = "a.png", resolution = resolution }, 0);
        Assert.Equal(label, w.SizeLabel);
        Assert.Equal(ultraHd, w.IsUltraHd);
    }

    [Fact]
    public void History_keeps_the_newest_forty_unique_ids()
    {
        var s = new Settings();
        // Forty-five ids push out w0 to w4, and remembering w10 again moves it to the end instead
        // of adding a copy.
        for (var i = 0; i < 45; i++) s.Remember("w" + i);
        s.Remember("w10");
        Assert.Equal(40, s.History.Count);
        Assert.Equal("w5", s.History[0]);
        Assert.Equal("w10", s.History[^1]);
        Assert.Single(s.History, "w10");
        Assert.Equal("w10", s.CurrentId);
    }

    [Fact]
    public void A_broken_settings_file_gives_the_defaults()
    {
        Site.Fresh();
        Directory.CreateDirectory(Settings.Folder);
        File.WriteAllText(Path.Combine(Settings.Folder, "settings.json"), "{ not json");
        var s = Settings.Load();
        Assert.Equal(FitMode.Fill, s.Fit);
        Assert.True(s.ShowTrayHint);
        Assert.Empty(s.Favourites);
    }
}
