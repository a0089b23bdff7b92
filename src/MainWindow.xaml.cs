/*
 * The main window of a wallpaper picker. It shows the engine's wallpapers as a searchable,
 * filterable gallery of 16:9 cards, along with a banner for the current desktop picture, a preview
 * overlay with set, favourite and save actions, a sliding settings panel, and an info bar. The
 * engine's Loaded event drives BuildFilters and ApplyFilter, which compute _view. Layout then cuts
 * _view into rows, and each tile fetches its own thumbnail lazily. While code fills the settings
 * controls, _loadingSettings is raised so their change handlers don't write values straight back.
 * Overlays disable the content behind them, and closing the window drops bitmaps and forces a full
 * compacting collection.
 */
using System.IO;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace GarveRia.Wallpapers;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shuffle choices, where 0 minutes means off. IntervalBox lists these labels in this order, so
    /// its selected index maps straight back to an entry here.
    /// </summary>
    private static readonly (int Minutes, string Label)[] Intervals =
    [
        (0, "Off"), (15, "Every 15 minutes"), (30, "Every 30 minutes"), (60, "Every hour"),
        (180, "Every 3 hours"), (360, "Every 6 hours"), (1440, "Once a day"),
    ];

    /// <summary>
    /// Heart colour used in the preview when the shown wallpaper is a favourite.
    /// </summary>
    private static readonly Brush Pink = new SolidColorBrush(Color.FromRgb(255, 79, 139));

    /// <summary>
    /// Events on the engine are subscribed in the constructor and must be removed in OnClosed, or
    /// the engine would keep calling into a closed window.
    /// </summary>
    private readonly Engine _engine;
    /// <summary>
    /// Debounces the search box: every keystroke restarts this 180 ms countdown, so filtering runs
    /// only once typing pauses.
    /// </summary>
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(180) };
    /// <summary>
    /// Hides the toast 2.6 seconds after the most recent Toast call, because each call restarts it.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(2.6) };

    /// <summary>
    /// Wallpaper currently in the preview, or null when it is closed. Async loads compare against
    /// it by reference to discard results that arrive after the user has moved on.
    /// </summary>
    private Wallpaper? _previewing;
    /// <summary>
    /// Wallpapers passing the current filter and search, in gallery order. Step walks this list.
    /// </summary>
    private List<Wallpaper> _view = [];
    /// <summary>
    /// Key of the selected filter chip, passed to Engine.Pool. It survives BuildFilters, so
    /// rebuilding the chips re-selects it.
    /// </summary>
    private string _filter = "all";
    /// <summary>
    /// True while code is filling settings controls, so their selection handlers ignore the change
    /// rather than saving it back.
    /// </summary>
    private bool _loadingSettings;
    /// <summary>
    /// Screens captured when the preview opens, used to build the screen menu.
    /// </summary>
    private IReadOnlyList<Screen> _screens = [];
    /// <summary>
    /// Result of the update check, or null; InfoButton_Click opens its url.
    /// </summary>
    private Library.UpdateInfo? _update;
    /// <summary>
    /// Screen chosen in the preview's screen menu; null means every screen.
    /// </summary>
    private Screen? _targetScreen;

    public MainWindow(Engine engine)
    {
        InitializeComponent();
        _engine = engine;
        _engine.Loaded += OnLibraryLoaded;
        _engine.DesktopChanged += UpdateBanner;

        // Stopping inside the tick makes the timer one-shot, so ApplyFilter runs once per pause.
        _searchDelay.Tick += (_, _) => { _searchDelay.Stop(); ApplyFilter(); };
        _toastTimer.Tick += (_, _) => { _toastTimer.Stop(); Fade(ToastBox, 0); };

        // The items are FitMode values, so SelectedItem can be compared with Settings.Fit
        // directly.
        FitBox.ItemsSource = Enum.GetValues(typeof(FitMode));
        IntervalBox.ItemsSource = Intervals.Select(i => i.Label).ToList();
        AboutText.Text = $"GarveRia Wallpapers {Version()}  ·  © 2026 GarveRia, Riverton. Every wallpaper comes from garveria.com/wallpapers, and new ones appear here as they're added.";

        // If the engine already holds wallpapers before this window subscribed, that Loaded event
        // has passed, so the gallery is built here instead.
        if (_engine.All.Count > 0) OnLibraryLoaded();
        RefreshSettings();
        // The update check runs without being awaited; its result shows in the info bar whenever
        // it completes.
        _ = CheckUpdateAsync();
    }

    private static string Version() => typeof(MainWindow).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}" : "0";

    /// <summary>
    /// Lowercase shuffle text for status lines: 60 gives "every hour" and 1440 gives "daily". For a
    /// value not in Intervals, FirstOrDefault returns the default tuple with a null Label, so the
    /// fallback applies and 45 gives "every 45 min".
    /// </summary>
    public static string IntervalLabel(int minutes)
        => Intervals.FirstOrDefault(i => i.Minutes == minutes).Label?
            .Replace("Every ", "every ").Replace("Once a day", "daily") ?? $"every {minutes} min";

    // ---- Library ----

    private void OnLibraryLoaded()
    {
        Loading.Visibility = Visibility.Collapsed;
        // Surprise me is enabled only when the library has something to pick from.
        NextButton.IsEnabled = _engine.All.Count > 0;
        BuildFilters();
        ApplyFilter();
        UpdateBanner();
        // The offline note goes into the shared info bar, where a later Info call such as the
        // update notice replaces it.
        if (_engine.Offline) Info("You're offline, so this is the collection from last time. Wallpapers you've used before still work.");
    }

    public void ShowLoadError()
    {
        Loading.Visibility = Visibility.Collapsed;
        Empty("\uE871", "Can't reach garveria.com", "Check your internet connection, then try again.", retry: true);
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        EmptyState.Visibility = Visibility.Collapsed;
        Loading.Visibility = Visibility.Visible;
        // Any failure from the load brings the error panel and its retry button back.
        try { await _engine.LoadAsync(); } catch { ShowLoadError(); }
    }

    private void BuildFilters()
    {
        // The fixed chips come first. New and 4K are added only when at least one wallpaper
        // qualifies.
        var items = new List<Filter> { new("all", "All"), new("favourites", "Favourites") };
        if (_engine.All.Any(w => w.IsNew)) items.Add(new("new", "New"));
        if (_engine.All.Any(w => w.IsUltraHd)) items.Add(new("4k", "4K"));

        // Biggest groups first, so the popular subjects are the ones you meet.
        foreach (var group in _engine.All.GroupBy(w => w.Category).OrderByDescending(g => g.Key == "other" ? -1 : g.Count()))
            items.Add(new(group.Key, char.ToUpperInvariant(group.Key[0]) + group.Key[1..]));

        // Category chips capitalise the key, so "nature" becomes "Nature", and the "other" group
        // is ranked at -1 so it sorts last. Each chip then gets its pool's size for display.
        foreach (var item in items) item.Count = _engine.Pool(item.Key).Count();
        Filters.ItemsSource = items;
        // The previous filter is kept if its chip still exists, otherwise All is used. Changing
        // the selection runs Filters_SelectionChanged, which reapplies the filter.
        Filters.SelectedItem = items.FirstOrDefault(f => f.Key == _filter) ?? items[0];

        // The same pools, for the "shuffle from" setting.
        var pools = new List<KeyValuePair<string, string>> { new("all", "All wallpapers"), new("favourites", "My favourites") };
        // Shuffle sources mirror the chips, except New, and 4K only when that chip exists. The
        // fixed keys are excluded so they aren't listed twice.
        if (items.Any(f => f.Key == "4k")) pools.Add(new("4k", "4K only"));
        pools.AddRange(items.Where(f => f.Key is not ("all" or "favourites" or "new" or "4k"))
            .Select(f => new KeyValuePair<string, string>(f.Key, f.Label)));

        // Filling PoolBox raises Pool_SelectionChanged, and the flag stops that from overwriting
        // ShuffleFrom.
        _loadingSettings = true;
        PoolBox.ItemsSource = pools;
        PoolBox.DisplayMemberPath = nameof(KeyValuePair<string, string>.Value);
        PoolBox.SelectedItem = pools.FirstOrDefault(p => p.Key == _engine.Settings.ShuffleFrom);
        // If the saved source has no entry, for example a category that has vanished, the first
        // entry is shown while the setting keeps its old key until the user picks.
        if (PoolBox.SelectedIndex < 0) PoolBox.SelectedIndex = 0;
        _loadingSettings = false;
    }

    private void Filters_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Filters.SelectedItem is Filter f) { _filter = f.Key; ApplyFilter(); }
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder hint shows only while the box is empty.
        SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        // Restarting resets the 180 ms countdown, so ApplyFilter waits until typing stops.
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    private void ApplyFilter()
    {
        // The query is lowercased and split on spaces, and a wallpaper must match every word
        // against its name, category, size label or resolution. For example, "sea 3840" keeps one
        // named with "sea" whose resolution contains "3840". An empty query yields no words, and
        // All over nothing is true, so the whole pool shows.
        var words = SearchBox.Text.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        _view = _engine.Pool(_filter).Where(w => words.All(q =>
            w.Name.ToLowerInvariant().Contains(q) || w.Category.Contains(q) ||
            w.SizeLabel.ToLowerInvariant().Contains(q) || w.Resolution.Contains(q))).ToList();

        // Singular only for exactly one; zero reads "0 wallpapers".
        CountText.Text = _view.Count == 1 ? "1 wallpaper" : $"{_view.Count} wallpapers";
        // The empty state is chosen only once the library has content, so it never covers the
        // loading or error panels.
        if (_view.Count == 0 && _engine.All.Count > 0)
        {
            // A favourites view with no search text gets the how-to hint instead of "Nothing
            // matches".
            if (_filter == "favourites" && words.Length == 0)
                Empty("\uEB51", "No favourites yet", "Tap the heart on any wallpaper to keep it here, then shuffle through just your favourites.", false);
            else
                Empty("\uE721", "Nothing matches", "Try a different word or filter.", false);
        }
        else EmptyState.Visibility = Visibility.Collapsed;

        // Rows are rebuilt from the new _view, then the template's scroller returns to the top.
        Layout();
        (Rows.Template.FindName("Scroller", Rows) as ScrollViewer)?.ScrollToTop();
    }

    private void Gallery_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Width changes of a pixel or less are ignored, so sub-pixel jitter doesn't rebuild every
        // row.
        if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 1) Layout();
    }

    /// <summary>
    /// Lays the wallpapers out in rows of cards that fit the gallery's current width,
    /// with every card kept at 16:9.
    /// </summary>
    private void Layout()
    {
        // Usable width is the host width minus fixed padding and the vertical scroll bar's width.
        var outer = GalleryHost.ActualWidth - 20 - 6 - SystemParameters.VerticalScrollBarWidth - 4;
        if (outer <= 0) return; // not laid out yet; we are called again when it is
        const double gap = 14;
        // With n columns, n cards plus n−1 gaps fill the width, so slot = (outer + gap)/n − gap.
        // With 314 as the divisor, every card is at least 300 px wide. For outer 1000: 1014/314
        // gives 3 columns, slot = floor(338 − 14) = 324, and height = round(182.25) = 182.
        var columns = Math.Max(1, (int)Math.Floor((outer + gap) / 314.0));
        var slot = Math.Floor((outer + gap) / columns - gap);
        var height = Math.Round(slot * 9.0 / 16);

        var rows = new List<TileRow>();
        // The list is chunked into rows of one column count, so the last row may be shorter.
        for (var i = 0; i < _view.Count; i += columns) rows.Add(new(_view.Skip(i).Take(columns).ToList(), slot, height));
        Rows.ItemsSource = rows;
    }

    // A tile fetches its own thumbnail once it has actually been made, and the bitmap
    // lives on the Wallpaper rather than the tile, so a tile that is reused for another
    // wallpaper never clears someone else's picture.
    private void Tile_Loaded(object sender, RoutedEventArgs e) => RequestThumb((sender as FrameworkElement)?.DataContext as Wallpaper);

    /// <summary>
    /// This covers a tile that is handed a different wallpaper without being loaded again.
    /// </summary>
    private void Tile_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => RequestThumb(e.NewValue as Wallpaper);

    /// <summary>
    /// The flag is set before the await, so Loaded and DataContextChanged for the same tile start
    /// only one fetch. A failure clears it so the next request retries.
    /// </summary>
    private async void RequestThumb(Wallpaper? w)
    {
        if (w is null || w.ThumbRequested) return;
        w.ThumbRequested = true;
        try { w.Thumb = await _engine.Library.ThumbAsync(w, 480); }
        catch { w.ThumbRequested = false; }
    }

    private void Tile_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource != sender) return; // the heart and the arrow have their own jobs
        if ((sender as FrameworkElement)?.DataContext is Wallpaper w) OpenPreview(w);
    }

    private void TileFavourite_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Wallpaper w)
        {
            // Only the favourites view is refiltered, so an unfavourited card leaves it. Other
            // views keep their cards and scroll position.
            _engine.ToggleFavourite(w);
            RecountFilters();
            if (_filter == "favourites") ApplyFilter();
        }
        // Marking it handled stops the click from bubbling up to the tile, which would open the
        // preview.
        e.Handled = true;
    }

    private async void TileSet_Click(object sender, RoutedEventArgs e)
    {
        // Handled is set before the await, because routing finishes once the handler yields.
        e.Handled = true;
        if ((sender as FrameworkElement)?.DataContext is Wallpaper w) await _engine.SetAsync(w);
    }

    /// <summary>
    /// Counts are updated on the existing chip objects rather than rebuilding them, so the
    /// selection stays put.
    /// </summary>
    private void RecountFilters()
    {
        if (Filters.ItemsSource is IEnumerable<Filter> items)
            foreach (var item in items) item.Count = _engine.Pool(item.Key).Count();
    }

    // ---- Banner ----

    private async void UpdateBanner()
    {
        // With nothing set, the banner shows an intro and a sample picture, preferring a 4K one.
        // Otherwise it shows the current wallpaper and, while shuffling, the next change time.
        var current = _engine.Current;
        if (current is null)
        {
            BannerKicker.Text = $"{_engine.All.Count} WALLPAPERS FROM GARVERIA.COM";
            BannerTitle.Text = "Make your desktop yours";
            BannerSub.Text = "Pick one you love, or let Surprise me choose.";
            var sample = _engine.All.FirstOrDefault(w => w.IsUltraHd) ?? _engine.All.FirstOrDefault();
            if (sample is not null) await ShowBanner(sample);
            return;
        }

        BannerKicker.Text = "ON YOUR DESKTOP";
        BannerTitle.Text = current.Name;
        BannerSub.Text = current.Resolution + "  ·  " + current.CategoryLabel +
            (_engine.Settings.ShuffleMinutes > 0 ? "  ·  next change " + NextChangeText() : "");
        await ShowBanner(current);
    }

    private string NextChangeText()
    {
        var minutes = _engine.Settings.ShuffleMinutes;
        // A daily or longer interval reads "tomorrow" without consulting LastChange.
        if (minutes >= 1440) return "tomorrow";
        // LastChange 14:10 with 30 minutes gives "at 14:40"; a time already passed reads "in a
        // moment".
        var due = _engine.Settings.LastChange.AddMinutes(minutes);
        return due <= DateTime.Now ? "in a moment" : "at " + due.ToString("HH:mm");
    }

    private async Task ShowBanner(Wallpaper w)
    {
        try
        {
            // The picture file is fetched, decoded on a worker thread, then faded up from 0.35
            // opacity. Any failure keeps the previous image.
            var file = await _engine.Library.PictureAsync(w);
            BannerImage.ImageSource = await Task.Run(() => Library.Decode(file, 1600));
            BannerImage.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(500))
                { EasingFunction = new QuadraticEase() });
        }
        catch { /* leave the banner as it was */ }
    }

    // ---- Actions ----

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        // Disabled during the change so repeated clicks don't stack requests. The finally
        // re-enables it even when NextAsync throws.
        NextButton.IsEnabled = false;
        try { await _engine.NextAsync(); }
        finally { NextButton.IsEnabled = true; }
    }

    private void OpenPreview(Wallpaper w)
    {
        // Each opening resets the target to every screen. The screen picker appears only when more
        // than one screen exists.
        _screens = DesktopWallpaper.Screens();
        _targetScreen = null;
        PreviewScreenText.Text = _screens.Count > 1 ? $"All {_screens.Count} screens" : "Whole desktop";
        PreviewScreen.Visibility = _screens.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        PreviewFitText.Text = _engine.Settings.Fit.ToString();
        Preview.Visibility = Visibility.Visible;
        // Disables the content behind the overlay, and Focus lets the arrow and Enter keys reach
        // OnPreviewKeyDown.
        Behind(false);
        Fade(Preview, 1);
        ShowInPreview(w);
        Preview.Focus();
    }

    private async void ShowInPreview(Wallpaper w)
    {
        _previewing = w;
        PreviewTitle.Text = w.Name;
        PreviewMeta.Text = w.Resolution + "  ·  " + w.CategoryLabel + (w.IsCurrent ? "  ·  on your desktop now" : "");
        UpdateFavButton();
        PreviewImage.Source = w.Thumb; // show something at once; the full size follows
        PreviewLoading.Visibility = Visibility.Visible;
        try
        {
            var file = await _engine.Library.PictureAsync(w);
            // Decoded width is 1.5 × the primary screen width, capped at 3840: 1920 gives 2880,
            // and 2560 or wider gives 3840.
            var width = (int)Math.Min(3840, SystemParameters.PrimaryScreenWidth * 1.5);
            var source = await Task.Run(() => Library.Decode(file, width));
            // Applied only if this wallpaper is still shown, so a slow earlier load can't replace
            // the picture after stepping on.
            if (ReferenceEquals(_previewing, w)) PreviewImage.Source = source;
        }
        catch { if (ReferenceEquals(_previewing, w)) Toast("Couldn't load the full picture"); }
        finally
        {
            // The same guard keeps an older load from hiding the spinner of a newer one.
            if (ReferenceEquals(_previewing, w)) PreviewLoading.Visibility = Visibility.Collapsed;
        }
    }

    private void UpdateFavButton()
    {
        // Null or not favourite both show the outline heart in white.
        var on = _previewing?.IsFavourite == true;
        PreviewFavIcon.Text = on ? "\uEB52" : "\uEB51";
        PreviewFavIcon.Foreground = on ? Pink : Brushes.White;
        PreviewFavText.Text = on ? "Favourite" : "Add to favourites";
    }

    /// <summary>
    /// Builds a fresh checkable menu above the owner button each time, so the check marks reflect
    /// the state when it opens. Each item runs its action on click.
    /// </summary>
    private void Menu(Button owner, IEnumerable<(string Item, bool Checked, Action Pick)> items)
    {
        var menu = new ContextMenu { PlacementTarget = owner, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        foreach (var (item, check, pick) in items)
        {
            var mi = new MenuItem { Header = item, IsCheckable = true, IsChecked = check };
            mi.Click += (_, _) => pick();
            menu.Items.Add(mi);
        }
        menu.IsOpen = true;
    }

    private void PreviewScreen_Click(object sender, RoutedEventArgs e)
    {
        // The first entry targets every screen. Indexes are zero-based, so the label adds one.
        var items = new List<(string, bool, Action)>
        {
            ($"All {_screens.Count} screens", _targetScreen is null, () => { _targetScreen = null; PreviewScreenText.Text = $"All {_screens.Count} screens"; }),
        };
        foreach (var screen in _screens)
        {
            items.Add((screen.Label, ReferenceEquals(_targetScreen, screen), () => { _targetScreen = screen; PreviewScreenText.Text = $"Screen {screen.Index + 1}"; }));
        }
        Menu(PreviewScreen, items);
    }

    private void PreviewFit_Click(object sender, RoutedEventArgs e)
        => Menu(PreviewFitButton, Enum.GetValues<FitMode>().Select(f => (f.ToString(), f == _engine.Settings.Fit, (Action)(() => SetFit(f)))));

    /// <summary>
    /// Saves the fit and mirrors it into FitBox under the flag, so Fit_SelectionChanged doesn't
    /// call SetFit again.
    /// </summary>
    private void SetFit(FitMode fit)
    {
        _engine.Settings.Fit = fit;
        _engine.Settings.Save();
        PreviewFitText.Text = fit.ToString();
        _loadingSettings = true;
        FitBox.SelectedItem = fit;
        _loadingSettings = false;
    }

    private void ClosePreview()
    {
        // Clearing _previewing first makes pending loads drop their results. The image is released
        // only after the fade, so it stays visible while fading out.
        _previewing = null;
        Behind(true);
        Fade(Preview, 0, () => { Preview.Visibility = Visibility.Collapsed; PreviewImage.Source = null; });
    }

    private void Step(int by)
    {
        // Stepping wraps around: with 5 wallpapers, -1 from index 0 gives (0 − 1 + 5) % 5 = 4. A
        // wallpaper not found in _view counts from the first.
        if (_previewing is null || _view.Count == 0) return;
        var i = _view.IndexOf(_previewing);
        ShowInPreview(_view[((i < 0 ? 0 : i) + by + _view.Count) % _view.Count]);
    }

    private void PreviewClose_Click(object sender, RoutedEventArgs e) => ClosePreview();
    private void PreviewPrev_Click(object sender, RoutedEventArgs e) => Step(-1);
    private void PreviewNext_Click(object sender, RoutedEventArgs e) => Step(1);

    private async void PreviewSet_Click(object sender, RoutedEventArgs e)
    {
        if (_previewing is null) return;
        var w = _previewing;
        // Disabled while setting so Enter or repeated clicks don't start a second set.
        PreviewSet.IsEnabled = false;
        try { await _engine.SetAsync(w, _targetScreen); }
        finally { PreviewSet.IsEnabled = true; }
        // The preview may have been closed, or stepped to another wallpaper, during the await;
        // only the wallpaper that was set is labelled as on the desktop.
        if (ReferenceEquals(_previewing, w)) PreviewMeta.Text = w.Resolution + "  ·  " + w.CategoryLabel + "  ·  on your desktop now";
    }

    private void PreviewFav_Click(object sender, RoutedEventArgs e)
    {
        // The gallery isn't refiltered here, so Step still finds this wallpaper in _view.
        if (_previewing is null) return;
        _engine.ToggleFavourite(_previewing);
        UpdateFavButton();
        RecountFilters();
    }

    private async void PreviewSave_Click(object sender, RoutedEventArgs e)
    {
        if (_previewing is null) return;
        var w = _previewing;
        // Suggests the wallpaper name with the source file's extension and any "…" removed,
        // offering only that extension in the filter.
        var dlg = new SaveFileDialog
        {
            FileName = (w.Name + Path.GetExtension(w.FileName)).Replace("…", ""),
            Filter = "Picture|*" + Path.GetExtension(w.FileName),
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // Only a confirmed dialog continues.
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Copies the picture file from the library, replacing any file at the chosen path.
            File.Copy(await _engine.Library.PictureAsync(w), dlg.FileName, overwrite: true);
            // Shows just the folder's name, such as "Saved to Pictures".
            Toast("Saved to " + Path.GetFileName(Path.GetDirectoryName(dlg.FileName)));
        }
        catch (Exception ex) { Toast("Couldn't save it: " + ex.Message); }
    }

    private void PreviewWeb_Click(object sender, RoutedEventArgs e)
    {
        if (_previewing is not null) App.OpenUrl(Library.WebPage(_previewing));
    }

    // ---- Settings ----

    public void RefreshSettings()
    {
        // Pushes saved settings into the controls under the flag. An interval not in Intervals
        // displays as Off without changing the setting.
        _loadingSettings = true;
        var s = _engine.Settings;
        var i = Array.FindIndex(Intervals, x => x.Minutes == s.ShuffleMinutes);
        IntervalBox.SelectedIndex = i < 0 ? 0 : i;
        FitBox.SelectedItem = s.Fit;
        PerScreenBox.IsChecked = s.DifferentPerScreen;
        StartupBox.IsChecked = s.StartWithWindows;

        var screens = DesktopWallpaper.Screens().Count;
        ScreensText.Text = screens > 1 ? $"You have {screens} screens." : "You have one screen right now; this kicks in when you add another.";
        ShuffleText.Text = s.ShuffleMinutes > 0 ? "Shuffle: " + IntervalLabel(s.ShuffleMinutes) : "Shuffle: off";
        CacheText.Text = "Downloaded pictures: " + Size(Library.CacheBytes());
        _loadingSettings = false;
    }

    /// <summary>
    /// Above 1 GiB the size shows one decimal in GB, otherwise whole MB: 1610612736 bytes gives
    /// "1.5 GB" and 52428800 gives "50 MB".
    /// </summary>
    private static string Size(long b) => b > 1 << 30 ? $"{b / (double)(1 << 30):0.0} GB" : $"{b / (double)(1 << 20):0} MB";

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // Refreshed first so the panel shows current values, then slid in from 400 px to the
        // right.
        RefreshSettings();
        SettingsLayer.Visibility = Visibility.Visible;
        Behind(false);
        SettingsSlide.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(400, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void CloseSettings()
    {
        var slide = new DoubleAnimation(0, 400, TimeSpan.FromMilliseconds(200))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        // The layer collapses only once the slide-out completes, while the content behind is
        // re-enabled at once.
        slide.Completed += (_, _) => SettingsLayer.Visibility = Visibility.Collapsed;
        Behind(true);
        SettingsSlide.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void SettingsClose_Click(object sender, RoutedEventArgs e) => CloseSettings();
    private void SettingsScrim_Click(object sender, MouseButtonEventArgs e) => CloseSettings();

    private void Interval_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSettings || IntervalBox.SelectedIndex < 0) return;
        // The selected index maps directly into Intervals, since the box was filled from it in
        // order.
        _engine.Settings.ShuffleMinutes = Intervals[IntervalBox.SelectedIndex].Minutes;
        // Starting the clock now puts the next change a full interval away.
        if (_engine.Settings.ShuffleMinutes > 0) _engine.Settings.LastChange = DateTime.Now;
        _engine.ShuffleChanged();
        RefreshSettings();
        UpdateBanner();
    }

    private void Pool_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loadingSettings && PoolBox.SelectedItem is KeyValuePair<string, string> p)
        {
            _engine.Settings.ShuffleFrom = p.Key;
            _engine.Settings.Save();
        }
    }

    private void PerScreen_Click(object sender, RoutedEventArgs e)
    {
        _engine.Settings.DifferentPerScreen = PerScreenBox.IsChecked == true;
        _engine.Settings.Save();
    }

    private void Fit_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped when the value is unchanged, so the selection doesn't trigger a needless save.
        if (!_loadingSettings && FitBox.SelectedItem is FitMode fit && fit != _engine.Settings.Fit) SetFit(fit);
    }

    private void Startup_Click(object sender, RoutedEventArgs e)
    {
        _engine.Settings.StartWithWindows = StartupBox.IsChecked == true;
        // Startup registration is applied before the preference is saved.
        Startup.Apply(_engine.Settings.StartWithWindows);
        _engine.Settings.Save();
    }

    private void ClearCache_Click(object sender, RoutedEventArgs e)
    {
        // Keep the most recently used pictures, so they don't have to download all over again.
        var keep = DesktopWallpaper.Screens().Count > 0
            ? _engine.Settings.History.TakeLast(8).Select(id => _engine.All.FirstOrDefault(w => w.Id == id))
                .Where(w => w is not null).Select(w => Path.Combine(Library.PictureFolder, w!.FileName))
            : [];
        // Keep paths come from the last eight history ids that still match a known wallpaper. When
        // no screens are reported, nothing is kept.
        Library.ClearCache(keep);
        foreach (var w in _engine.All) w.ThumbRequested = false; // rebuilt lazily as the gallery asks again
        RefreshSettings();
        Toast("Cache cleared");
    }

    private void Website_Click(object sender, RoutedEventArgs e) => App.OpenUrl(Library.Base + "/wallpapers");
    private void Quit_Click(object sender, RoutedEventArgs e) => ((App)Application.Current).Quit();

    // ---- Updates ----

    private async Task CheckUpdateAsync()
    {
        _update = await Library.CheckForUpdateAsync();
        // Trim drops the trailing space when the notes are empty.
        if (_update is not null) Info(("Version " + _update.version + " is out. " + _update.notes).Trim(), "Get the update");
    }

    private void Info(string text, string? button = null)
    {
        InfoText.Text = text;
        // With no button text, the button is hidden.
        InfoButton.Content = button;
        InfoButton.Visibility = button is null ? Visibility.Collapsed : Visibility.Visible;
        InfoBar.Visibility = Visibility.Visible;
    }

    private void InfoButton_Click(object sender, RoutedEventArgs e)
    {
        // Only an update with a url opens anything.
        if (_update?.url is not null) App.OpenUrl(_update.url);
    }

    // ---- Helpers ----

    /// <summary>While the gallery is covered, keep it disabled and so out of the tab order, so Tab can never focus a card you can't see.</summary>
    private void Behind(bool usable)
    {
        // Only these four regions are toggled; the overlays stay enabled.
        foreach (var el in new UIElement[] { Banner, InfoBar, FilterBar, GalleryHost }) el.IsEnabled = usable;
    }

    private void Empty(string icon, string title, string text, bool retry)
    {
        EmptyIcon.Text = icon;
        EmptyTitle.Text = title;
        EmptyText.Text = text;
        // The retry button is shown only for load errors.
        RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Visible;
    }

    public void Toast(string text)
    {
        ToastText.Text = text;
        Fade(ToastBox, 1);
        // Restarting the timer keeps each new toast visible for the full 2.6 seconds.
        _toastTimer.Stop();
        _toastTimer.Start();
    }

    private static void Fade(UIElement el, double to, Action? done = null)
    {
        // Animates opacity from its current value to the target over 180 ms. The optional callback
        // runs once the animation completes.
        var a = new DoubleAnimation(to, TimeSpan.FromMilliseconds(180));
        if (done is not null) a.Completed += (_, _) => done();
        el.BeginAnimation(OpacityProperty, a);
    }

    // ---- Keyboard ----

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The preview-phase handler sees keys before the focused control does. While the preview
        // is visible, only its four keys are handled and Ctrl+F is ignored.
        if (Preview.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape) { ClosePreview(); e.Handled = true; }
            else if (e.Key == Key.Left) { Step(-1); e.Handled = true; }
            else if (e.Key == Key.Right) { Step(1); e.Handled = true; }
            else if (e.Key == Key.Enter) { PreviewSet_Click(null!, null!); e.Handled = true; }
        }
        else if (SettingsLayer.Visibility == Visibility.Visible && e.Key == Key.Escape)
        {
            CloseSettings();
            e.Handled = true;
        }
        else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { SearchBox.Focus(); e.Handled = true; }
        // Calling the base after handling keeps the normal preview routing.
        base.OnPreviewKeyDown(e);
    }

    // ---- Closing and releasing memory between uses ----

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing stops the engine from calling into a closed window.
        _engine.Loaded -= OnLibraryLoaded;
        _engine.DesktopChanged -= UpdateBanner;
        _searchDelay.Stop();
        _toastTimer.Stop();

        foreach (var w in _engine.All)
        {
            // Thumbnails live on Wallpaper objects that outlive the window, so they are dropped
            // here to free memory.
            w.Thumb = null; // regenerated from disk when this opens again
            w.ThumbRequested = false;
        }
        Rows.ItemsSource = null;
        BannerImage.ImageSource = null;
        PreviewImage.Source = null;

        base.OnClosed(e);
        var app = (App)Application.Current;
        // The app is told the window was hidden only when it isn't quitting.
        if (!app.Quitting) app.WindowHidden();

        // CompactOnce compacts the large object heap during the next blocking full collection,
        // then reverts.
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        // Aggressive mode requires both blocking and compacting to be true.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
    }
}
