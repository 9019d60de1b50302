using System.Windows.Controls;

namespace AX;

/// <summary>Lists the recording folder's media as the look says.</summary>
public sealed class ZendevanExplorer : UserControl
{
    public ZendevanExplorer(ZendevanExplorerLook? look = null) => throw new NotImplementedException();
    public ZendevanExplorerLook Look => throw new NotImplementedException();
    public event EventHandler<ZendevanExplorerLook>? LookChanged;
    public bool IsFolded => throw new NotImplementedException();
    public event EventHandler<bool>? FoldedChanged;
    public void SetPanelWidth(double width) => throw new NotImplementedException();
    public void Load(string folder, string? select = null) => throw new NotImplementedException();
    public void Reload(string? select = null) => throw new NotImplementedException();
    public void RefreshIfChanged() => throw new NotImplementedException();
    public void Select(string path) => throw new NotImplementedException();
    public string Root => throw new NotImplementedException();
    public int Count => throw new NotImplementedException();
    public IReadOnlyList<string> Paths => throw new NotImplementedException();
    public IReadOnlyList<string> SelectedPaths => throw new NotImplementedException();
    public event EventHandler? SelectionChanged;
    public event EventHandler<string>? OpenRequested;
    public event EventHandler<string>? Notice;
    public Func<bool> Quiet { get; set; } = () => false;
    public void CancelThumbs() => throw new NotImplementedException();
    public bool CancelTransfers() => throw new NotImplementedException();
    public Func<string, bool>? BeforeFileChange { get; set; }
    public Func<string, bool>? InUse { get; set; }
    public Func<IReadOnlyList<string>, ContextMenu>? SendMenu { get; set; }
    public Func<string, bool>? RootChangeRequested { get; set; }
}

/// <summary>The limits of the explorer's look.</summary>
public static class ExplorerLook
{
    public static double ClampTreeTile(double size) => throw new NotImplementedException();
}
