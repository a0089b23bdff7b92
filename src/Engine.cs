namespace GarveRia.Wallpapers;

/// <summary>The catalogue, the settings and the desktop, joined for the window and the tray.</summary>
public sealed class Engine
{
    public Settings Settings { get; } = Settings.Load();
    public Library Library { get; } = new();

    public IReadOnlyList<Wallpaper> All { get; private set; } = [];
    public bool Offline { get; private set; }
    public Wallpaper? Current => All.FirstOrDefault(w => w.Id == Settings.CurrentId);

    public event Action? Loaded;
    public event Action? DesktopChanged;

    private CancellationTokenSource? _countdown;

    public async Task LoadAsync()
    {
        var (items, offline) = await Library.LoadListAsync();
        // A first run has seen nothing yet, so it marks nothing new.
        var firstRun = Settings.Seen.Count == 0;
        All = items.Select((d, i) => new Wallpaper(d, i)).ToList();
        Offline = offline;
        foreach (var w in All)
        {
            w.IsFavourite = Settings.Favourites.Contains(w.Id);
            w.IsNew = !firstRun && !Settings.Seen.Contains(w.Id);
            w.IsCurrent = w.Id == Settings.CurrentId;
        }
        Settings.Seen.UnionWith(All.Select(w => w.Id));
        // Saves the seen ids and starts the countdown.
        ShuffleChanged();
        Loaded?.Invoke();
    }

    /// <summary>The keys of the filters and of "shuffle from"; any other key is a category.</summary>
    public IEnumerable<Wallpaper> Pool(string key) => key switch
    {
        "all" => All,
        "favourites" => All.Where(w => w.IsFavourite),
        "new" => All.Where(w => w.IsNew),
        "4k" => All.Where(w => w.IsUltraHd),
        _ => All.Where(w => w.Category == key),
    };

    public void ToggleFavourite(Wallpaper w)
    {
        w.IsFavourite = !w.IsFavourite;
        if (w.IsFavourite) Settings.Favourites.Add(w.Id);
        else Settings.Favourites.Remove(w.Id);
        Settings.Save();
    }

    /// <summary>A null screen means the whole desktop.</summary>
    public async Task SetAsync(Wallpaper w, Screen? screen = null)
    {
        var file = await Library.PictureAsync(w);
        DesktopWallpaper.Set(file, screen, Settings.Fit);
        Settings.Remember(w.Id);
        Settings.Save();
        foreach (var x in All) x.IsCurrent = x.Id == Settings.CurrentId;
        DesktopChanged?.Invoke();
    }

    public async Task NextAsync()
    {
        var pool = Pool(Settings.ShuffleFrom).ToArray();
        // A pool that has emptied, such as favourites after the last heart is taken back, falls
        // back to everything.
        if (pool.Length == 0) pool = All.ToArray();
        var screens = DesktopWallpaper.Screens();
        if (Settings.DifferentPerScreen && screens.Count > 1)
        {
            Random.Shared.Shuffle(pool);
            for (var i = 0; i < screens.Count; i++) await SetAsync(pool[i % pool.Length], screens[i]);
            return;
        }
        var current = Current;
        var others = pool.Where(w => w != current).ToArray();
        if (others.Length == 0) others = pool;
        await SetAsync(others[Random.Shared.Next(others.Length)]);
    }

    /// <summary>Saves the interval and starts the countdown again.</summary>
    public void ShuffleChanged()
    {
        Settings.Save();
        _countdown?.Cancel();
        _countdown = new CancellationTokenSource();
        _ = CountdownAsync(_countdown.Token);
    }

    private async Task CountdownAsync(CancellationToken ct)
    {
        // The delay is awaited on the thread that started the countdown, so DesktopChanged reaches
        // the window on its own thread. The due time is read again after each wait, since a
        // wallpaper set by hand moves LastChange.
        while (Settings.ShuffleMinutes > 0)
        {
            var wait = Settings.LastChange.AddMinutes(Settings.ShuffleMinutes) - DateTime.Now;
            if (wait > TimeSpan.Zero) { await Task.Delay(wait, ct); continue; }
            try { await NextAsync(); }
            // Offline: this change is skipped, and the next is one interval away.
            catch { await Task.Delay(TimeSpan.FromMinutes(Settings.ShuffleMinutes), ct); }
        }
    }
}
