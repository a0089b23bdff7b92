/*
 * Describes wallpaper catalogue entries, stores user settings and registers the app to start with
 * Windows. WallpaperDto entries are turned into Wallpaper view models that work out a category,
 * pixel width, size label and cleaned-up title, and raise change events for favourite, thumbnail
 * and current state. Settings reads and writes a JSON file under local application data and
 * quietly falls back to defaults when anything fails. Startup adds or removes a per-user Run
 * registry value that launches the process with --tray.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace GarveRia.Wallpapers;

// ---------- Models ----------

public sealed class WallpaperDto
{
    public string? id { get; set; }
    public string? title { get; set; }
    public string? category { get; set; }
    public string? resolution { get; set; }
    public string? filename { get; set; }
}

public sealed class WallpaperList
{
    public List<WallpaperDto> wallpapers { get; set; }
}

public sealed class Wallpaper : INotifyPropertyChanged
{
    /// <summary>
    /// The id falls back to the file name. A blank category becomes "other" and any other category
    /// is lower-cased, so Category is never empty and CategoryLabel can index its first character.
    /// </summary>
    public Wallpaper(WallpaperDto d, int index)
    {
        Id = d.id ?? d.filename!;
        FileName = d.filename!;
        Category = string.IsNullOrWhiteSpace(d.category) ? "other" : d.category!.ToLowerInvariant();
        Resolution = d.resolution ?? "";
        PixelWidth = ParseWidth(Resolution);
        SizeLabel = Label(PixelWidth, Resolution);
        Name = PrettyTitle(d.title, d.filename, index);
    }

    public string Id { get; }
    public string FileName { get; }
    public string Name { get; }
    public string Category { get; }
    public string CategoryLabel
    {
        get
        {
            // Capitalises only the first character, so "nature" becomes "Nature".
            return char.ToUpperInvariant(Category[0]) + Category.Substring(1);
        }
    }
    public string Resolution { get; }
    public int PixelWidth { get; }
    public string SizeLabel { get; }
    /// <summary>
    /// Uses the same 3800 threshold as the "4K" label, so every ultra-HD item is labelled 4K or
    /// higher.
    /// </summary>
    public bool IsUltraHd => PixelWidth >= 3800;

    public bool IsNew { get; set; }

    private bool _favourite;
    public bool IsFavourite
    {
        get { return _favourite; }
        set { if (_favourite != value) { _favourite = value; Changed(); } }
    }

    private System.Windows.Media.Imaging.BitmapSource? _thumb;
    public System.Windows.Media.Imaging.BitmapSource? Thumb
    {
        get { return _thumb; }
        // HasThumb is derived from _thumb, so it needs its own notification whenever the thumbnail
        // is replaced.
        set { _thumb = value; Changed(); Changed(nameof(HasThumb)); }
    }

    public bool HasThumb => _thumb != null;

    private bool _isCurrent;
    public bool IsCurrent
    {
        get { return _isCurrent; }
        set { if (_isCurrent != value) { _isCurrent = value; Changed(); } }
    }

    internal bool ThumbRequested;

    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed([System.Runtime.CompilerServices.CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>
    /// Matches whole words only and ignores case, so "Wallpaper" is removed but "wallpaperish" is
    /// not.
    /// </summary>
    static readonly Regex Noise = new Regex(
        @"\b(?:wallpapers?den|wallpapers?|backgrounds?|com|www|img|image|photo|pic|final|copy|edit|new|download)\b",
        RegexOptions.IgnoreCase);

    static int ParseWidth(string? res)
    {
        // The whole string must be "WxH", so "3840x2160" gives 3840 and anything else gives 0.
        var m = Regex.Match(res ?? "", @"^(\d+)\s*x\s*(\d+)$", RegexOptions.IgnoreCase);
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    /// <summary>
    /// For example, 2560 gives "1440p", while a 1280-wide image falls through and shows its raw
    /// resolution text.
    /// </summary>
    static string Label(int w, string res)
    {
        if (w >= 7000) return "8K";
        if (w >= 5000) return "5K";
        if (w >= 3800) return "4K";
        if (w >= 2500) return "1440p";
        if (w >= 1900) return "1080p";
        return string.IsNullOrEmpty(res) ? "" : res;
    }

    static string PrettyTitle(string? raw, string? filename, int index)
    {
        // Only the last extension is stripped. For "mountain_lake-3840x2160-wallpapersden.com.jpg"
        // the following steps give "mountain lake 3840x2160 wallpapersden com", then "mountain
        // lake", then "Mountain Lake".
        var t = Regex.Replace(raw ?? filename ?? "", @"\.[a-z0-9]+$", "", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"[_\-.]+", " ");
        t = Regex.Replace(t, @"\b\d{3,5}x\d{3,5}\b", " ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"\bwp\d{4,}\b", " ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"\b[0-9a-f]{8,}\b", " ", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"\b\d{6,}\b", " ");
        // Drops four-character hex-like tokens that contain both a digit and a letter a–f, such as
        // "3fa9". Pure numbers like "2024" and pure words like "face" survive.
        t = Regex.Replace(t, @"\b(?=[0-9a-f]*\d)(?=[0-9a-f]*[a-f])[0-9a-f]{4}\b", " ", RegexOptions.IgnoreCase);
        t = Noise.Replace(t, " ");
        t = Regex.Replace(t, @"\s+", " ").Trim();
        // Keeps words longer than one character that contain a vowel, plus plain numbers of up to
        // four digits.
        var parts = t.Split(' ').Where(x => (x.Length > 1 && Regex.IsMatch(x, "[aeiou]", RegexOptions.IgnoreCase))
                                            || Regex.IsMatch(x, @"^\d{1,4}$")).ToList();
        // If no kept word has a letter, a numbered fallback is used, for example index 6 gives
        // "Wallpaper 007".
        var title = parts.Any(x => Regex.IsMatch(x, "[a-z]", RegexOptions.IgnoreCase))
            ? string.Join(" ", parts.Select(x => char.ToUpperInvariant(x[0]) + x.Substring(1).ToLowerInvariant()))
            : $"Wallpaper {index + 1:000}";

        const int MaxTitleLen = 46;
        // Long titles are cut to 46 characters, trimmed and given an ellipsis.
        return title.Length <= MaxTitleLen ? title : title.Substring(0, MaxTitleLen).Trim() + "…";
    }
}

public sealed class TileRow
{
    public TileRow(IList<Wallpaper> items, double tileWidth, double tileHeight)
    {
        Items = items;
        TileWidth = tileWidth;
        TileHeight = tileHeight;
    }
    public IList<Wallpaper> Items { get; }
    public double TileWidth { get; }
    public double TileHeight { get; }
}

public sealed class Filter : INotifyPropertyChanged
{
    public Filter(string key, string label) { Key = key; Label = label; }
    public string Key { get; }
    public string Label { get; }
    private int _count;
    /// <summary>
    /// Raises the event on every set, even when the value is unchanged.
    /// </summary>
    public int Count { get { return _count; } set { _count = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Count")); } }
    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Settings stores Fit through default System.Text.Json enum handling, which writes numbers, so
/// these explicit values must stay stable for saved files to keep their meaning.
/// </summary>
public enum FitMode
{
    Center = 0,
    Stretch = 2,
    Fit = 3,
    Fill = 4,
    Span = 5,
}

// ---------- Settings ----------

public sealed class Settings
{
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { WriteIndented = true };

    public static string Folder
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarveRia Wallpapers");
    static string FilePath => Path.Combine(Folder, "settings.json");

    public static Settings Load()
    {
        // Any read or parse error, or a null result, yields default settings.
        try { if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings(); }
        catch { }
        return new Settings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Writing to a temporary file and then moving it over the real one means a failed
            // write leaves the previous settings file intact.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    public int ShuffleMinutes { get; set; } = 0;
    public FitMode Fit { get; set; } = FitMode.Fill;
    public bool DifferentPerScreen { get; set; } = false;
    public bool StartWithWindows { get; set; } = false;
    public bool ShowTrayHint { get; set; } = true;
    public string ShuffleFrom { get; set; } = "all";
    public HashSet<string> Favourites { get; set; } = new();

    public HashSet<string> Seen { get; set; } = new();
    public List<string> History { get; set; } = new();      // most recent last
    public string? CurrentId { get; set; }
    public DateTime LastChange { get; set; }

    /// <summary>
    /// Moving the id to the end keeps History unique and ordered by recency. For example, [a,b,c]
    /// plus a becomes [b,c,a], and once there are more than 40 entries the oldest ones are removed
    /// from the front.
    /// </summary>
    public void Remember(string id)
    {
        CurrentId = id;
        LastChange = DateTime.Now;
        History.Remove(id);            // keep a unique, ordered log
        History.Add(id);
        if (History.Count > 40) History.RemoveRange(0, History.Count - 40);
    }
}

// ---------- Startup ----------

public static class Startup
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "GarveRia Wallpapers";

    public static void Apply(bool on)
    {
        try
        {
            // Opens the Run key for writing, or creates it if it does not exist.
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                          ?? Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so that folders with spaces still launch. Removing the value does
            // not throw when it is absent, and all registry errors are swallowed.
            if (on) k.SetValue(Name, "\"" + Environment.ProcessPath + "\" --tray");
            else k.DeleteValue(Name, throwOnMissingValue: false);
        }
        catch { }
    }
}
