/*
 * Checks Library against the local site. The catalogue is fetched and saved, then read from the
 * saved copy while the site is stopped. Pictures are cached once, and the cache can be cleared
 * except for the files named. The update file yields an offer only for a newer version.
 */
namespace GarveRia.Wallpapers.Tests;

public class LibraryTests
{
    public LibraryTests() => Site.Fresh();

    /// <summary>
    /// Where LoadListAsync keeps its copy of the catalogue, inside the fresh settings folder.
    /// </summary>
    private static string SavedList => Path.Combine(Settings.Folder, "wallpapers.json");

    [Fact]
    public async Task The_catalogue_falls_back_to_the_saved_copy_offline()
    {
        var library = new Library();
        var (online, offline) = await library.LoadListAsync();
        Assert.Equal(3, online.Count);
        Assert.False(offline);
        Assert.True(File.Exists(SavedList));

        // The finally block restarts the site, so the later tests that share it find it running.
        Site.Stop();
        try
        {
            (var saved, offline) = await library.LoadListAsync();
            Assert.Equal(online.Select(w => w.id), saved.Select(w => w.id));
            Assert.True(offline);

            // An entry without a file is left out offline as it is online.
            File.WriteAllText(SavedList, """{"wallpapers":[{"id":"a","filename":"a.png"},{"id":"b"}]}""");
            Assert.Equal(["a"], (await library.LoadListAsync()).Items.Select(w => w.id));

            File.Delete(SavedList);
            // With neither the site nor a saved copy, the HTTP failure reaches the caller.
            await Assert.ThrowsAsync<HttpRequestException>(library.LoadListAsync);
        }
        finally { Site.Start(); }
    }

    [Fact]
    public async Task A_picture_downloads_once_into_the_cache_and_clearing_keeps_what_it_is_told()
    {
        var library = new Library();
        var items = (await library.LoadListAsync()).Items.Select((d, i) => new Wallpaper(d, i)).ToList();
        var lake = await library.PictureAsync(items.Single(w => w.Id == "lake"));
        var night = await library.PictureAsync(items.Single(w => w.Id == "night"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(Site.Folder, "nature", "lake.png")), File.ReadAllBytes(lake));
        // Each test picture is 64 bytes, so two cached pictures give 128.
        Assert.Equal(128, Library.CacheBytes());

        var written = File.GetLastWriteTimeUtc(lake);
        Assert.Equal(lake, await library.PictureAsync(items.Single(w => w.Id == "lake")));
        // The write time is unchanged, so the second call reused the cached file.
        Assert.Equal(written, File.GetLastWriteTimeUtc(lake));

        // The upper-cased path still keeps lake, so kept paths are matched without regard to case.
        Library.ClearCache([lake.ToUpperInvariant()]);
        Assert.True(File.Exists(lake));
        Assert.False(File.Exists(night));
        Assert.Equal(64, Library.CacheBytes());
    }

    [Fact]
    public async Task A_newer_version_is_offered_with_an_absolute_link()
    {
        var file = Path.Combine(Site.Folder, "version.json");
        try
        {
            File.WriteAllText(file, """{"version":"1.2.0","url":"/downloads/wallpapers/setup.exe","notes":"Faster."}""");
            var update = await Library.CheckForUpdateAsync();
            Assert.Equal("1.2.0", update!.version);
            // The relative url in the file comes back joined to Library.Base.
            Assert.Equal(Library.Base + "/downloads/wallpapers/setup.exe", update.url);

            File.WriteAllText(file, """{"version":"1.0.0","url":"/downloads/wallpapers/setup.exe"}""");
            // 1.2.0 counts as newer and 1.0.0 does not, so no update is offered.
            Assert.Null(await Library.CheckForUpdateAsync());
        }
        finally { File.Delete(file); }
    }
}
