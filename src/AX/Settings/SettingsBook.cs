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
    protected SettingsBook(string path, T defaults) => throw new NotImplementedException();

    public T Current => throw new NotImplementedException();

    protected abstract IReadOnlyCollection<string> Dropped { get; }
    protected abstract void Read(Dictionary<string, string> saved, ref T state);
    protected abstract Dictionary<string, string> Write(T state);

    public void Commit(T state) => throw new NotImplementedException();
    public void Reload() => throw new NotImplementedException();

    public static TValue? Json<TValue>(Dictionary<string, string> saved, string key) where TValue : class => throw new NotImplementedException();
    public static bool Flag(Dictionary<string, string> saved, string key, bool fallback) => throw new NotImplementedException();
    public static (double X, double Y, double W, double H)? ParseFrame(string? text) => throw new NotImplementedException();
    public static string FormatFrame(double x, double y, double w, double h) => throw new NotImplementedException();
}
