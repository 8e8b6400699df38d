using Buzz.Contracts;
using System.Text.Json;

namespace Buzz.SharedUI.Services;

/// <summary>
/// Holds the current theme and derives CSS variables with readable accent colours.
/// </summary>
public sealed class ThemeService(ILocalStore store)
{
    private const string Key = "theme";

    public ThemeSettings Current { get; private set; } = Default;

    public event Action? Changed;

    /// <summary>
    /// Returns a new instance on each read, so callers cannot alter a shared default.
    /// </summary>
    public static ThemeSettings Default => new(
        ThemeMode.System,
        "#0E1116",
        "#171B21",
        "#20262E",
        "#F2A900");

    public async Task LoadAsync()
    {
        var saved = await store.GetAsync(Key);
        if (!string.IsNullOrWhiteSpace(saved))
        {
            Current = JsonSerializer.Deserialize<ThemeSettings>(saved) ?? Default;
        }
        // Raised even when nothing was stored, so listeners render the initial theme.
        Changed?.Invoke();
    }

    public async Task SaveAsync(ThemeSettings value)
    {
        Current = value;
        await store.SetAsync(Key, JsonSerializer.Serialize(value));
        Changed?.Invoke();
    }

    public string Variables
    {
        get
        {
            // Pick whichever of near-black or white text contrasts more with the chosen accent.
            var accentText = PickTextColor(Current.Accent);

            // Text/icons that sit on dark app surfaces need a variant that remains readable even when the user's chosen brand accent is
            // itself dark. Keep the preferred value only when it clears 4.5:1; otherwise fall back to the semantic white used elsewhere.
            var accentOnDark = PickReadableAccent(Current.Accent, Current.DarkSurface, "#f7f9fb");
            // On white the accent must also reach 4.5:1; otherwise a dark fallback is used.
            var accentOnLight = PickReadableAccent(Current.Accent, "#ffffff", "#5f4200");

            return $"--buzz-accent:{Current.Accent};--buzz-on-accent:{accentText};--buzz-accent-on-dark:{accentOnDark};--buzz-accent-on-light:{accentOnLight};--buzz-dark-bg:{Current.DarkBackground};--buzz-dark-surface:{Current.DarkSurface};--buzz-dark-elevated:{Current.DarkElevated};";
        }
    }

    private static string PickReadableAccent(string preferred, string background, string fallback)
        => Contrast(preferred, background) >= 4.5 ? preferred : fallback;

    /// <summary>
    /// Ties go to the near-black text.
    /// </summary>
    private static string PickTextColor(string background)
        => Contrast("#111820", background) >= Contrast("#ffffff", background) ? "#111820" : "#ffffff";

    private static double Contrast(string first, string second)
    {
        var a = RelativeLuminance(first);
        var b = RelativeLuminance(second);
        var light = Math.Max(a, b);
        var dark = Math.Min(a, b);
        // Contrast ratio ranges from 1:1 for equal colours to 21:1 for black on white; the 0.05
        // offsets keep black from dividing by zero.
        return (light + 0.05) / (dark + 0.05);
    }

    private static double RelativeLuminance(string hex)
    {
        var (r, g, b) = ParseHex(hex);
        return 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b);
    }
    /// <summary>
    /// Converts an sRGB channel to linear light; 0 maps to 0 and 255 maps to 1.
    /// </summary>
    private static double Linear(byte value)
    {
        var scaled = value / 255d;
        return scaled <= 0.03928 ? scaled / 12.92 : Math.Pow((scaled + 0.055) / 1.055, 2.4);
    }
    private static (byte R, byte G, byte B) ParseHex(string value)
    {
        var cleaned = value.Trim().TrimStart('#');
        // Short form "#abc" expands to "aabbcc" by doubling each digit.
        if (cleaned.Length == 3)
            cleaned = string.Create(6, cleaned, static (span, source) =>
            {
                span[0] = source[0];
                span[1] = source[0];
                span[2] = source[1];
                span[3] = source[1];
                span[4] = source[2];
                span[5] = source[2];
            });

        // Fail closed to the brand palette when persisted data is too short to hold a #rrggbb value.
        if (cleaned.Length < 6)
            return (0xF2, 0xA9, 0x00);

        // Non-hex characters make Convert.ToByte throw; characters past the sixth, such as alpha,
        // are ignored.
        return (
            Convert.ToByte(cleaned[..2], 16),
            Convert.ToByte(cleaned.Substring(2, 2), 16),
            Convert.ToByte(cleaned.Substring(4, 2), 16));
    }
}
