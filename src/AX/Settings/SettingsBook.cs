using System.IO;

using System.Globalization;
using System.Text.Json;

namespace AX.Settings;

/// <summary>The pages of the settings window.</summary>
public enum SettingsPage
{
    General,
    Shortcuts,
    Model,
    About,
}

/// <summary>Where the suite keeps its settings.</summary>
public static class SettingsFolder
{
    /// <summary>The per-user folder of the suite's settings, under %APPDATA%.</summary>
    public static string Default =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZENDEVAN");
}

/// <summary>One settings file: a JSON object whose values are strings.</summary>
public sealed class SettingsFile(string path)
{
    public string Path { get; } = path;

    /// <summary>Null when the file is missing; throws on a file that is not such an object.</summary>
    public Dictionary<string, string>? Load()
    {
        if (!File.Exists(Path)) return null;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path))
            ?? throw new JsonException("설정 파일이 비었습니다");
    }

    /// <summary>Writes the whole file to a temporary file beside it, then swaps it in.</summary>
    public void Save(IReadOnlyDictionary<string, string> values)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
        var temp = Path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(values, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, Path, true);
    }
}

/// <summary>A typed view of one settings file: read at construction, written whole on Commit.</summary>
public abstract class SettingsBook<T>
{
    private readonly SettingsFile _file;
    private readonly T _defaults;

    /// <summary>A missing or unreadable file keeps the defaults.</summary>
    protected SettingsBook(string path, T defaults)
    {
        _file = new SettingsFile(path);
        _defaults = Current = defaults;
        Reload();
    }

    public T Current { get; private set; }

    /// <summary>Keys removed from the file when Write leaves them out.</summary>
    protected abstract IReadOnlyCollection<string> Dropped { get; }
    protected abstract void Read(Dictionary<string, string> saved, ref T state);
    protected abstract Dictionary<string, string> Write(T state);

    /// <summary>
    /// Writes the whole file; keys this book does not write stay as they were, unless they are
    /// Dropped.
    /// </summary>
    public void Commit(T state)
    {
        var values = Saved() ?? [];
        foreach (var key in Dropped) values.Remove(key);
        foreach (var (key, value) in Write(state)) values[key] = value;
        _file.Save(values);
        Current = state;
    }

    public void Reload()
    {
        var state = _defaults;
        if (Saved() is { } saved) Read(saved, ref state);
        Current = state;
    }

    private Dictionary<string, string>? Saved()
    {
        try { return _file.Load(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>Null when the key is missing or its value is not valid JSON.</summary>
    public static TValue? Json<TValue>(Dictionary<string, string> saved, string key) where TValue : class
    {
        if (!saved.TryGetValue(key, out var raw)) return null;
        try { return JsonSerializer.Deserialize<TValue>(raw); }
        catch (JsonException) { return null; }
    }

    public static bool Flag(Dictionary<string, string> saved, string key, bool fallback) =>
        saved.TryGetValue(key, out var raw) && bool.TryParse(raw, out var on) ? on : fallback;

    /// <summary>Reads "x,y,w,h" (invariant culture); null unless all four are finite and the size is positive.</summary>
    public static (double X, double Y, double W, double H)? ParseFrame(string? text)
    {
        var parts = text?.Split(',');
        if (parts is not { Length: 4 }) return null;
        var v = new double[4];
        for (var i = 0; i < 4; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]) || !double.IsFinite(v[i]))
                return null;
        return v[2] > 0 && v[3] > 0 ? (v[0], v[1], v[2], v[3]) : null;
    }

    /// <summary>The text ParseFrame reads back to the same values.</summary>
    public static string FormatFrame(double x, double y, double w, double h) =>
        string.Join(",", new[] { x, y, w, h }.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
}
