using System.IO;
using System.Text.Json;
using System.Windows.Media;

namespace CalbeFen.Launcher.Services;

/// <summary>
/// Una noticia del panel del launcher.
/// </summary>
public sealed class NewsItem
{
    public string Date { get; init; } = "";
    public string Tag { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    /// <summary>
    /// Used when an entry has no colour or one that cannot be parsed.
    /// </summary>
    public Brush TagBrush { get; init; } = Brushes.Gold;
    /// <summary>
    /// Set only from the second item on, so the first item has no separator above it.
    /// </summary>
    public bool ShowRule { get; init; }

    public bool HasTag => Tag.Length > 0;
}

/// <summary>
/// Noticias del launcher, leídas de <c>news.json</c> en la carpeta de instalación. No se
/// piden por red.
/// </summary>
public static class NewsStore
{
    /// <summary>
    /// <c>news.json</c> junto al ejecutable.
    /// </summary>
    public static string FilePath => Path.Combine(LauncherConfig.InstallRoot, "news.json");

    /// <summary>
    /// Never fails on a missing file, bad JSON or IO errors. It always returns at least one item,
    /// falling back to a placeholder note.
    /// </summary>
    public static IReadOnlyList<NewsItem> Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return new[] { Note("Sin noticias", "Por ahora no hay noticias. ¡Vuelve pronto!") };
            }

            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(FilePath),
                new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

            JsonElement element = document.RootElement;
            // Accepts either a bare array or an object with "items". Any other root gives the default
            // element, whose kind is Undefined, and so falls through to the placeholder.
            JsonElement array = element.ValueKind == JsonValueKind.Array
                ? element
                : element.ValueKind == JsonValueKind.Object && element.TryGetProperty("items", out JsonElement item) ? item : default;

            if (array.ValueKind != JsonValueKind.Array)
            {
                return new[] { Note("Sin noticias", "Por ahora no hay noticias. ¡Vuelve pronto!") };
            }

            var items = new List<NewsItem>();
            foreach (JsonElement entry in array.EnumerateArray())
            {
                // Tags are stored upper-case. Missing fields become "", so ToUpperInvariant and
                // HasTag need no null check.
                items.Add(new NewsItem
                {
                    Date = Text(entry, "date"),
                    Tag = Text(entry, "tag").ToUpperInvariant(),
                    Title = Text(entry, "title"),
                    Body = Text(entry, "body"),
                    TagBrush = ParseBrush(Text(entry, "color")),
                    ShowRule = items.Count > 0,
                });
            }

            // An empty array also yields a placeholder, so the panel is never blank.
            return items.Count > 0 ? items : new[] { Note("Sin noticias", "Todavía no hay noticias.") };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new[] { Note("Sin noticias", "No se pudieron cargar las noticias.") };
        }
    }

    private static NewsItem Note(string title, string body) => new() { Title = title, Body = body };

    private static Brush ParseBrush(string value)
    {
        try
        {
            // Accepts colour names or hex such as "#FF8800". Freezing makes the brush read-only
            // and usable from any thread.
            if (value.Length > 0 && ColorConverter.ConvertFromString(value) is Color color)
            {
                SolidColorBrush brush = new(color);
                brush.Freeze();
                return brush;
            }
        }
        catch (FormatException)
        {
        }

        return Brushes.Gold;
    }

    private static string Text(JsonElement element, string name)
    {
        // Never returns null, which keeps the string calls in Load safe; an entry that is not an
        // object reads as one with no fields.
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }
}
