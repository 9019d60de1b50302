using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AX;

/// <summary>
/// The suite's tool buttons; a click opens that tool. The buttons are made when the bar is first
/// loaded, so Current and GrowOnHover set in an object initializer are already in place.
/// </summary>
public sealed class AxToolbar : StackPanel
{
    private static readonly Transform Grow = Frozen(new ScaleTransform(1.12, 1.12));
    private bool _wideGap;

    public AxToolbar()
    {
        Orientation = Orientation.Horizontal;
        Loaded += (_, _) => Build();
    }

    public string Current { get; set; } = "";
    public bool GrowOnHover { get; set; }

    public bool WideGap
    {
        get => _wideGap;
        set
        {
            _wideGap = value;
            foreach (FrameworkElement child in Children) child.Margin = Gap;
        }
    }

    public event EventHandler? SettingsRequested;

    private Thickness Gap => new(_wideGap ? 8 : 2, 0, 0, 0);

    private void Build()
    {
        // Loaded comes again whenever the bar is put back into a tree.
        if (Children.Count > 0) return;
        foreach (var tool in ToolTable.All.Where(t => ToolTable.Available(t.Id)))
        {
            var id = tool.Id;
            var here = id == Current;
            var button = UiLook.Button(tool.Label, here ? tool.Label + " · 지금 쓰는 도구" : tool.Label + " 열기", null);
            button.Foreground = here ? UiLook.White : UiLook.Muted;
            if (here)
            {
                button.Background = UiLook.OnTab;
                button.Cursor = null;
            }
            else
            {
                button.Click += async (_, _) =>
                {
                    if (!await ToolLauncher.OpenAsync(id, new ToolMessage("activate"), null)) button.ToolTip = ToolOpen.Failed(id);
                };
            }
            Add(button);
        }
        Add(UiLook.Button("⚙", "설정", () => SettingsRequested?.Invoke(this, EventArgs.Empty)));
    }

    private void Add(Button button)
    {
        button.Margin = Gap;
        button.RenderTransformOrigin = new Point(0.5, 0.5);
        button.MouseEnter += (_, _) => { if (GrowOnHover) button.RenderTransform = Grow; };
        button.MouseLeave += (_, _) => button.RenderTransform = Transform.Identity;
        Children.Add(button);
    }

    /// <summary>One "보내기" item per other available tool that accepts some of the paths; all disabled while recording.</summary>
    public static ContextMenu SendMenuFor(IReadOnlyList<string> paths, string currentId, Action<string> send, bool recording)
    {
        var menu = new ContextMenu();
        foreach (var tool in ToolTable.All)
        {
            if (tool.Id == currentId || !ToolTable.Available(tool.Id) || ToolSend.Split(tool.Id, paths).Accepted.Count == 0) continue;
            var id = tool.Id;
            var item = new MenuItem { Header = "보내기 · " + tool.Label, IsEnabled = !recording };
            item.Click += (_, _) => send(id);
            menu.Items.Add(item);
        }
        return menu;
    }

    private static Transform Frozen(Transform transform)
    {
        transform.Freeze();
        return transform;
    }
}
