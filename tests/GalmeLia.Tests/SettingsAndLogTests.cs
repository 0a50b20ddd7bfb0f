/*
 * Round-trips appearance preferences through AppearanceService's save and load, shows that an
 * unrecognized palette or font is replaced on its own while the other value is kept, and checks
 * that a diagnostics write lands at the end of the log file.
 */
using GalmeLia.Services;

namespace GalmeLia.Tests;

public class SettingsAndLogTests
{
    [Fact]
    public void AppearanceIsKeptBetweenStarts()
    {
        AppearanceService.Save(new AppearancePreferences { Palette = "plum", Font = "tahoma" });

        var loaded = AppearanceService.Load();

        Assert.Equal("plum", loaded.Palette);
        Assert.Equal("tahoma", loaded.Font);
    }

    [Fact]
    public void UnknownPaletteOrFontFallsBackAlone()
    {
        AppearanceService.Save(new AppearancePreferences { Palette = "neon", Font = "Verdana" });
        var unknownPalette = AppearanceService.Load();
        AppearanceService.Save(new AppearancePreferences { Palette = "Arctic", Font = "comic" });
        var unknownFont = AppearanceService.Load();

        // After the round trip, known names come back lower-cased ("Verdana" becomes "verdana"),
        // and each unknown value falls back by itself: "neon" gives "copper" with the font kept,
        // and "comic" gives "segoe" with the palette kept.
        Assert.Equal(("copper", "verdana"), (unknownPalette.Palette, unknownPalette.Font));
        Assert.Equal(("arctic", "segoe"), (unknownFont.Palette, unknownFont.Font));
    }

    [Fact]
    public void LogLineIsAppended()
    {
        // A GUID makes the marker unique, so the check cannot match a line that an earlier run
        // left behind.
        var marker = "TEST " + Guid.NewGuid();

        AppDiagnostics.Write(marker);

        // Only the last line is read, so the write must be appended, and the marker must follow a
        // " | " separator after whatever prefix Write adds.
        Assert.EndsWith(" | " + marker, File.ReadLines(AppDiagnostics.LogPath).Last());
    }
}
