using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace GarveRia.Wallpapers;

/// <summary>Talks to the shared PATTY catalogue + the local cache.</summary>
public sealed class Library
{
	// The base is overridable through the environment.
	public static readonly string Base = (Environment.GetEnvironmentVariable("GARVERIA_WALLPAPERS_BASE") ?? "https://wallpapers.example").TrimEnd('/');

	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
	/// <summary>
	/// At most six thumbnails fetch and decode at once.
	/// </summary>
	private static readonly SemaphoreSlim ThumbGate = new(6); // many thumbs rain in — keep it orderly

	private static string ListCache => Path.Combine(Settings.Folder, "wallpapers.json");
	public static string ThumbFolder => Path.Combine(Settings.Folder, "thumbs");
	public static string PictureFolder => Path.Combine(Settings.Folder, "pictures");

	static Library() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("CalveLia/" + typeof(Library).Assembly.GetName().Version);

	/// <returns>The catalogue and whether it came from the offline cache.</returns>
	public async Task<(List<WallpaperDto> Items, bool Offline)> LoadListAsync()
	{
		try
		{
			string json = await Http.GetStringAsync(Base + "/api/wallpapers");
			var list = (JsonSerializer.Deserialize<WallpaperList>(json)?.wallpapers ?? new()).Where(w => !string.IsNullOrEmpty(w.filename)).ToList();
			// The saved copy is only overwritten by a non-empty list, so an empty reply never
			// wipes the last good catalogue.
			if (list.Count > 0) { Directory.CreateDirectory(Settings.Folder); File.WriteAllText(ListCache, json); }
			return (list, false);
		}
		catch
		{
			// Only when the saved copy reads and holds a wallpapers array is it returned flagged
			// offline; otherwise the original network or parse error is rethrown.
			try { if (JsonSerializer.Deserialize<WallpaperList>(File.ReadAllText(ListCache))?.wallpapers is { } c) return (c.Where(w => !string.IsNullOrEmpty(w.filename)).ToList(), true); } catch { }
			throw;
		}
	}

	/// <summary>The real picture as it sits in the gallery.</summary>
	public static string PictureUrl(Wallpaper w) => Base + "/assets/wallpapers/" + Uri.EscapeDataString(w.FileName);
	private static string ThumbUrl(Wallpaper w) => Base + "/assets/wallpapers/thumbs/" + Uri.EscapeDataString(w.FileName) + ".webp";
	public static string WebPage(Wallpaper w) => Base + "/wallpapers#w=" + Uri.EscapeDataString(w.Id);

	/// <summary>Grid thumbnail — the cached WebP, or the picture itself when the thumb can't be fetched or decoded.</summary>
	public async Task<BitmapSource> ThumbAsync(Wallpaper w, int decodeWidth, CancellationToken ct = default)
	{
		await ThumbGate.WaitAsync(ct);
		try
		{
			string file = Path.Combine(ThumbFolder, Safe(w.FileName) + ".webp");
			// A cancelled token skips the fallback below and lets the exception propagate.
			try
			{
				if (!File.Exists(file)) await DownloadAsync(ThumbUrl(w), file, ct);
				return Decode(file, decodeWidth);
			}
			catch (Exception) when (!ct.IsCancellationRequested)
			{
				// The thumbnail is only a convenience — the picture itself is the fallback.
				TryDelete(file);
				// The gate slot stays held while the full picture downloads, so fallbacks also
				// count toward the six.
				return Decode(await PictureAsync(w, ct), decodeWidth);
			}
		}
		finally { ThumbGate.Release(); }
	}

	/// <summary>The real picture is cached to disk and its path handed over.</summary>
	public async Task<string> PictureAsync(Wallpaper w, CancellationToken ct = default)
	{
		string file = Path.Combine(PictureFolder, Safe(w.FileName));
		if (!File.Exists(file)) await DownloadAsync(PictureUrl(w), file, ct);
		return file;
	}

	/// <summary>Decodes a cached file to a frozen image — off-screen-thread safe, pixel-width decoded so many of them stay light.</summary>
	public static BitmapSource Decode(string file, int decodeWidth)
	{
		var img = new BitmapImage();
		using (var s = File.OpenRead(file))
		{
			img.BeginInit();
			// OnLoad reads the whole stream during EndInit, so disposing the stream afterwards is
			// fine.
			img.CacheOption = BitmapCacheOption.OnLoad;
			img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
			// Zero or negative keeps the picture's full width.
			if (decodeWidth > 0) img.DecodePixelWidth = decodeWidth;
			img.StreamSource = s;
			img.EndInit();
		}
		// Freezing lets a bitmap decoded off the UI thread be used on it.
		img.Freeze();
		return img;
	}

	private static async Task DownloadAsync(string url, string file, CancellationToken ct)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		string tmp = file + ".part";
		using (var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
		{
			res.EnsureSuccessStatusCode();
			using var src = await res.Content.ReadAsStreamAsync(ct);
			using var dst = File.Create(tmp);
			await src.CopyToAsync(dst, ct);
		}
		// Bytes land in a ".part" file first and are moved into place only after a full copy, so
		// the File.Exists checks never see a half-written download.
		File.Move(tmp, file, true);
	}

	/// <summary>
	/// Each invalid file-name character becomes '_', e.g. "a:b" turns into "a_b".
	/// </summary>
	private static string Safe(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
	private static void TryDelete(string f) { try { File.Delete(f); } catch { } }

	/// <summary>What the cache is costing — wallpapers are big and they do pile up.</summary>
	public static long CacheBytes()
	{
		long total = 0;
		foreach (string d in new[] { ThumbFolder, PictureFolder })
			if (Directory.Exists(d)) total += new DirectoryInfo(d).EnumerateFiles().Sum(f => f.Length);
		return total;
	}

	public static void ClearCache(IEnumerable<string> keep)
	{
		// Entries are matched against full paths, ignoring case; a null keep deletes every file.
		var keepSet = new HashSet<string>(keep ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
		foreach (string d in new[] { ThumbFolder, PictureFolder })
			if (Directory.Exists(d)) foreach (string f in Directory.EnumerateFiles(d))
					if (!keepSet.Contains(f)) TryDelete(f);
	}

	/// <summary>The wallpapers' own update file — a plain version.json.</summary>
	public sealed class UpdateInfo
	{
		public string? version { get; set; }
		public string? url { get; set; }
		public string? notes { get; set; }
	}

	public static async Task<UpdateInfo?> CheckForUpdateAsync()
	{
		try
		{
			var info = JsonSerializer.Deserialize<UpdateInfo>(await Http.GetStringAsync(Base + "/downloads/wallpapers/version.json"));
			Version local = typeof(Library).Assembly.GetName().Version!;
			if (info != null && Version.TryParse(info.version, out Version? v) && v > new Version(local.Major, local.Minor, local.Build))
			{
				// A server-relative link like "/x.zip" becomes Base + "/x.zip".
				if (info.url != null && info.url.StartsWith("/")) info.url = Base + info.url;
				return info;
			}
		}
		catch { /* offline = no update */ }
		return null;
	}
}
