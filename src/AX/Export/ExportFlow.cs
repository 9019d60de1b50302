namespace AX.Export;

public enum TimecodeFont
{
    Monospace,
}

public enum TimecodePlace
{
    BottomRight,
}

public enum TimecodeRate
{
    Full,
}

/// <summary>A timecode burned into the export; the editor always passes it switched off.</summary>
public sealed record TimecodeOptions(bool Enabled, TimecodeFont Font, string FontFamily, double FontSize,
    TimecodePlace Place, TimecodeRate Rate, double Margin, string Color, int Opacity, bool Shadow, bool Background);

/// <summary>What to render: the project between From and To (sequence frames) into Output.</summary>
public sealed record ProjectExportRequest(Project Project, long From, long To, string Output, bool Overwrite,
    string? VideoCodec, bool DropAudio, TimecodeOptions Timecode, int? Width, int? Height);

/// <summary>The written file, or null, and the status line that tells how it went.</summary>
public sealed record ExportOutcome(string? Output, string Status);

/// <summary>Renders a project into a new file with the bundled ffmpeg.</summary>
public static class ExportFlow
{
    public static string NextTrimPath(string source, string folder, bool allowExisting, string extension) => throw new NotImplementedException();

    public static Task<ExportOutcome> RunAsync(object? owner, ProjectExportRequest request, Action<string> status,
        IProgress<double> progress, CancellationToken token, Action? speedsChanged = null) => throw new NotImplementedException();
}

/// <summary>Measured export speed (media seconds per second of rendering), kept across runs.</summary>
public static class SaveSpeed
{
    public static void Load(IReadOnlyDictionary<string, double> saved) => throw new NotImplementedException();
    public static IReadOnlyDictionary<string, double> Snapshot() => throw new NotImplementedException();
}
