// Stand-in for the GarveRia wallpaper site, which can't be reached from here: it serves the
// catalogue, the pictures, their thumbnails and the update file from a site folder.
//   each subfolder but thumbs/   a category of pictures (PNG or JPEG)
//   thumbs/{filename}.webp       a picture's thumbnail, where there is one
//   version.json                 the update file, where there is one
// dotnet run --project stubs/CatalogueServer -- <site folder> --urls http://127.0.0.1:5080
using GarveRia.Wallpapers.Stubs;

CatalogueSite.Create(args[0], args[1..]).Run();

namespace GarveRia.Wallpapers.Stubs
{
    public static class CatalogueSite
    {
        public static WebApplication Create(string folder, string[] args)
        {
            folder = Path.GetFullPath(folder);
            var app = WebApplication.CreateBuilder(args).Build();
            app.MapGet("/api/wallpapers", () => new
            {
                wallpapers = Pictures(folder).Select(f => new
                {
                    id = Path.GetFileNameWithoutExtension(f),
                    title = Path.GetFileName(f),
                    category = Path.GetFileName(Path.GetDirectoryName(f)),
                    resolution = Resolution(f),
                    filename = Path.GetFileName(f),
                }),
            });
            app.MapGet("/assets/wallpapers/{filename}", (string filename)
                => Serve(Pictures(folder).FirstOrDefault(f => Path.GetFileName(f) == filename)));
            app.MapGet("/assets/wallpapers/thumbs/{name}", (string name) => Serve(Path.Combine(folder, "thumbs", name)));
            app.MapGet("/downloads/wallpapers/version.json", () => Serve(Path.Combine(folder, "version.json")));
            return app;
        }

        static IEnumerable<string> Pictures(string folder) => Directory.EnumerateDirectories(folder)
            .Where(d => Path.GetFileName(d) != "thumbs").SelectMany(Directory.EnumerateFiles).Order();

        static IResult Serve(string? file) => File.Exists(file) ? Results.File(file) : Results.NotFound();

        /// <summary>"WxH" from a PNG's IHDR or a JPEG's start-of-frame segment.</summary>
        static string Resolution(string file)
        {
            var b = File.ReadAllBytes(file);
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P') return $"{Number(b, 16, 4)}x{Number(b, 20, 4)}";
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return "";
            // Segments follow one another: marker, two-byte length that counts itself, data.
            for (var i = 2; i + 9 < b.Length && b[i] == 0xFF; i += 2 + Number(b, i + 2, 2))
                if (b[i + 1] is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                    return $"{Number(b, i + 7, 2)}x{Number(b, i + 5, 2)}";
            return "";
        }

        static int Number(byte[] b, int at, int length)
        {
            var n = 0;
            for (var i = at; i < at + length; i++) n = n << 8 | b[i];
            return n;
        }
    }
}
