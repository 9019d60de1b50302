namespace AX.Settings;

/// <summary>Settings shared by the suite's tools: output folder, file prefix, shortcuts, save speeds.</summary>
public sealed class CommonSettings
{
    public CommonSettings(string? folder = null) => throw new NotImplementedException();
    public string OutputDirectory => throw new NotImplementedException();
    public string FilePrefix => throw new NotImplementedException();
    public IReadOnlyDictionary<string, string> Shortcuts => throw new NotImplementedException();
    public bool ForceHotkeys => throw new NotImplementedException();
    public IReadOnlyDictionary<string, double>? SaveSpeeds => throw new NotImplementedException();
    public string? ShortcutFor(string id) => throw new NotImplementedException();
    public void SetOutputDirectory(string folder) => throw new NotImplementedException();
    public void SetFilePrefix(string prefix) => throw new NotImplementedException();
    public void SetShortcuts(IReadOnlyDictionary<string, string> shortcuts) => throw new NotImplementedException();
    public void SetForceHotkeys(bool on) => throw new NotImplementedException();
    public void SetSaveSpeeds(IReadOnlyDictionary<string, double> speeds) => throw new NotImplementedException();
    public void Reload() => throw new NotImplementedException();
}
