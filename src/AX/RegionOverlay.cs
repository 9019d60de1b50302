using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Shell;
using Path = System.Windows.Shapes.Path;

namespace AX;

/// <summary>
/// The see-through capture window: a frame over the screen with its title bar and toolbar. Only the
/// inside of the frame is recorded; the bars and the frame's own edge stay outside it. Everything it
/// does goes through its host.
/// </summary>
public sealed class RegionOverlay : Window
{
    private const double TitleHeight = 40;
    private const double Edge = 4;
    private const int WmExitSizeMove = 0x0232;

    private static readonly Brush IdleFrame = UiLook.Frozen(0x5A, 0x5A, 0x5A);

    private readonly IRegionOverlayHost _host;
    private readonly Border _title, _frame, _hole;
    private readonly TextBlock _note, _elapsed, _live, _status;
    private readonly Button _editTab, _record, _pause, _preset, _pin;
    private readonly Ellipse _newDot;
    private bool _failed;

    public RegionOverlay(IRegionOverlayHost host)
    {
        _host = host;
        Title = "ZENDEVAN";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResize;
        MinWidth = 480;
        MinHeight = 260;
        Topmost = host.Pinned;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The title bar drags the window and the painted edges resize it; the see-through inside
        // lets clicks fall through to what is being recorded.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = TitleHeight - 2,
            ResizeBorderThickness = new Thickness(Edge),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
            CornerRadius = new CornerRadius(0),
        });
        var frame = host.SessionBounds is { } saved && SessionFrame.IsUsable(saved) ? saved : Centered();
        Left = frame.X;
        Top = frame.Y;
        Width = frame.Width;
        Height = frame.Height;

        // The title bar is built like the editor's header, so switching between them reads as a
        // change of tab within one window.
        TitleName = new TextBlock
        {
            Text = "ZENDEVAN", Foreground = UiLook.Text, FontWeight = FontWeights.SemiBold, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        };
        _note = new TextBlock { Foreground = UiLook.Find("MutedBrush") as Brush ?? UiLook.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        DevTitle.SetRole(TitleName, "Name");
        DevTitle.SetRole(_note, "Note");
        var recordTab = Tab("녹화", true, null, out var recordLabel);
        RecordTabLabel = recordLabel;
        _editTab = Tab("편집", false, UiLook.Find("Icon.Edit") as Geometry, out var editLabel);
        EditLabel = editLabel;
        _newDot = new Ellipse { Width = 6, Height = 6, Fill = UiLook.Orange, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        ((Panel)_editTab.Content).Children.Add(_newDot);
        _editTab.Click += (_, _) => _host.OpenEditWindow();
        Sessions = new AxToolbar { Current = "zendevan", GrowOnHover = true, VerticalAlignment = VerticalAlignment.Center };
        Sessions.SettingsRequested += (_, _) => _host.OpenSettings(this);
        var minimize = Caption("작업 표시줄로 최소화", "Icon.Minimize", "CaptionButton", "M0,5 H10", () => WindowState = WindowState.Minimized);
        var close = Caption("종료", "Icon.Close", "CloseCaptionButton", "M0,0 L10,10 M10,0 L0,10", () =>
        {
            LastToolWatch.Note("zendevan");
            _ = _host.QuitAsync();
        });
        var right = Row(default, Sessions, minimize, close);
        right.HorizontalAlignment = HorizontalAlignment.Right;
        var bar = new Grid { Background = UiLook.Header };
        bar.Children.Add(Row(new Thickness(16, 0, 0, 0), TitleName, _note, Row(new Thickness(8, 0, 0, 0), recordTab, _editTab)));
        bar.Children.Add(right);
        // Inside the WindowChrome caption only elements marked hit-testable get clicks.
        foreach (var element in new UIElement[] { recordTab, _editTab, Sessions, minimize, close })
            WindowChrome.SetIsHitTestVisibleInChrome(element, true);
        _title = new Border { Height = TitleHeight, BorderBrush = UiLook.Line, BorderThickness = new Thickness(0, 0, 0, 1), Child = bar };

        // Toolbar: record / stop, pause / resume, elapsed and live state on the left, the quality
        // preset, pin and folder on the right.
        _record = UiLook.Button("", "녹화", () => _ = _host.RecordingState == RecordingState.Idle ? BeginRecordingAsync() : _host.StopRecordingAsync());
        _pause = UiLook.Button("", "일시 중지", () => _ = Held ? _host.ResumeRecordingAsync() : _host.PauseRecordingAsync());
        _elapsed = new TextBlock
        {
            Text = "00:00:00", Foreground = UiLook.Text, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            FontFamily = UiLook.Find("MonoFont") as FontFamily ?? new FontFamily("Consolas"),
        };
        _live = new TextBlock { Foreground = UiLook.Muted, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _preset = UiLook.Button("", "녹화 화질", PickPreset);
        _pin = UiLook.Button("고정", "항상 위", TogglePin);
        var folder = UiLook.Button("폴더", "녹화 폴더 열기", () => _host.RevealInExplorer(_host.LatestClipPath ?? _host.OutputDirectory));
        var tools = new DockPanel { Height = 34, Background = UiLook.Bar };
        Place(tools, Dock.Left, _record, _pause, _elapsed);
        Place(tools, Dock.Right, folder, _pin, _preset);
        tools.Children.Add(_live);
        _status = new TextBlock { Foreground = UiLook.Muted, FontSize = 11, Margin = new Thickness(10, 3, 10, 4), TextTrimming = TextTrimming.CharacterEllipsis };
        var status = new Border { Background = UiLook.Back, BorderBrush = UiLook.Line, BorderThickness = new Thickness(0, 1, 0, 0), Child = _status };
        status.MouseLeftButtonUp += (_, _) => { if (_failed) _host.OpenSettings(this, SettingsPage.Model); };

        _hole = new Border();
        _frame = new Border { BorderBrush = IdleFrame, BorderThickness = new Thickness(Edge), Child = _hole };
        var root = new DockPanel();
        Place(root, Dock.Top, _title, tools, status);
        root.Children.Add(_frame);
        Content = root;

        host.RecordingStateChanged += OnStateChanged;
        host.RecordingChanged += OnOptionsChanged;
        Activated += (_, _) => _host.CancelMemoryTrim();
        Deactivated += (_, _) => _host.QueueMemoryTrim();
        // A running recording follows the frame while it is dragged, and settles when the drag ends.
        LocationChanged += (_, _) => { if (_host.IsRecording) _host.FollowRecording(PlannedRegion); };
        SizeChanged += (_, _) => FitTitle();
        PreviewKeyDown += OnKeys;
        Closing += OnClosing;
        Closed += (_, _) =>
        {
            _host.RecordingStateChanged -= OnStateChanged;
            _host.RecordingChanged -= OnOptionsChanged;
            _host.CancelCaptureOverlay();
        };
        UpdateButtons();
        ShowPin();
        ShowPreset();
    }

    public TextBlock TitleName { get; }
    public TextBlock RecordTabLabel { get; }
    public TextBlock EditLabel { get; }
    public AxToolbar Sessions { get; }

    /// <summary>The inside of the frame in screen pixels, rounded inward so no pixel of the frame is recorded.</summary>
    public ScreenRegion PlannedRegion
    {
        get
        {
            if (PresentationSource.FromVisual(_hole) is null) return default;
            UpdateLayout();
            var from = _hole.PointToScreen(new Point(0, 0));
            var to = _hole.PointToScreen(new Point(_hole.ActualWidth, _hole.ActualHeight));
            int x = (int)Math.Ceiling(from.X - 0.01), y = (int)Math.Ceiling(from.Y - 0.01);
            return new ScreenRegion(x, y, (int)Math.Floor(to.X + 0.01) - x, (int)Math.Floor(to.Y + 0.01) - y);
        }
    }

    public Rect CurrentFrame => SessionFrame.Current(this);

    public bool AlwaysOnTop => Topmost;

    private bool Held => _host.RecordingState is RecordingState.Paused or RecordingState.Lost;

    /// <summary>After ReportEncoderFailure the line also points at the settings, until a recording runs.</summary>
    public void SetStatus(string text)
    {
        _status.Text = text.ReplaceLineEndings(" · ") + (_failed ? " · 여기를 눌러 설정 열기" : "");
        _status.ToolTip = text;
        _status.Cursor = _failed ? Cursors.Hand : null;
    }

    public void SetElapsed(string elapsed, string status)
    {
        _elapsed.Text = elapsed;
        _live.Text = status;
    }

    public Task BeginRecordingAsync() =>
        _host.StartRecordingAsync(PlannedRegion, (_host.SavedRecording ?? RecordingOptions.Defaults) with { CaptureCursor = _host.CaptureCursor });

    public void PrepareCapture() => _frame.BorderBrush = UiLook.Red;

    public void PauseCapture() => _frame.BorderBrush = UiLook.Orange;

    public void EndCapture() => _frame.BorderBrush = IdleFrame;

    public void ReportEncoderFailure(string message)
    {
        _failed = true;
        SetStatus("녹화를 시작하지 못했습니다 · " + message);
    }

    public void MarkNewRecording() => BreatheEdit(true);

    /// <summary>A softly pulsing dot on the 편집 tab; off hides it.</summary>
    public void BreatheEdit(bool on)
    {
        _newDot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _newDot.BeginAnimation(OpacityProperty, on
            ? new DoubleAnimation(1, 0.3, TimeSpan.FromSeconds(1.2)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    /// <summary>Where the title bar starts inside the window; the editor's header is put there.</summary>
    public Point ToolbarOffset() => _title.TranslatePoint(new Point(0, 0), this);

    /// <summary>
    /// Made unseen rather than hidden, so its taskbar button and the editor it owns stay with it;
    /// with nothing painted, clicks fall through.
    /// </summary>
    public void HideForEdit(bool hide)
    {
        Opacity = hide ? 0 : 1;
        IsHitTestVisible = !hide;
    }

    public void RefreshShortcutLabels() => UpdateButtons();

    public void SaveFrameNow() => _host.SaveSessionFrame(CurrentFrame);

    public void CloseAfterRecording() => Close();

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(OnMessage);
    }

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The user's drag or resize has ended: keep the frame, and move a running recording there.
        if (msg == WmExitSizeMove)
        {
            SaveFrameNow();
            if (_host.IsRecording) _ = _host.MoveRecordingAsync(PlannedRegion);
        }
        return IntPtr.Zero;
    }

    private void OnStateChanged(object? sender, RecordingStateChange change)
    {
        if (change.To == RecordingState.Recording) _failed = false;
        UpdateButtons();
    }

    private void OnOptionsChanged(object? sender, EventArgs e) => ShowPreset();

    private void UpdateButtons()
    {
        var state = _host.RecordingState;
        var idle = state == RecordingState.Idle;
        var running = state == RecordingState.Recording;
        var held = Held;
        _record.Content = idle ? "● 녹화" : "■ 정지";
        _record.Foreground = idle ? UiLook.Red : UiLook.Text;
        _record.ToolTip = idle ? Tip("녹화 시작", "record.start") : Tip("멈추고 저장", "record.stop");
        _record.IsEnabled = idle || running || held;
        _pause.Content = held ? "▶ 이어서" : "Ⅱ 일시 중지";
        _pause.ToolTip = held ? Tip("이어서 녹화", "record.resume") : Tip("일시 중지", "record.pause");
        _pause.IsEnabled = running || held;
        _preset.IsEnabled = idle;
        _editTab.ToolTip = Tip("편집 탭으로", "tab.switch");
        if (idle) _live.Text = "";
    }

    private string Tip(string text, string id) => _host.ShortcutFor(id) is { Length: > 0 } keys ? text + " · " + keys : text;

    private void OnKeys(object sender, KeyEventArgs e)
    {
        // The "창 전환" group's shortcut switches to the 편집 tab.
        if (!ShortcutKey.TryParse(_host.ShortcutFor("tab.switch"), out var key) || !key.Matches(e)) return;
        e.Handled = true;
        _host.OpenEditWindow();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // A close the host did not ask for (Alt+F4) goes through its quit, which saves a running
        // recording first and then closes this window again.
        if (!_host.IsClosing)
        {
            e.Cancel = true;
            _ = _host.QuitAsync();
            return;
        }
        SaveFrameNow();
    }

    private void TogglePin()
    {
        Topmost = !Topmost;
        _host.RememberPinned(Topmost);
        ShowPin();
    }

    private void ShowPin()
    {
        _pin.Background = Topmost ? UiLook.OnTab : Brushes.Transparent;
        _pin.ToolTip = Topmost ? "항상 위 · 켜짐" : "항상 위 · 꺼짐";
    }

    private void ShowPreset() =>
        _preset.Content = EncodingProfile.Find((_host.SavedRecording ?? RecordingOptions.Defaults).Preset)?.ToString() ?? "화질";

    private void PickPreset()
    {
        var current = (_host.SavedRecording ?? RecordingOptions.Defaults).Preset;
        var menu = new ContextMenu { PlacementTarget = _preset, Placement = PlacementMode.Bottom };
        foreach (var preset in EncodingProfile.Presets.Concat(_host.UserPresets))
        {
            var item = new MenuItem { Header = preset.ToString(), IsChecked = preset.Id == current };
            item.Click += (_, _) => Choose(preset);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        var custom = new MenuItem { Header = "직접 정하기…" };
        custom.Click += (_, _) => AskCustom();
        menu.Items.Add(custom);
        menu.IsOpen = true;
    }

    private void Choose(QualityPreset preset)
    {
        _host.SaveRecording((_host.SavedRecording ?? RecordingOptions.Defaults) with { Preset = preset.Id, Fps = preset.Fps, ReferenceMbps = preset.ReferenceMbps });
        ShowPreset();
    }

    /// <summary>A small fps / Mbps form under the picker; the new preset heads the user's list (the cap drops the last) and is chosen.</summary>
    private void AskCustom()
    {
        var saved = _host.SavedRecording ?? RecordingOptions.Defaults;
        var fps = new TextBox { Text = saved.Fps.ToString(), Width = 44 };
        var mbps = new TextBox { Text = saved.ReferenceMbps.ToString(), Width = 44, Margin = new Thickness(8, 0, 0, 0) };
        var popup = new Popup { PlacementTarget = _preset, Placement = PlacementMode.Bottom, StaysOpen = false };
        var add = UiLook.Button("추가", "이 화질을 목록에 더하고 고릅니다", () =>
        {
            // The same rule the saved list keeps: a known rate and 1 to 250 Mbps.
            if (!int.TryParse(fps.Text, out var f) || !int.TryParse(mbps.Text, out var m)
                || !EncodingProfile.TryReadUserPreset(EncodingProfile.UserPreset(f, m).Id, out _, out _))
            {
                SetStatus("알맞은 fps 와 Mbps 를 적어 주세요");
                return;
            }
            var preset = EncodingProfile.UserPreset(f, m);
            if (_host.UserPresets.All(p => p.Id != preset.Id)) _host.SaveUserPresets([preset, .. _host.UserPresets]);
            Choose(preset);
            popup.IsOpen = false;
        });
        popup.Child = new Border
        {
            Background = UiLook.Header, BorderBrush = UiLook.Line, BorderThickness = new Thickness(1), Padding = new Thickness(8),
            Child = Row(default, fps, Unit("fps"), mbps, Unit("Mbps"), add),
        };
        popup.IsOpen = true;
        fps.Focus();

        static TextBlock Unit(string text) => new() { Text = text, Foreground = UiLook.Muted, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Narrow frames drop the name, then the tab labels; the director mirrors these onto the editor's header.</summary>
    private void FitTitle()
    {
        var width = ActualWidth;
        TitleName.Visibility = _note.Visibility = width < 760 ? Visibility.Collapsed : Visibility.Visible;
        RecordTabLabel.Visibility = EditLabel.Visibility = width < 600 ? Visibility.Collapsed : Visibility.Visible;
        Sessions.WideGap = width >= 1100;
    }

    /// <summary>A tab like the editor's: a red dot where there is no icon, then the label.</summary>
    private static Button Tab(string label, bool on, Geometry? icon, out TextBlock text)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        if (icon is null)
        {
            content.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = UiLook.Red, VerticalAlignment = VerticalAlignment.Center });
        }
        else
        {
            var glyph = new Path { Data = icon, Width = 12, Height = 12, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
            if (UiLook.Find("Icon") is Style iconStyle) glyph.Style = iconStyle;
            content.Children.Add(glyph);
        }
        text = new TextBlock { Text = label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        content.Children.Add(text);
        var button = UiLook.Button(content, on ? label + " · 지금 보는 탭" : label + " 탭으로", null);
        button.Padding = new Thickness(12, 0, 12, 0);
        button.Margin = new Thickness(on ? 0 : 2, 0, 0, 0);
        button.Background = on ? UiLook.OnTab : Brushes.Transparent;
        button.Foreground = on ? UiLook.White : UiLook.Muted;
        button.Cursor = on ? null : Cursors.Hand;
        AutomationProperties.SetName(button, label + " 탭");
        return button;
    }

    /// <summary>A caption button in the app's caption style, or a drawn glyph on the flat look where there is none.</summary>
    private static Button Caption(string tip, string icon, string style, string fallback, Action act)
    {
        var glyph = new Path { Data = UiLook.Find(icon) as Geometry ?? Geometry.Parse(fallback), Stroke = UiLook.Text, Width = 10, Height = 10 };
        if (UiLook.Find("CaptionGlyph") is Style glyphStyle) glyph.Style = glyphStyle;
        var button = UiLook.Button(glyph, tip, act);
        button.Width = 46;
        button.Height = TitleHeight - 1;
        if (UiLook.Find(style) is Style buttonStyle)
        {
            button.ClearValue(TemplateProperty);
            button.Style = buttonStyle;
        }
        return button;
    }

    private static StackPanel Row(Thickness margin, params UIElement[] parts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = margin, VerticalAlignment = VerticalAlignment.Center };
        foreach (var part in parts) row.Children.Add(part);
        return row;
    }

    private static void Place(DockPanel panel, Dock side, params UIElement[] parts)
    {
        foreach (var part in parts)
        {
            DockPanel.SetDock(part, side);
            panel.Children.Add(part);
        }
    }

    /// <summary>About 1280x800, centered in the work area and never larger than it.</summary>
    private static Rect Centered()
    {
        var area = SystemParameters.WorkArea;
        double width = Math.Min(1280, area.Width), height = Math.Min(800, area.Height);
        return new Rect(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
    }
}
