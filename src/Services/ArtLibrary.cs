/*
 * Loads optional picture settings from an Art folder under the install root and serves decoded
 * images, transparent-margin-trimmed copies and focus-aware fill brushes. Load builds the
 * instance: it reads art.json if present, ignores any error, then checks banners and backgrounds
 * against the files on disk. Picture decodes and caches each name once, storing failures as null.
 * Trimmed, CoverBrush and Paint all go through Picture. PathOf resolves names without an
 * extension, preferring .png over .jpg.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalbeFen.Launcher.Services;

/// <summary>The Art folder beside the executable: optional banners with titles, background photos
/// shown as one tasteful slideshow, plus a small art.json (title overrides, crop focus, timings).
/// Every picture is optional — a missing or broken file just leaves something blank.</summary>
public sealed class ArtLibrary
{
    public static string Folder => Path.Combine(LauncherConfig.InstallRoot, "Art");

    /// <summary>
    /// These defaults stay in place when art.json is absent, unreadable or lacks a key. Load
    /// replaces them only with values that pass its checks.
    /// </summary>
    public IReadOnlyList<BannerInfo> Banners { get; private set; } = DefaultBanners;
    public double BannerSeconds { get; private set; } = 7;
    public IReadOnlyList<string> Backgrounds { get; private set; } = ["background"];
    public double BackgroundSeconds { get; private set; } = 40;

    /// <summary>
    /// Keys are the names used in art.json's focus object, matched case-insensitively. Every stored
    /// point is clamped into 0..1.
    /// </summary>
    private readonly Dictionary<string, Point> _focus = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Null results are cached too, so a missing or broken file is probed only once per instance.
    /// </summary>
    private readonly Dictionary<string, BitmapSource?> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The built-in campaigns, used unless art.json defines its own banners; the event
    /// banner is dropped when its file is missing.</summary>
    private static readonly BannerInfo[] DefaultBanners =
    [
        new("banner_evento", "CALBEFEN", "Espada, arco, magia y puños"),
        new("banner_espadachin", "ESPADACHÍN", "Acero en primera línea"),
        new("banner_arquero", "ARQUERO", "Ninguna flecha falla"),
        new("banner_mago", "MAGO", "Hielo, fuego y luz")
    ];

    public static ArtLibrary Load()
    {
        var library = new ArtLibrary();
        try
        {
            var metaFile = Path.Combine(Folder, "art.json");
            if (File.Exists(metaFile))
            {
                // Comments and trailing commas in art.json are accepted. Any parse error is
                // swallowed below, keeping whatever settings were already applied.
                using var document = JsonDocument.Parse(File.ReadAllText(metaFile),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var root = document.RootElement;
                if (root.TryGetProperty("focus", out var focus) && focus.ValueKind is JsonValueKind.Object)
                    foreach (var property in focus.EnumerateObject())
                        if (property.Value is { ValueKind: JsonValueKind.Array } pair && pair.GetArrayLength() >= 2)
                            library._focus[property.Name] = new Point(Math.Clamp(pair[0].GetDouble(), 0, 1), Math.Clamp(pair[1].GetDouble(), 0, 1));
                // Out-of-range timings are clamped rather than rejected, e.g. 1 becomes 2 and 500
                // becomes 120.
                if (root.TryGetProperty("bannerSeconds", out var bannerTiming) && bannerTiming.ValueKind is JsonValueKind.Number && bannerTiming.TryGetDouble(out var bannerSeconds))
                    library.BannerSeconds = Math.Clamp(bannerSeconds, 2, 120);
                if (root.TryGetProperty("backgroundSeconds", out var backgroundTiming) && backgroundTiming.ValueKind is JsonValueKind.Number && backgroundTiming.TryGetDouble(out var backgroundSeconds))
                    library.BackgroundSeconds = Math.Clamp(backgroundSeconds, 10, 600);
                if (root.TryGetProperty("backgrounds", out var list) && list.ValueKind is JsonValueKind.Array)
                {
                    // Extensions are stripped, so "dusk.jpg" becomes "dusk" and PathOf picks the
                    // file again, taking .png first. Blank names are dropped, and an empty result
                    // keeps the default list.
                    var names = list.EnumerateArray().Where(b => b.ValueKind is JsonValueKind.String)
                        .Select(b => Path.GetFileNameWithoutExtension(b.GetString() ?? "")).Where(n => n.Length > 0).ToList();
                    if (names.Count > 0)
                        library.Backgrounds = names;
                }

                if (root.TryGetProperty("banners", out var banners) && banners.ValueKind is JsonValueKind.Array)
                {
                    var definitions = new List<BannerInfo>();
                    foreach (var banner in banners.EnumerateArray())
                    {
                        // Entries without a string "file" are skipped. A missing title or subtitle
                        // becomes an empty string.
                        var file = Text(banner, "file");
                        if (file.Length > 0)
                            definitions.Add(new BannerInfo(Path.GetFileNameWithoutExtension(file), Text(banner, "title"), Text(banner, "subtitle")));
                    }

                    if (definitions.Count > 0)
                        library.Banners = definitions;
                }
            }
        }
        catch (Exception)
        {
        }

        // This runs even after a parse failure. Only the banner_evento entry is checked on disk;
        // other banners are kept whether or not their picture exists.
        library.Banners = library.Banners.Where(b => !b.File.Equals("banner_evento", StringComparison.OrdinalIgnoreCase) || library.Exists(b.File)).ToList();
        var pool = library.Backgrounds.Where(library.Exists).ToList();
        // If no listed background exists, the list falls back to "background" even if that file is
        // missing too, so it is never empty.
        library.Backgrounds = pool.Count > 0 ? pool : ["background"];
        return library;
    }

    public bool Exists(string name) => File.Exists(PathOf(name));

    /// <summary>The picture itself (frozen, no UI-thread work), or null.</summary>
    public BitmapSource? Picture(string name)
    {
        // Keys are the names as passed, so "a" and "a.png" are cached separately.
        if (_cache.TryGetValue(name, out var cached))
            return cached;
        BitmapSource? result = null;
        try
        {
            var path = PathOf(name);
            if (File.Exists(path))
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open. Freeze
                // lets the bitmap be used from any thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                image.UriSource = new Uri(path, UriKind.Absolute);
                image.EndInit();
                image.Freeze();
                result = image;
            }
        }
        catch (Exception)
        {
            result = null;
        }

        _cache[name] = result;
        return result;
    }

    /// <summary>The picture with truly empty transparent margins removed.
    /// Images without a real alpha channel are returned unchanged.</summary>
    public BitmapSource? Trimmed(string name)
    {
        // The trimmed result is not cached, so every call rescans all pixels.
        var source = Picture(name);
        if (source is null)
            return null;
        try
        {
            // Converting to Bgra32 puts alpha in the fourth byte of every 4-byte pixel, whatever
            // the source format. Images without alpha come out fully opaque.
            var conversion = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var width = conversion.PixelWidth;
            var height = conversion.PixelHeight;
            var stride = width * 4;
            var pixels = new byte[stride * height];
            conversion.CopyPixels(pixels, stride, 0);

            var minX = width;
            var minY = height;
            var maxX = -1;
            var maxY = -1;
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    // Alpha of 12 or less out of 255 counts as empty, so faint noise does not stop
                    // a margin from being trimmed.
                    if (pixels[(y * stride) + (x * 4) + 3] <= 12)
                        continue;
                    minX = Math.Min(minX, x);
                    maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y);
                    maxY = Math.Max(maxY, y);
                }

            // maxX < minX means every pixel was empty. Full bounds means there is nothing to trim,
            // as with an opaque picture. In both cases the original is returned.
            if (maxX < minX || (minX == 0 && minY == 0 && maxX == width - 1 && maxY == height - 1))
                return source;
            // For example, content spanning x 10..89 in a 100-pixel-wide image gives a crop 80
            // pixels wide.
            var cropped = new CroppedBitmap(source, new Int32Rect(minX, minY, maxX - minX + 1, maxY - minY + 1));
            cropped.Freeze();
            return cropped;
        }
        catch (Exception)
        {
            return source;
        }
    }

    /// <summary>Focus of a picture in 0..1 (0.5/0.5 when nothing is set).</summary>
    public Point Focus(string name) => _focus.TryGetValue(name, out var point) ? point : new Point(0.5, 0.5);

    /// <summary>Aspect-fill brush cropped around the focus point, for a region of the given size.</summary>
    public Brush? CoverBrush(string name, Size size)
    {
        var image = Picture(name);
        if (image is null || size.Width <= 0 || size.Height <= 0)
            return null;
        var focus = Focus(name);
        // Math.Max guards against division by a zero height.
        var imageRatio = (double)image.PixelWidth / Math.Max(1, image.PixelHeight);
        var targetRatio = size.Width / size.Height;
        double viewWidth = 1, viewHeight = 1;
        // Only the dimension that overflows is narrowed. For example, a 2000×1000 image (ratio 2)
        // in a 1000×1000 region (ratio 1) gives viewWidth 0.5.
        if (imageRatio > targetRatio)
            viewWidth = targetRatio / imageRatio;
        else
            viewHeight = imageRatio / targetRatio;
        // The clamp keeps the viewbox inside the image. In the example above, with focus X 0.9, x
        // = clamp(0.65, 0, 0.5) = 0.5, showing the right half.
        var x = Math.Clamp(focus.X - (viewWidth / 2), 0, 1 - viewWidth);
        var y = Math.Clamp(focus.Y - (viewHeight / 2), 0, 1 - viewHeight);
        var brush = new ImageBrush(image)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new Rect(x, y, viewWidth, viewHeight)
        };
        brush.Freeze();
        return brush;
    }

    /// <summary>Keeps a Border painted with a cropped picture, redoing when resized.</summary>
    public void Paint(Border target, string name)
    {
        // When the size is zero or the picture is missing, the previous background is left as it
        // was.
        void Apply()
        {
            if (CoverBrush(name, new Size(target.ActualWidth, target.ActualHeight)) is { } brush)
                target.Background = brush;
        }
        // Each call adds another handler, which keeps this library reachable from the border.
        target.SizeChanged += (_, _) => Apply();
        // An unloaded border is painted by its first SizeChanged during layout instead.
        if (target.IsLoaded)
            Apply();
    }

    /// <summary>
    /// A name with an extension is used as given. Otherwise .png is chosen unless only the .jpg
    /// exists, so when neither exists the .png path is returned and Exists reports false.
    /// </summary>
    private static string PathOf(string name) =>
        Path.HasExtension(name) ? Path.Combine(Folder, name)
        : File.Exists(Path.Combine(Folder, name + ".png")) || !File.Exists(Path.Combine(Folder, name + ".jpg")) ? Path.Combine(Folder, name + ".png")
        : Path.Combine(Folder, name + ".jpg");

    /// <summary>
    /// Returns "" when the property is missing or is not a string.
    /// </summary>
    private static string Text(JsonElement element, string name) => element.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String ? value.GetString() ?? "" : "";
}
