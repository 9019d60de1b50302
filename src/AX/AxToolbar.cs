using System.Windows.Controls;

namespace AX;

/// <summary>The suite's tool buttons; a click opens that tool.</summary>
public sealed class AxToolbar : Control
{
    public string Current { get; set; } = "";
    public bool GrowOnHover { get; set; }
    public bool WideGap { get; set; }
    public event EventHandler? SettingsRequested;

    public static ContextMenu SendMenuFor(IReadOnlyList<string> paths, string currentId, Action<string> send, bool recording) => throw new NotImplementedException();
}
