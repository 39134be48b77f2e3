/*
 * Value types for screen resolutions, a windowed or fullscreen choice, and a display's native,
 * physical and work-area sizes with its available modes. ScreenSize parses width-by-height text
 * and classifies its aspect ratio.
 */
namespace CalbeFen.Launcher.Services;

public readonly record struct ScreenSize(int Width, int Height)
{
    public override string ToString() => Width + "×" + Height;

    /// <summary>Read-only aspect class of the size.</summary>
    public string Aspect
    {
        get
        {
            // For example, 1920×1080 gives 1.78, which is "16:9", and 1680×1050 gives 1.6, which
            // is "16:10". Anything at 1.3 or below is "5:4".
            var ratio = (double)Width / Height;
            return ratio > 2.3 ? "21:9" :
                ratio > 1.7 ? "16:9" :
                ratio > 1.55 ? "16:10" :
                ratio > 1.4 ? "3:2" :
                ratio > 1.3 ? "4:3" : "5:4";
        }
    }

    /// <summary>2560+ displays already need the Tiny UI because the text size is measured in pixels.</summary>
    public bool TinyUi => Width >= 2560 || Height >= 1440;

    public static bool TryParse(string text, out ScreenSize size)
    {
        size = default;
        // Accepts forms such as "1920x1080", "1920 × 1080" or "1920X1080". Width must be in
        // 800..7680 and height in 600..4320.
        var parts = (text ?? "").ToLowerInvariant().Replace(" ", "").Replace('×', 'x').Split('x');
        if (parts.Length == 2 && int.TryParse(parts[0], out var width) && int.TryParse(parts[1], out var height) &&
            width is >= 800 and <= 7680 && height is >= 600 and <= 4320)
        {
            size = new ScreenSize(width, height);
            return true;
        }
        return false;
    }
}

public enum ScreenMode
{
    Windowed,
    Fullscreen
}

public sealed record ScreenChoice(ScreenMode Mode, ScreenSize Size);

public sealed record Display(ScreenSize Native, ScreenSize Physical, int ScalePercent,
    ScreenSize WorkArea, IReadOnlyList<ScreenSize> Modes);
