/*
 * Tests PenSettings and AppStorage in four areas: scaling default sizes to the screen height,
 * replacing default keywords when the language changes, JSON save and load with fallback, and
 * importing files into the library folder. Storage goes through the shared data root from
 * TestData.
 */
using AddOns;
using App.Resources;
using IxsaZo;
using Xunit;

namespace AlnolinPen.Tests;

public class SettingsStorageTests
{
    [Theory]
    [InlineData(1440, 5, 40, 53)]
    [InlineData(600, 3, 26, 34)] // clamped to 0.85
    [InlineData(4000, 6, 42, 56)] // clamped to 1.4
    public void ApplyScaleScalesSizesFrom1080Clamped(double height, double pen, double text, double halo)
    {
        PenSettings settings = new();
        settings.ApplyScale(height);
        Assert.Equal((pen, pen, text, halo, 1), (settings.Size, settings.ToolSizes["Pen"], settings.TextSize, settings.HaloSize, settings.DefaultsVersion));
    }

    [Fact]
    public void ApplyLanguageReplacesOnlyKnownDefaultKeywords()
    {
        // Fresh settings already match, so nothing changes and false comes back.
        Assert.False(new PenSettings().ApplyLanguage());

        PenSettings settings = new() { Language = "ko-KR" };
        Assert.True(settings.ApplyLanguage());
        Assert.Equal(StringTable.GetString401(), settings.Language);

        settings.Rules = new[] { StringTable.GetString402(), StringTable.GetString403(), StringTable.GetString404(), StringTable.GetString405(), StringTable.GetString406(), "my own words" }
            .Select(k => new ReactionRule { Keywords = k }).ToList();
        // The known default keywords are replaced in place by their counterparts, while the custom
        // rule stays as it is.
        Assert.True(settings.ApplyLanguage());
        Assert.Equal(new[] { StringTable.GetString407(), StringTable.GetString408(), StringTable.GetString409(), StringTable.GetString410(), StringTable.GetString411(), "my own words" },
            settings.Rules.Select(r => r.Keywords));
        // A second call finds nothing left to replace, so the result reports only whether a change
        // happened.
        Assert.False(settings.ApplyLanguage());
    }

    [Fact]
    public void JsonRoundTripsAndFallsBack()
    {
        string folder = TestData.NewFolder(), path = Path.Combine(folder, "settings.json");
        AppStorage.SaveJson(path, new PenSettings { Color = "#112233", Size = 9 });
        PenSettings loaded = AppStorage.LoadJson(path, new PenSettings());
        Assert.Equal(("#112233", 9.0), (loaded.Color, loaded.Size));

        PenSettings fallback = new();
        // A missing file and unreadable JSON both give back the very fallback instance passed in,
        // without throwing.
        Assert.Same(fallback, AppStorage.LoadJson(Path.Combine(folder, "missing.json"), fallback));
        File.WriteAllText(path, "{ not json");
        Assert.Same(fallback, AppStorage.LoadJson(path, fallback));
    }

    [Fact]
    public void ImportFileRefusesOver30MiBAndCopiesWithGuidName()
    {
        string folder = TestData.NewFolder(), big = Path.Combine(folder, "big.png"), small = Path.Combine(folder, "Stamp.PNG");
        // SetLength makes the file one byte over 30 MiB without writing its contents.
        using (FileStream stream = File.Create(big)) stream.SetLength(30 * 1024 * 1024 + 1);
        Assert.Throws<InvalidOperationException>(() => AppStorage.ImportFile(big));

        File.WriteAllText(small, "image bytes");
        string copy = AppStorage.ImportFile(small);
        Assert.Equal(Path.Combine(TestData.Root, "data", "library"), Path.GetDirectoryName(copy));
        // The copy gets a GUID name and a lower-cased extension, so "Stamp.PNG" becomes
        // "<guid>.png" in data/library.
        Assert.Equal(".png", Path.GetExtension(copy));
        Assert.True(Guid.TryParse(Path.GetFileNameWithoutExtension(copy), out _));
        Assert.Equal("image bytes", File.ReadAllText(copy));
    }
}
