using System.IO;
using System.Text.Json;

namespace AX.Settings;

/// <summary>Settings shared by the suite's tools: output folder, file prefix, shortcuts, save speeds.</summary>
public sealed class CommonSettings(string? folder = null)
    : SettingsBook<CommonSettings.State>(Path.Combine(folder ?? SettingsFolder.Default, FileName), Defaults)
{
    public const string FileName = "common.json";

    private static State Defaults => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ZENDEVAN"),
        "ZENDEVAN", new Dictionary<string, string>(), false, null);

    public sealed record State(string OutputDirectory, string FilePrefix, IReadOnlyDictionary<string, string> Shortcuts,
        bool ForceHotkeys, IReadOnlyDictionary<string, double>? SaveSpeeds);

    public string OutputDirectory => Current.OutputDirectory;
    public string FilePrefix => Current.FilePrefix;
    /// <summary>The keys the user set, by shortcut id; ids without one use their default.</summary>
    public IReadOnlyDictionary<string, string> Shortcuts => Current.Shortcuts;
    public bool ForceHotkeys => Current.ForceHotkeys;
    /// <summary>Measured export speeds; null until the first export saved them.</summary>
    public IReadOnlyDictionary<string, double>? SaveSpeeds => Current.SaveSpeeds;

    /// <summary>The saved key, else the shortcut's default.</summary>
    public string? ShortcutFor(string id) =>
        Current.Shortcuts.TryGetValue(id, out var key) ? key : AX.Shortcuts.Find(id)?.Default;

    public void SetOutputDirectory(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        Save(Current with { OutputDirectory = folder });
    }

    /// <summary>Throws ArgumentException when the prefix is blank or cannot be part of a file name.</summary>
    public void SetFilePrefix(string prefix)
    {
        if (string.IsNullOrWhiteSpace(prefix) || prefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("파일 이름에 쓸 수 없는 앞부분입니다");
        Save(Current with { FilePrefix = prefix });
    }

    public void SetShortcuts(IReadOnlyDictionary<string, string> shortcuts) => Save(Current with { Shortcuts = shortcuts });
    public void SetSaveSpeeds(IReadOnlyDictionary<string, double> speeds) => Save(Current with { SaveSpeeds = speeds });

    /// <summary>Every save tells the suite's other processes to reload.</summary>
    private void Save(State state)
    {
        Commit(state);
        ToolSignal.Post(ToolSignalKind.SettingsSaved);
    }

    protected override IReadOnlyCollection<string> Dropped => [];

    protected override void Read(Dictionary<string, string> saved, ref State state)
    {
        // Blank texts keep the defaults.
        if (saved.GetValueOrDefault("outputDirectory") is { Length: > 0 } dir) state = state with { OutputDirectory = dir };
        if (saved.GetValueOrDefault("filePrefix") is { Length: > 0 } prefix) state = state with { FilePrefix = prefix };
        state = state with
        {
            Shortcuts = Json<Dictionary<string, string>>(saved, "shortcuts") ?? state.Shortcuts,
            ForceHotkeys = Flag(saved, "forceHotkeys", false),
            SaveSpeeds = Json<Dictionary<string, double>>(saved, "saveSpeeds"),
        };
    }

    protected override Dictionary<string, string> Write(State state)
    {
        var values = new Dictionary<string, string>
        {
            ["outputDirectory"] = state.OutputDirectory,
            ["filePrefix"] = state.FilePrefix,
            ["shortcuts"] = JsonSerializer.Serialize(state.Shortcuts),
            ["forceHotkeys"] = state.ForceHotkeys.ToString(),
        };
        if (state.SaveSpeeds is { } speeds) values["saveSpeeds"] = JsonSerializer.Serialize(speeds);
        return values;
    }
}
