/*
 * Stores the user's palette and font choice as JSON in local application data, and applies a
 * choice by replacing brush and font resources on the running application. Every key passes
 * through NormalizePalette or NormalizeFont before a dictionary lookup. Unknown or null names fall
 * back to copper and segoe, so Apply never indexes a missing key. Load and Save log their errors
 * and return normally; Load falls back to defaults on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace GalmeLia.Services;

/// <summary>
/// These defaults equal the normalization fallbacks, so a property missing from the JSON gives the
/// same result as a missing file.
/// </summary>
internal sealed class AppearancePreferences
{
    public string Palette { get; set; } = "copper";
    public string Font { get; set; } = "segoe";
}

internal static class AppearanceService
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalmeLia", "settings.json");

    /// <summary>
    /// The case-insensitive comparer lets a stored value such as "Plum" still match. Each entry
    /// maps resource keys to color strings built by Palette.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Palettes =
        new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["copper"] = Palette("#171819", "#1D1F20", "#252728", "#2D3031", "#414546", "#E3A05E", "#4B3627", "#1B130D", "#F6F1E9", "#BCB5AA", "#1B1C1D", "#2B2D2E", "#393C3D", "#383A3B", "#151617", "#F2E8DB", "#4B3627", "#6A482D", "#F0BD82"),
            ["plum"] = Palette("#19161D", "#211C27", "#2A2331", "#342A3E", "#4A3D56", "#B68CFF", "#49365B", "#1B1122", "#F8EFFF", "#C1B0CA", "#1B171F", "#302838", "#40354A", "#3A3044", "#16131A", "#F0E5F5", "#49365B", "#63477C", "#D8B1FF"),
            ["arctic"] = Palette("#151A1C", "#1B2225", "#232C30", "#2C373B", "#405056", "#27B7C8", "#254B51", "#07191B", "#F0F7F8", "#A9BBC0", "#172023", "#293438", "#36454A", "#304044", "#12191B", "#E5F2F4", "#254B51", "#286470", "#79D9E3"),
            ["forest"] = Palette("#151A17", "#1D2420", "#252D29", "#2F3933", "#435249", "#D6AD52", "#4A3E24", "#1D1609", "#F1F6F2", "#AEBDB3", "#171D19", "#2B342F", "#39473F", "#354039", "#121713", "#E8F1EA", "#4A3E24", "#66552B", "#E6C776"),
            ["wine"] = Palette("#1A1517", "#241C20", "#2D2327", "#3A2B31", "#574149", "#E57A91", "#57313B", "#211014", "#FFF1F4", "#C9B0B7", "#1D1719", "#34282C", "#49363D", "#443238", "#171214", "#F7E7EB", "#57313B", "#713B49", "#F1A9B8"),
            ["mono"] = Palette("#141414", "#1D1D1D", "#262626", "#323232", "#494949", "#D1D5D8", "#3E4448", "#181818", "#F4F4F4", "#B5B5B5", "#181818", "#2D2D2D", "#3C3C3C", "#383838", "#101010", "#EBEBEB", "#3E4448", "#565E63", "#D9D9D9")
        };

    /// <summary>
    /// Maps a stored font key to the family name that Apply passes to FontFamily.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Fonts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["segoe"] = "Segoe UI",
        ["bahnschrift"] = "Bahnschrift",
        ["tahoma"] = "Tahoma",
        ["verdana"] = "Verdana"
    };

    public static AppearancePreferences Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // Invalid JSON throws here and lands in the catch, which returns defaults. A file
                // that holds the JSON literal null yields null and also falls through to defaults.
                var preferences = JsonSerializer.Deserialize<AppearancePreferences>(File.ReadAllText(SettingsPath));
                if (preferences != null)
                {
                    // Re-normalizing repairs unknown values and lowercases valid ones; for
                    // example, "Arctic" becomes "arctic" and "neon" becomes "copper".
                    preferences.Palette = NormalizePalette(preferences.Palette);
                    preferences.Font = NormalizeFont(preferences.Font);
                    return preferences;
                }
            }
        }
        catch (Exception ex)
        {
            AppDiagnostics.Write("APPEARANCE load error: " + ex);
        }

        return new AppearancePreferences();
    }

    public static void Save(AppearancePreferences preferences)
    {
        try
        {
            var folder = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);

            var json = JsonSerializer.Serialize(preferences, new JsonSerializerOptions { WriteIndented = true });
            // The whole file is overwritten, and the values are not normalized here; whatever the
            // caller passes is stored as-is and repaired on the next Load.
            File.WriteAllText(SettingsPath, json);
        }
        catch (Exception ex)
        {
            AppDiagnostics.Write("APPEARANCE save error: " + ex);
        }
    }

    public static void Apply(string paletteKey, string fontKey)
    {
        var palette = NormalizePalette(paletteKey);
        var font = NormalizeFont(fontKey);
        var resources = Application.Current.Resources;
        // Each key gets a new SolidColorBrush. Elements that reference it through DynamicResource
        // pick up the change, while StaticResource references keep the brush they resolved first.
        foreach (var (key, value) in Palettes[palette])
            resources[key] = new SolidColorBrush(ParseColor(value));

        // Fonts[font] cannot miss because NormalizeFont returned either a known key or "segoe".
        resources["AppFontFamily"] = new FontFamily(Fonts[font]);
    }

    /// <summary>
    /// ContainsKey ignores case, but the result is lowercased so that stored and applied keys stay
    /// in one canonical form.
    /// </summary>
    public static string NormalizePalette(string? value)
        => value != null && Palettes.ContainsKey(value) ? value.ToLowerInvariant() : "copper";

    public static string NormalizeFont(string? value)
        => value != null && Fonts.ContainsKey(value) ? value.ToLowerInvariant() : "segoe";

    /// <summary>
    /// Takes 19 colors in a fixed order that each Palettes row must follow. The accent fills both
    /// BlueBrush and CyanBrush, so the 19 arguments produce 20 resource keys.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Palette(
        string background, string header, string surface, string surfaceLight, string border,
        string accent, string accentSoft, string accentText, string text, string muted,
        string input, string alternate, string grid, string badge, string codeBackground,
        string codeText, string hover, string pressed, string gold)
        => new Dictionary<string, string>
        {
            ["BackgroundBrush"] = background,
            ["HeaderBrush"] = header,
            ["SurfaceBrush"] = surface,
            ["SurfaceLightBrush"] = surfaceLight,
            ["BorderBrush"] = border,
            ["BlueBrush"] = accent,
            ["CyanBrush"] = accent,
            ["SelectedBrush"] = accentSoft,
            ["AccentTextBrush"] = accentText,
            ["TextBrush"] = text,
            ["MutedBrush"] = muted,
            ["InputBrush"] = input,
            ["AlternateRowBrush"] = alternate,
            ["GridLineBrush"] = grid,
            ["StatusBadgeBrush"] = badge,
            ["CodeBackgroundBrush"] = codeBackground,
            ["CodeTextBrush"] = codeText,
            ["ButtonHoverBrush"] = hover,
            ["ButtonPressedBrush"] = pressed,
            ["GoldBrush"] = gold
        };

    /// <summary>
    /// Parsing runs on every Apply and is not caught there, so each table value must be a form
    /// ColorConverter accepts, such as #RRGGBB.
    /// </summary>
    private static Color ParseColor(string value)
        => (Color)ColorConverter.ConvertFromString(value);
}
