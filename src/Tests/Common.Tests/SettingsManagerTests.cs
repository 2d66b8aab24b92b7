/*
 * Integration tests for SettingsManager against a fresh temporary folder. They cover
 * round-tripping many member kinds, one shared settings.yaml with a group per settings type,
 * defaults for an absent file or group, lenient conversion of hand-edited values, caching, the
 * .bak fallback, failure on a locked file, and parallel saves.
 */
namespace OutfitTool.API1.Tests;

/// <summary>
/// Stored as plain text through IStringSerializable: ToString gives the text, and FromString
/// returns a new HotKey without changing the receiver.
/// </summary>
public class HotKey : IStringSerializable
{
    public string Keys = "";

    public override string ToString() => Keys;

    public IStringSerializable FromString(string input) => new HotKey { Keys = input };
}

/// <summary>
/// One member of each kind to serialize: scalars, an array, a list, dictionaries with string and
/// enum keys, a property, a custom string type and an enum.
/// </summary>
public class RoundTripSettings
{
    public string Name = "";
    public int Count;
    public bool Enabled;
    public double Ratio;
    public string[] Tags = [];
    public List<int> Numbers = [];
    public Dictionary<string, int> Limits = [];
    public DateTime LastRun { get; set; }
    public HotKey Hot;
    public DayOfWeek Day;
    public Dictionary<DayOfWeek, int> Hours = [];
}

public class OtherSettings
{
    public string Theme = "light";
    public int Count = 7;
}

public class SettingsManagerTests : IDisposable
{
    private const int SaveCount = 500;

    private readonly string _directory = Directory.CreateTempSubdirectory("settings-tests").FullName;

    /// <summary>
    /// The single file that every manager in these tests shares; its .bak sibling is the backup.
    /// </summary>
    private string SettingsPath => Path.Combine(_directory, "settings.yaml");

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void SavedSettingsLoadEqualInNewManager()
    {
        var saved = new RoundTripSettings
        {
            Name = "outfit",
            Count = 42,
            Enabled = true,
            Ratio = 0.1,
            Tags = ["a", "b"],
            Numbers = [1, 2, 3],
            Limits = new Dictionary<string, int> { ["max"] = 5, ["min"] = 1 },
            LastRun = new DateTime(2026, 12, 10, 8, 30, 15),
            Hot = new HotKey { Keys = "Ctrl+Shift+O" },
            Day = DayOfWeek.Friday,
            Hours = new Dictionary<DayOfWeek, int> { [DayOfWeek.Monday] = 8 },
        };
        new SettingsManager<RoundTripSettings>(_directory).SaveSettings(saved);

        RoundTripSettings loaded = new SettingsManager<RoundTripSettings>(_directory).LoadSettings();

        Assert.Equal("outfit", loaded.Name);
        Assert.Equal(42, loaded.Count);
        Assert.True(loaded.Enabled);
        // 0.1 has no exact binary form, so exact equality shows the double round-trips without
        // loss.
        Assert.Equal(0.1, loaded.Ratio);
        Assert.Equal(["a", "b"], loaded.Tags);
        Assert.Equal([1, 2, 3], loaded.Numbers);
        Assert.Equal(saved.Limits, loaded.Limits);
        Assert.Equal(saved.LastRun, loaded.LastRun);
        Assert.Equal("Ctrl+Shift+O", loaded.Hot.Keys);
        Assert.Equal(DayOfWeek.Friday, loaded.Day);
        Assert.Equal(saved.Hours, loaded.Hours);
    }

    [Fact]
    public void EachTypeKeepsItsOwnGroupInOneFile()
    {
        new SettingsManager<OtherSettings>(_directory).SaveSettings(new OtherSettings { Theme = "dark" });
        new SettingsManager<RoundTripSettings>(_directory).SaveSettings(new RoundTripSettings { Count = 3 });

        Assert.Equal("dark", new SettingsManager<OtherSettings>(_directory).LoadSettings().Theme);
        Assert.Equal(3, new SettingsManager<RoundTripSettings>(_directory).LoadSettings().Count);
        // Both types write into settings.yaml under separate groups, not one file per type.
        Assert.Single(Directory.GetFiles(_directory, "*.yaml"));
    }

    [Fact]
    public void MissingFileOrGroupGivesDefaults()
    {
        OtherSettings fromNoFile = new SettingsManager<OtherSettings>(_directory).LoadSettings();
        new SettingsManager<RoundTripSettings>(_directory).SaveSettings(new RoundTripSettings());
        // Another type's group was saved first, so the file exists but has no OtherSettings group.
        OtherSettings fromNoGroup = new SettingsManager<OtherSettings>(_directory).LoadSettings();

        Assert.Equal(("light", 7), (fromNoFile.Theme, fromNoFile.Count));
        Assert.Equal(("light", 7), (fromNoGroup.Theme, fromNoGroup.Count));
    }

    [Fact]
    public void HandWrittenValuesConvertOrKeepDefaults()
    {
        // Group keys are type names and member keys are camel-cased. "1" must become true, while
        // the unparsable "many" leaves Count at its default 0 without failing the load.
        File.WriteAllText(SettingsPath, "groups:\n  RoundTripSettings:\n    enabled: 1\n    count: many\n    name: hand\n");

        RoundTripSettings loaded = new SettingsManager<RoundTripSettings>(_directory).LoadSettings();

        Assert.True(loaded.Enabled);
        Assert.Equal(0, loaded.Count);
        Assert.Equal("hand", loaded.Name);
    }

    [Fact]
    public void LoadSettingsCachesUntilForced()
    {
        var manager = new SettingsManager<OtherSettings>(_directory);
        OtherSettings first = manager.LoadSettings();
        new SettingsManager<OtherSettings>(_directory).SaveSettings(new OtherSettings { Theme = "dark" });

        // The cached instance is returned even though the file changed; passing true rereads it.
        Assert.Same(first, manager.LoadSettings());
        Assert.Equal("dark", manager.LoadSettings(true).Theme);
    }

    [Fact]
    public void SecondSaveKeepsBackupThatLoadsWhenFileIsBroken()
    {
        var manager = new SettingsManager<OtherSettings>(_directory);
        manager.SaveSettings(new OtherSettings { Theme = "first" });
        manager.SaveSettings(new OtherSettings { Theme = "second" });
        // After the second save, the backup holds the first save's content.
        Assert.Contains("first", File.ReadAllText(SettingsPath + ".bak"));

        // Unparsable YAML in the main file makes a new manager fall back to the backup.
        File.WriteAllText(SettingsPath, "groups: [unclosed");

        Assert.Equal("first", new SettingsManager<OtherSettings>(_directory).LoadSettings().Theme);
    }

    [Fact]
    public void SaveFailsAndKeepsOtherGroupsWhenFileCannotBeRead()
    {
        new SettingsManager<OtherSettings>(_directory).SaveSettings(new OtherSettings { Theme = "dark" });
        // FileShare.None locks the file, so the other type's save cannot read the existing groups;
        // it must throw rather than overwrite them with only its own group.
        using (File.Open(SettingsPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Assert.ThrowsAny<IOException>(() => new SettingsManager<RoundTripSettings>(_directory).SaveSettings(new RoundTripSettings()));
        }

        Assert.Equal("dark", new SettingsManager<OtherSettings>(_directory).LoadSettings().Theme);
    }

    [Fact]
    public async Task ParallelSavesOfTwoTypesKeepBothGroups()
    {
        // Each save uses a new manager, so only the file is shared; both final values surviving
        // shows that concurrent read-modify-write loses neither group.
        await Task.WhenAll(
            Task.Run(() => SaveCounts<OtherSettings>(count => new OtherSettings { Count = count })),
            Task.Run(() => SaveCounts<RoundTripSettings>(count => new RoundTripSettings { Count = count })));

        Assert.Equal(SaveCount, new SettingsManager<OtherSettings>(_directory).LoadSettings().Count);
        Assert.Equal(SaveCount, new SettingsManager<RoundTripSettings>(_directory).LoadSettings().Count);
    }

    private void SaveCounts<T>(Func<int, T> create) where T : new()
    {
        // Counts run from 1 to SaveCount, so the last saved Count equals SaveCount.
        for (int count = 1; count <= SaveCount; count++)
        {
            new SettingsManager<T>(_directory).SaveSettings(create(count));
        }
    }
}
