/*
 * Lists one folder's videos and images in a list, tile or details view, with an optional folder
 * tree, tool buttons and a fold toggle. Every view choice lives in one ZendevanExplorerLook record
 * that SetLook cleans, applies and reports. Load lists the folder through ExplorerLook.List, and
 * Arrange rebuilds every item from _files. StartThumbs fills in thumbnails off the UI thread,
 * caching them by path and write time. The host steers file work through Quiet, BeforeFileChange,
 * InUse, SendMenu and RootChangeRequested, and receives results through events. Delete and move
 * both pass MayChange first; a move runs on a worker and can be cancelled.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace AX;

/// <summary>Lists the recording folder's media as the look says.</summary>
public sealed class ZendevanExplorer : UserControl
{
    /// <summary>
    /// Dim greys out a tool button whose option is off; Accent colors the bar marking the open
    /// clip.
    /// </summary>
    private static readonly Brush Text = UiLook.Text;
    private static readonly Brush Muted = UiLook.Muted;
    private static readonly Brush Dim = UiLook.Frozen(0x5A, 0x5A, 0x5A);
    private static readonly Brush Back = UiLook.Frozen(0x24, 0x24, 0x24);
    private static readonly Brush Tile = UiLook.Header;
    private static readonly Brush Line = UiLook.Line;
    private static readonly Brush Accent = UiLook.Red;

    private readonly ListBox _list;
    private readonly TreeView _tree;
    private readonly GridSplitter _treeSplit;
    private readonly ColumnDefinition _treeColumn = new();
    private readonly Grid _body = new();
    private readonly Grid _columnsHead;
    private readonly TextBlock _name;
    private readonly StackPanel _tools = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 6, 4) };
    private readonly Button _mode, _treeButton, _imagesButton, _videosButton, _fold;
    /// <summary>
    /// After construction, _look changes only in SetLook, and it always holds a cleaned look.
    /// </summary>
    private ZendevanExplorerLook _look;
    /// <summary>
    /// Stays empty until Load; BuildTree then draws no tree.
    /// </summary>
    private string _root = "";
    private List<FileInfo> _files = [];
    /// <summary>
    /// The Signature of _files at the last Load, compared by RefreshIfChanged.
    /// </summary>
    private string _signature = "";
    /// <summary>
    /// The root the tree was last built for, so Arrange rebuilds the tree only after the root
    /// changes.
    /// </summary>
    private string? _treeFor;
    /// <summary>
    /// True while BuildTree selects the root itself, so OnFolderPicked ignores that selection.
    /// </summary>
    private bool _picking;
    /// <summary>
    /// Set by a press over an item and cleared once a drag starts, so one press starts at most one
    /// drag.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// Belongs to the running thumbnail pass, if any; CancelThumbs cancels it and sets it to null.
    /// </summary>
    private CancellationTokenSource? _thumbCancel;
    /// <summary>
    /// One token per move under way; each MoveAsync adds its own and removes it in finally.
    /// </summary>
    private readonly List<CancellationTokenSource> _transfers = [];
    // Thumbnails by path and write time; null marks a file that gave none, so it is not tried again.
    private readonly Dictionary<string, ImageSource?> _thumbs = [];
    /// <summary>
    /// Maps thumb keys to the Image controls of the current items, so a thumbnail that finishes
    /// late lands in the right item. Arrange clears it together with the items.
    /// </summary>
    private readonly Dictionary<string, Image> _shown = [];

    public ZendevanExplorer(ZendevanExplorerLook? look = null)
    {
        // The given look is cleaned too, so the first Arrange already works from valid values.
        _look = (look ?? new ZendevanExplorerLook()).Clean();
        Background = Application.Current?.TryFindResource("PanelBrush") as Brush ?? Back;
        Foreground = Text;

        _list = new ListBox
        {
            SelectionMode = SelectionMode.Extended, Background = Brushes.Transparent, Foreground = Text,
            BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // With horizontal scrolling off, items are limited to the list's width, so the WrapPanel
        // in tile mode wraps instead of growing sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(_list, "영상 목록");
        _list.SelectionChanged += (_, _) => SelectionChanged?.Invoke(this, EventArgs.Empty);
        _list.MouseDoubleClick += (_, e) =>
        {
            // ItemAt finds the item under the mouse, so a double click on empty space opens
            // nothing.
            if (ItemAt(e) is { Tag: string path }) Open(path);
        };
        _list.KeyDown += (_, e) =>
        {
            // Enter opens the first selected video. With no video selected, the key is left
            // unhandled for the list.
            if (e.Key != Key.Enter || SelectedPaths.FirstOrDefault(MediaFolders.IsVideo) is not { } path) return;
            e.Handled = true;
            Open(path);
        };
        _list.MouseRightButtonUp += (_, e) => { e.Handled = true; ShowMenu(); };
        // Ctrl+wheel sizes the tiles in tile mode and the rows otherwise.
        _list.PreviewMouseWheel += (_, e) =>
        {
            if (Keyboard.Modifiers != ModifierKeys.Control) return;
            e.Handled = true;
            // Each wheel step changes the tile size by 12 or the row size by 10 in the wheel's
            // direction; SetLook cleans the result.
            var step = Math.Sign(e.Delta);
            SetLook(_look.Mode == "tiles"
                ? _look with { TileSize = _look.TileSize + step * 12 }
                : _look with { ListSize = _look.ListSize + step * 10 });
        };
        // A press on empty space clears _dragFrom, so no drag starts from outside an item.
        _list.PreviewMouseLeftButtonDown += (_, e) => _dragFrom = ItemAt(e) is null ? null : e.GetPosition(_list);
        _list.PreviewMouseMove += OnDrag;

        _tree = new TreeView { Background = Brushes.Transparent, Foreground = Text, BorderThickness = new Thickness(0) };
        AutomationProperties.SetName(_tree, "폴더");
        // Expanded bubbles up from nested items, so this one handler fills any folder the first
        // time it opens.
        _tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is TreeViewItem item) Fill(item);
        }));
        _tree.SelectedItemChanged += OnFolderPicked;
        _treeSplit = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Line };
        // The tree width is saved only when a splitter drag ends, not during the drag.
        _treeSplit.DragCompleted += (_, _) => SetLook(_look with { TreeWidth = _treeColumn.ActualWidth });

        _columnsHead = Columns("이름", "크기", "날짜", Muted);
        _columnsHead.Margin = new Thickness(8, 2, 8, 2);
        var listPane = new DockPanel();
        DockPanel.SetDock(_columnsHead, Dock.Top);
        listPane.Children.Add(_columnsHead);
        listPane.Children.Add(_list);
        // Three columns: the tree, an auto-width column holding the splitter, and the list pane
        // taking the rest. Arrange sets the tree column's width.
        _body.ColumnDefinitions.Add(_treeColumn);
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_treeSplit, 1);
        Grid.SetColumn(listPane, 2);
        _body.Children.Add(_tree);
        _body.Children.Add(_treeSplit);
        _body.Children.Add(listPane);

        _name = new TextBlock
        {
            Foreground = Text, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Steps to the next of Modes and wraps after the last. An unknown mode has index -1, which
        // therefore becomes the first.
        _mode = Tool("보기 바꾸기 · 목록 → 타일 → 자세히 · Ctrl+휠로 크기", () => SetLook(_look with
        {
            Mode = ZendevanExplorerLook.Modes[(Array.IndexOf(ZendevanExplorerLook.Modes, _look.Mode) + 1) % ZendevanExplorerLook.Modes.Length]
        }));
        _treeButton = Tool("폴더 나무 보이기 · 숨기기", () => SetLook(_look with { TreeOpen = !_look.TreeOpen }), "폴더");
        _imagesButton = Tool("사진 보이기 · 숨기기", () => SetLook(_look with { Images = !_look.Images }), "사진");
        _videosButton = Tool("영상 보이기 · 숨기기", () => SetLook(_look with { Videos = !_look.Videos }), "영상");
        _fold = Tool("목록 접기 · 펴기", () => SetLook(_look with { Folded = !_look.Folded }));
        _fold.Margin = new Thickness(0);
        foreach (var button in new[] { _mode, _treeButton, _imagesButton, _videosButton })
            _tools.Children.Add(button);
        var top = new DockPanel { Margin = new Thickness(6, 4, 6, 4) };
        DockPanel.SetDock(_fold, Dock.Right);
        top.Children.Add(_fold);
        top.Children.Add(_name);
        var header = new StackPanel();
        header.Children.Add(top);
        header.Children.Add(_tools);
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(_body);
        Content = root;
        // Applies the initial look with an empty list before any folder is loaded.
        Arrange();
    }

    public ZendevanExplorerLook Look => _look;
    public event EventHandler<ZendevanExplorerLook>? LookChanged;
    public bool IsFolded => _look.Folded;
    public event EventHandler<bool>? FoldedChanged;
    /// <summary>
    /// PanelWidth is stored and reported, but SetLook does not redraw when only this value changes.
    /// </summary>
    public void SetPanelWidth(double width) => SetLook(_look with { PanelWidth = width });

    /// <summary>Lists the folder and selects the given path when it is listed.</summary>
    public void Load(string folder, string? select = null)
    {
        _root = folder;
        // The shown name is the folder's last segment. For a drive root that segment is empty, so
        // the full path is shown instead.
        _name.Text = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder)) is { Length: > 0 } name ? name : folder;
        _name.ToolTip = folder;
        _files = ListFiles();
        _signature = Signature(_files);
        // Without a path, an empty list is passed, which clears the selection; a plain Arrange()
        // would keep it.
        Arrange(select is null ? [] : [select]);
    }

    /// <summary>Lists the same folder again, keeping the selection unless another path is given.</summary>
    public void Reload(string? select = null) => Load(_root, select ?? SelectedPaths.FirstOrDefault());

    /// <summary>Reloads only when the folder's names, write times or sizes changed.</summary>
    public void RefreshIfChanged()
    {
        // Lists the folder again and compares signatures. A file that grows while being written
        // changes its length, so this triggers a Reload.
        if (Signature(ListFiles()) != _signature) Reload();
    }

    /// <summary>Selects the path and scrolls to it; a path not listed yet reloads the folder first.</summary>
    public void Select(string path)
    {
        // Same compares full paths ignoring case, so a relative or differently cased path still
        // finds its item.
        if (_list.Items.Cast<ListBoxItem>().Any(i => Same((string)i.Tag, path))) Pick([path]);
        else Reload(path);
    }

    public string Root => _root;
    public int Count => _files.Count;
    /// <summary>The listed videos (what the editor can open), in the listed order.</summary>
    public IReadOnlyList<string> Paths => _files.Where(f => MediaFolders.IsVideo(f.Name)).Select(f => f.FullName).ToList();
    /// <summary>
    /// Every item keeps its full path in Tag; the order is selection order as the ListBox reports
    /// it.
    /// </summary>
    public IReadOnlyList<string> SelectedPaths => _list.SelectedItems.Cast<ListBoxItem>().Select(i => (string)i.Tag).ToList();
    public event EventHandler? SelectionChanged;
    public event EventHandler<string>? OpenRequested;
    public event EventHandler<string>? Notice;
    /// <summary>
    /// Defaults to never quiet. While it returns true, no thumbnail pass starts and no file is
    /// deleted or moved.
    /// </summary>
    public Func<bool> Quiet { get; set; } = () => false;

    public void CancelThumbs()
    {
        // Cancelling kills the current ffmpeg run and stops the pass before its next file.
        _thumbCancel?.Cancel();
        _thumbCancel = null;
    }

    /// <summary>Stops every copy or move under way; true when one was running.</summary>
    public bool CancelTransfers()
    {
        // Each token is removed and disposed by its own MoveAsync; this only signals them.
        foreach (var transfer in _transfers) transfer.Cancel();
        return _transfers.Count > 0;
    }

    /// <summary>
    /// Returning false refuses a change to that path; a null delegate counts as consent. InUse
    /// marks the open clip, SendMenu supplies the send submenu's items, and RootChangeRequested may
    /// refuse a new folder.
    /// </summary>
    public Func<string, bool>? BeforeFileChange { get; set; }
    public Func<string, bool>? InUse { get; set; }
    public Func<IReadOnlyList<string>, ContextMenu>? SendMenu { get; set; }
    public Func<string, bool>? RootChangeRequested { get; set; }

    private static bool Same(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins name, write-time ticks and length for each file in listed order, e.g.
    /// a.mp4:638400000000000000:1048576. Adding, removing, renaming, rewriting or resizing a file
    /// changes the string.
    /// </summary>
    private static string Signature(List<FileInfo> files) =>
        string.Join("|", files.Select(f => f.Name + ":" + f.LastWriteTimeUtc.Ticks + ":" + f.Length));

    private void Tell(string text) => Notice?.Invoke(this, text);

    private void Open(string path)
    {
        if (MediaFolders.IsVideo(path)) OpenRequested?.Invoke(this, path);
    }

    /// <summary>
    /// Walks up from the clicked element to its ListBoxItem; returns null on empty space.
    /// </summary>
    private ListBoxItem? ItemAt(RoutedEventArgs e) =>
        ItemsControl.ContainerFromElement(_list, (DependencyObject)e.OriginalSource) as ListBoxItem;

    private Button Tool(string tip, Action act, string? label = null)
    {
        var button = new Button
        {
            Content = label, ToolTip = tip, Focusable = false, MinWidth = 28, Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(0, 0, 4, 0), Background = Tile, BorderThickness = new Thickness(0), FontSize = 11
        };
        // A ToolTextButton style in the application resources applies; the local values set above
        // still take precedence over its setters.
        if (Application.Current?.TryFindResource("ToolTextButton") is Style style) button.Style = style;
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>Takes a new look; every change goes out cleaned through LookChanged.</summary>
    private void SetLook(ZendevanExplorerLook look)
    {
        // Compares after cleaning, so a change that Clean undoes does nothing and raises no event.
        var old = _look;
        _look = look.Clean();
        if (_look == old) return;
        // Toggling images or videos changes which files are listed, so the folder is read again.
        // Any other change except PanelWidth only redraws.
        if (old.Images != _look.Images || old.Videos != _look.Videos) Reload();
        else if (old with { PanelWidth = _look.PanelWidth } != _look) Arrange();
        // FoldedChanged fires before LookChanged; both carry the cleaned look's values.
        if (old.Folded != _look.Folded) FoldedChanged?.Invoke(this, _look.Folded);
        LookChanged?.Invoke(this, _look);
    }

    private List<FileInfo> ListFiles()
    {
        // The hidden clips are read again on every listing. A read failure becomes a notice and an
        // empty list, so the view shows nothing instead of throwing.
        try { return ExplorerLook.List(_root, _look, EditorHiddenClips.Read(null)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Tell("폴더를 읽지 못했습니다 · " + ex.Message);
            return [];
        }
    }

    /// <summary>Shows the look: fold, header, tree, mode, then the items, keeping the given or current selection.</summary>
    private void Arrange(IReadOnlyList<string>? select = null)
    {
        // Captured before the items are cleared, because SelectedPaths reads the live selection.
        select ??= SelectedPaths;
        _body.Visibility = _name.Visibility = _tools.Visibility = _look.Folded ? Visibility.Collapsed : Visibility.Visible;
        _fold.Content = _look.Folded ? "»" : "«";
        _mode.Content = _look.Mode switch { "tiles" => "타일", "columns" => "자세히", _ => "목록" };
        _treeButton.Foreground = _look.TreeOpen ? Text : Dim;
        _imagesButton.Foreground = _look.Images ? Text : Dim;
        _videosButton.Foreground = _look.Videos ? Text : Dim;
        _tree.Visibility = _treeSplit.Visibility = _look.TreeOpen ? Visibility.Visible : Visibility.Collapsed;
        _treeColumn.Width = new GridLength(_look.TreeOpen ? _look.TreeWidth : 0);
        // The tree is built only while it is open, and only when the root has changed since the
        // last build.
        if (_look.TreeOpen && _treeFor != _root) BuildTree();
        _columnsHead.Visibility = _look.Mode == "columns" ? Visibility.Visible : Visibility.Collapsed;
        // Tiles wrap in a WrapPanel; list and details use a virtualizing stack.
        _list.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(
            _look.Mode == "tiles" ? typeof(WrapPanel) : typeof(VirtualizingStackPanel)));

        // The old pass is cancelled before _shown is cleared, so it stops after its current file.
        // The new pass then covers the files still missing a cached thumb.
        CancelThumbs();
        _list.Items.Clear();
        _shown.Clear();
        foreach (var file in _files) _list.Items.Add(Row(file));
        Pick(select);
        StartThumbs();
    }

    private void Pick(IReadOnlyList<string> paths)
    {
        _list.SelectedItems.Clear();
        foreach (ListBoxItem item in _list.Items)
        {
            var path = (string)item.Tag;
            if (paths.Any(p => Same(p, path))) item.IsSelected = true;
            // The open clip is marked with a bold name and a red bar.
            var open = InUse?.Invoke(path) == true;
            item.FontWeight = open ? FontWeights.Bold : FontWeights.Normal;
            item.BorderBrush = open ? Accent : Brushes.Transparent;
            // Every item has a 3-unit left border, so marking the open clip changes only the
            // border's color and never the layout.
            item.BorderThickness = new Thickness(3, 0, 0, 0);
        }
        // Scrolls to the first selected item; with no selection, nothing scrolls.
        if (_list.SelectedItem is { } first) _list.ScrollIntoView(first);
    }

    /// <summary>
    /// The write ticks are part of the key, so a rewritten file gets a new key and a new thumbnail;
    /// the old entry stays in the cache.
    /// </summary>
    private static string ThumbKey(FileInfo file) => file.FullName + "|" + file.LastWriteTimeUtc.Ticks;

    private static TextBlock Label(string text, Brush brush, double size) =>
        new() { Text = text, Foreground = brush, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

    private static Grid Columns(string name, string size, string date, Brush brush)
    {
        var grid = new Grid();
        foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(70), new GridLength(110) })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        var column = 0;
        foreach (var text in new[] { name, size, date })
        {
            var cell = Label(text, brush, 11.5);
            Grid.SetColumn(cell, column++);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>
    /// Uses binary units: 1,572,864 bytes gives 1.5 MB. Anything under 1024 bytes, including 0,
    /// shows as 1 KB.
    /// </summary>
    private static string SizeText(long bytes) => bytes >= 1 << 30 ? $"{bytes / (double)(1 << 30):0.0} GB"
        : bytes >= 1 << 20 ? $"{bytes / (double)(1 << 20):0.0} MB" : $"{Math.Max(1, bytes >> 10)} KB";

    /// <summary>One item in the look's mode: a thumb row (list), a thumb tile (tiles) or a details row (columns).</summary>
    private ListBoxItem Row(FileInfo file)
    {
        // The date is shown in local time, while the sort order uses UTC write times.
        var date = file.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
        var item = new ListBoxItem { Tag = file.FullName, ToolTip = file.Name, Padding = new Thickness(4, 2, 4, 2) };
        if (_look.Mode == "columns")
        {
            item.Content = Columns(file.Name, SizeText(file.Length), date, Text);
            return item;
        }
        var key = ThumbKey(file);
        // An uncached thumb starts empty and is filled through _shown when StartThumbs finishes
        // it.
        var thumb = new Image { Stretch = Stretch.Uniform, Source = _thumbs.GetValueOrDefault(key) };
        _shown[key] = thumb;
        var frame = new Border { Background = Tile, Child = thumb };
        var name = Label(file.Name, Text, 12);
        var stack = new StackPanel();
        if (_look.Mode == "tiles")
        {
            frame.Width = stack.Width = _look.TileSize;
            // Tile frames are 16:9 at TileSize wide, so a TileSize of 120 gives a frame about 67
            // high.
            frame.Height = _look.TileSize * 9 / 16;
            stack.Children.Add(frame);
            stack.Children.Add(name);
        }
        else
        {
            // Row frames grow with ListSize: a ListSize of 40 gives a frame 46 high and about 82
            // wide.
            frame.Height = 18 + _look.ListSize * 0.7;
            frame.Width = frame.Height * 16 / 9;
            frame.Margin = new Thickness(0, 0, 8, 0);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(name);
            text.Children.Add(Label(SizeText(file.Length) + " · " + date, Muted, 11));
            stack.Orientation = Orientation.Horizontal;
            stack.Children.Add(frame);
            stack.Children.Add(text);
        }
        item.Content = stack;
        return item;
    }

    /// <summary>Makes the missing thumbnails one by one off the UI thread; none while Quiet.</summary>
    private void StartThumbs()
    {
        // Details mode shows no images, so no pass is started for it.
        if (_look.Mode == "columns" || Quiet()) return;
        // Files already tried are skipped, including those cached as null.
        var todo = _files.Where(f => !_thumbs.ContainsKey(ThumbKey(f))).ToList();
        if (todo.Count == 0) return;
        // The token is held locally, so a later pass replacing _thumbCancel does not affect this
        // loop's check.
        var cancel = _thumbCancel = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            foreach (var file in todo)
            {
                var image = await Thumb(file.FullName, cancel.Token);
                // Checked after the await, so a cancelled pass never stores a result.
                if (cancel.IsCancellationRequested) return;
                var key = ThumbKey(file);
                // The cache and the Image controls are touched only on the UI thread; the bitmap
                // is frozen, so it can cross threads.
                await Dispatcher.InvokeAsync(() =>
                {
                    _thumbs[key] = image;
                    if (_shown.TryGetValue(key, out var shown)) shown.Source = image;
                });
            }
        });
    }

    private static async Task<ImageSource?> Thumb(string path, CancellationToken token)
    {
        try
        {
            // Images are decoded straight from the file. A video's frame comes from ffmpeg as one
            // PNG on standard output, 240 wide with an even height.
            if (!MediaFolders.IsVideo(path)) return Bitmap(b => b.UriSource = new Uri(path));
            // A clip shorter than a second has no frame at 1 s, so the first frame is tried next.
            foreach (var at in new[] { "1", "0" })
            {
                using var run = ToolPaths.Start("ffmpeg",
                    ["-v", "error", "-ss", at, "-i", path, "-frames:v", "1", "-vf", "scale=240:-2", "-f", "image2pipe", "-c:v", "png", "-"]);
                // Cancellation kills ffmpeg. A process that has already exited throws
                // InvalidOperationException, which is ignored.
                using var stop = token.Register(() => { try { run.Kill(); } catch (InvalidOperationException) { } });
                var png = new MemoryStream();
                await run.StandardOutput.BaseStream.CopyToAsync(png, token);
                await run.WaitForExitAsync(token);
                png.Position = 0;
                // Empty output means no frame at that seek time, so the next time is tried.
                if (png.Length > 0) return Bitmap(b => b.StreamSource = png);
            }
        }
        catch (Exception ex) when (ex is IOException or Win32Exception or InvalidOperationException or FormatException
            or NotSupportedException or UnauthorizedAccessException or OperationCanceledException) { }
        // Reached after both seeks give nothing or after a listed failure. Cancellation also lands
        // here, but StartThumbs discards the result in that case; any other null is cached.
        return null;
    }

    private static BitmapImage Bitmap(Action<BitmapImage> source)
    {
        var image = new BitmapImage();
        image.BeginInit();
        source(image);
        // OnLoad reads the whole file now, so the file is not kept locked.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Decoding at 240 wide keeps cached thumbnails small. Freeze lets the bitmap, built on a
        // worker, be used on the UI thread.
        image.DecodePixelWidth = 240;
        image.EndInit();
        image.Freeze();
        return image;
    }

    // ---- 폴더 나무 ------------------------------------------------

    /// <summary>The tree starts at the parent of Root (or the drive), with Root selected.</summary>
    private void BuildTree()
    {
        // Set even for an empty root, so Arrange does not retry until the root changes.
        _treeFor = _root;
        _tree.Items.Clear();
        if (_root == "") return;
        // The parent of a drive root is null, so the drive itself becomes the top item.
        var top = Folder(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(_root)) ?? _root);
        Fill(top);
        top.IsExpanded = true;
        _tree.Items.Add(top);
        _picking = true;
        // The root is either the top item itself (for a drive) or one of its children. Selecting
        // under _picking keeps OnFolderPicked from treating this as a user pick.
        foreach (var child in top.Items.OfType<TreeViewItem>().Prepend(top))
            if (Same((string)child.Tag, _root)) child.IsSelected = true;
        _picking = false;
    }

    private static TreeViewItem Folder(string path)
    {
        var item = new TreeViewItem { Header = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) is { Length: > 0 } name ? name : path, Tag = path, Foreground = Text };
        // A placeholder until the folder is opened.
        item.Items.Add("…");
        return item;
    }

    private static void Fill(TreeViewItem item)
    {
        // Fills only while the single placeholder string remains, so each folder is read once. An
        // unreadable folder ends up with no children.
        if (item.Items.Count != 1 || item.Items[0] is not string) return;
        item.Items.Clear();
        try
        {
            // Hidden subfolders are left out, and the rest are sorted by name.
            foreach (var dir in new DirectoryInfo((string)item.Tag).EnumerateDirectories().OrderBy(d => d.Name))
                if (!dir.Attributes.HasFlag(FileAttributes.Hidden)) item.Items.Add(Folder(dir.FullName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void OnFolderPicked(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Ignored while BuildTree is selecting, for items without a folder path, and for the
        // current root.
        if (_picking || e.NewValue is not TreeViewItem { Tag: string folder } || Same(folder, _root)) return;
        // Posted, so the tree is not rebuilt inside its own selection event.
        Dispatcher.BeginInvoke(() =>
        {
            // With no RootChangeRequested the new folder loads. A refusal rebuilds the tree, which
            // moves the selection back to the current root.
            if (RootChangeRequested?.Invoke(folder) ?? true) Load(folder);
            else BuildTree();
        });
    }

    // ---- 끌기 · 메뉴 · 파일 -------------------------------------------

    private void OnDrag(object sender, MouseEventArgs e)
    {
        // A drag starts only once the mouse, with the button still down, moves past the system's
        // drag distance on either axis.
        if (_dragFrom is not { } from || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(_list) - from;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _dragFrom = null;
        var paths = SelectedPaths.ToArray();
        if (paths.Length == 0) return;
        var data = new DataObject();
        // The paths go out twice: under a format of this app's own and as a file drop for other
        // programs. Only copy is offered.
        data.SetData("AX.Zendevan.Paths", paths);
        data.SetData(DataFormats.FileDrop, paths);
        DragDrop.DoDragDrop(_list, data, DragDropEffects.Copy);
    }

    private void ShowMenu()
    {
        var paths = SelectedPaths.ToArray();
        if (paths.Length == 0) return;
        var menu = new ContextMenu { PlacementTarget = _list };
        // Open acts on the first selected video and is disabled when no video is selected.
        var video = paths.FirstOrDefault(MediaFolders.IsVideo);
        menu.Items.Add(MenuEntry("열기", video is not null, () => Open(video!)));
        if (SendMenu?.Invoke(paths) is { } source)
        {
            var send = new MenuItem { Header = "보내기" };
            // Copied to a list first: an item cannot have two parents, and the source changes in the loop.
            foreach (var item in source.Items.OfType<object>().ToList())
            {
                source.Items.Remove(item);
                send.Items.Add(item);
            }
            // Disabled when the host supplied no items.
            send.IsEnabled = send.Items.Count > 0;
            menu.Items.Add(send);
        }
        menu.Items.Add(MenuEntry("탐색기에서 보기", true, () =>
        {
            // A non-null result from Reveal is shown as a notice.
            if (ShellReveal.Reveal(paths) is { } fail) Tell(fail);
        }));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuEntry("지우기", true, () => Delete(paths)));
        menu.Items.Add(MenuEntry("다른 폴더로 옮기기", true, () => _ = MoveAsync(paths)));
        menu.IsOpen = true;
    }

    private static MenuItem MenuEntry(string header, bool enabled, Action act)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => act();
        return item;
    }

    /// <summary>No file work while Quiet; then each path is offered to BeforeFileChange, which may refuse.</summary>
    private bool MayChange(string[] paths)
    {
        if (Quiet()) { Tell("녹화 중에는 파일을 지우거나 옮기지 않습니다 · 녹화가 끝난 뒤에"); return false; }
        // A thumbnail being made may hold the file open.
        CancelThumbs();
        // All stops at the first refused path; a null BeforeFileChange consents to every path.
        return paths.All(p => BeforeFileChange?.Invoke(p) != false);
    }

    private void Delete(string[] paths)
    {
        // Asked first: letting go of the open clip must wait until the person has said yes.
        if (!AxMessage.Confirm(Window.GetWindow(this), "지울까요?",
                paths.Length == 1 ? Path.GetFileName(paths[0]) : $"파일 {paths.Length}개",
                "지우기", "취소", AxMessageIcon.Warning, true, "휴지통으로 보냅니다")
            || !MayChange(paths)) return;
        foreach (var path in paths)
        {
            // Each file goes to the recycle bin. A failure is reported and the remaining files are
            // still tried; the folder reloads after all of them.
            try { FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            { Tell("지우지 못했습니다 · " + ex.Message); }
        }
        Reload();
    }

    private async Task MoveAsync(string[] paths)
    {
        var dialog = new OpenFolderDialog { Title = "옮길 폴더", InitialDirectory = _root };
        // The folder is chosen before MayChange, so cancelling the dialog leaves thumbnails and
        // the host untouched.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true || !MayChange(paths)) return;
        var target = dialog.FolderName;
        var cancel = new CancellationTokenSource();
        _transfers.Add(cancel);
        try
        {
            // Runs on a worker. The token in _transfers lets CancelTransfers stop the move between
            // files or in the middle of a copy.
            await Task.Run(() => MoveAll(paths, target, cancel.Token));
            Tell($"옮겼습니다 · 파일 {paths.Length}개 · {target}");
        }
        catch (OperationCanceledException) { Tell("옮기기를 멈췄습니다 · 남은 원본은 그대로입니다"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Tell("옮기지 못했습니다 · " + ex.Message); }
        finally
        {
            // Always unregisters and disposes the token and reloads, so moved, partly moved or
            // failed files all show as they now are.
            _transfers.Remove(cancel);
            cancel.Dispose();
            Reload();
        }
    }

    /// <summary>
    /// Moves on the same drive by renaming; across drives copies, then deletes the source. A stopped
    /// or failed copy removes its partial file and leaves the source.
    /// </summary>
    private static async Task MoveAll(string[] paths, string target, CancellationToken token)
    {
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            var dest = Path.Combine(target, Path.GetFileName(path));
            // A matching path root means the same drive, e.g. C:\a and c:\b. File.Move then
            // renames without copying and throws if dest exists.
            if (string.Equals(Path.GetPathRoot(Path.GetFullPath(path)), Path.GetPathRoot(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase))
            {
                File.Move(path, dest);
                continue;
            }
            // CreateNew refuses an existing file, which is therefore never removed below.
            var to = new FileStream(dest, FileMode.CreateNew);
            try
            {
                await using (to)
                await using (var from = File.OpenRead(path))
                    await from.CopyToAsync(to, token);
                // Keeps the source's write time, so the newest-first order still reflects the
                // original file's time.
                File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(path));
            }
            catch (Exception)
            {
                // Any failure, including cancellation, deletes the partial copy and rethrows,
                // leaving the source in place. The source is deleted only after a complete copy.
                File.Delete(dest);
                throw;
            }
            File.Delete(path);
        }
    }
}

/// <summary>The limits of the explorer's look and what it lists.</summary>
public static class ExplorerLook
{
    /// <summary>
    /// Extensions are compared ignoring case, so .JPG counts as an image.
    /// </summary>
    private static readonly string[] ImageEndings = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];

    /// <summary>Finite sizes stay in the tile range 72..240; anything else takes the default 120.</summary>
    public static double ClampTreeTile(double size) => double.IsFinite(size) ? Math.Clamp(size, 72, 240) : 120;

    /// <summary>
    /// The folder's videos and images as the look allows, newest first, without work files or the
    /// hidden clips (full paths).
    /// </summary>
    public static List<FileInfo> List(string folder, ZendevanExplorerLook look, ISet<string> hidden) =>
        new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => ((look.Videos && MediaFolders.IsVideo(f.Name))
                    || (look.Images && ImageEndings.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)))
                && !WorkFiles.IsWorkFile(f.Name) && !hidden.Contains(f.FullName))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();
}
