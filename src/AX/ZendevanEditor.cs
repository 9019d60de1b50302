using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using AX.Editing;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Path = System.Windows.Shapes.Path;

namespace AX;

/// <summary>
/// ZENDEVAN · 영상을 고르고, 자르고, 빼고, 다시 만든다.
/// <para>
/// 목록에서 영상을 열면 미리보기 · 타임라인 · 편집 · 내보내기가 한 창에 함께 뜬다.
/// 자른 곳 사이에 생기는 공백(틈)은 그대로 남는다.
/// </para>
/// <para>
/// 자른 것·뺀 것은 파일에 쓰지 않는다. 내보낼 때만 원본을 덮어쓰지 않고 새 영상 한 벌을 만든다.
/// </para>
/// </summary>
public sealed partial class ZendevanEditor : Window
{
	private static readonly Brush Muted = Frozen(0x9A, 0x9A, 0x9A);
	private static readonly Brush BarBack = Frozen(0x1E, 0x1E, 0x1E);
	private static readonly Brush Line = Frozen(0x14, 0x14, 0x14);
	private static readonly Brush TimeText = Frozen(0xD6, 0xD6, 0xD6);

	private readonly ZendevanExplorer _explorer;
	private readonly ZendevanViewer _viewer;
	private readonly ZendevanTimeline _timeline;
	private readonly Grid _pane;
	private readonly ColumnDefinition _explorerColumn;
	private readonly TextBlock _status;
	private readonly TextBlock _time;
	private readonly Button _play;
	private readonly Button _prevEdit;
	private readonly Button _nextEdit;
	private readonly Button _markIn;
	private readonly Button _markOut;
	private readonly Button _split;
	private readonly Button _undo;
	private readonly Button _redo;
	private readonly Button _export;
	private readonly Button _send;
	private readonly ToggleButton _loop;
	private readonly ToggleButton _selectionLoop;
	private readonly ScrollBar _timelineBar;
	private readonly Path _playGlyph;
	private readonly Func<bool> _recording;
	private readonly CommonSettings? _common;
	private bool _closeAfterExport;
	/// <summary>녹화 도구가 보낸 확인 없는 닫기다.</summary>
	private bool _quiet;
	/// <summary>사람이 닫은 것이면 닫기를 <see cref="OutsideClose"/> 로 넘기지 않는다.</summary>
	private bool _personClose;
	/// <summary>닫기 요청을 밖에서 맡는다.</summary>
	public Action? OutsideClose { get; set; }
	/// <summary>열린 영상의 편집 세션 · 없으면 null.</summary>
	private EditSession? _edit;
	private CancellationTokenSource? _exporting;
	private CancellationTokenSource? _waveLoad;
	private int _loadVersion;
	/// <summary>마지막으로 본 녹화 상태.</summary>
	private bool _recordingSeen;
	/// <summary>마지막으로 내보낸 프로젝트. 열린 프로젝트가 이것이면 버릴지 묻지 않는다.</summary>
	private Project? _exported;

	/// <summary>내보내기가 끝나면 닫기로 했을 때 true다.</summary>
	public bool ClosingAfterExport => _closeAfterExport;

	/// <summary>대화를 띄우지 않고 닫는다. 실행 중인 내보내기가 있으면 창은 끝난 뒤 닫힌다.</summary>
	public bool CloseQuietly()
	{
		// The flag is set before the export check so the later close from CloseIfAsked also skips
		// the questions.
		_quiet = true;
		if (_exporting is not null)
		{
			_closeAfterExport = true;
			// Returns false when the window will close only after the export ends.
			return false;
		}
		Close();
		return true;
	}

	/// <summary>사람이 닫은 것으로 닫는다 · 닫기를 밖으로 넘기지 않는다.</summary>
	public void CloseByPerson()
	{
		_personClose = true;
		Close();
	}

	private void OnClosing(object? sender, CancelEventArgs e)
	{
		var personClose = _personClose;
		_personClose = false;
		// A close that is neither from a person nor quiet is handed to OutsideClose and cancelled
		// here, so the outside owner decides; a person's close skips this and falls through to the
		// export and discard checks below. The flag is cleared first so it only covers this one
		// close.
		if (!personClose && !_quiet && OutsideClose is { } close) { e.Cancel = true; close(); return; }
		// While an export runs the window never closes directly; it is cancelled and, once the
		// export finishes, CloseIfAsked closes it.
		if (_exporting is { } running)
		{
			e.Cancel = true;
			// A quiet close, or one already queued, does not ask again; it just keeps the request
			// to close after the export.
			if (_quiet || _closeAfterExport)
			{
				_closeAfterExport = true;
				return;
			}
			if (AxMessage.Confirm(this, "내보내는 중입니다", "내보내기가 끝나면 창을 닫을까요? 내보내기는 그대로 이어 갑니다.", "끝나면 닫기", "취소", AxMessageIcon.Question, false, null))
			{
				_closeAfterExport = true;
				Tell("내보내기가 끝나면 닫습니다");
			}
			return;
		}
		// A quiet close skips the discard question, so unexported edits are dropped without
		// asking.
		if (_quiet) return;
		if (!AskDiscard()) e.Cancel = true;
	}

	private void CloseIfAsked()
	{
		if (!_closeAfterExport) return;
		_closeAfterExport = false;
		// Closing is posted to the dispatcher so it runs after ExportAsync has cleared _exporting;
		// a direct Close here would still see the export and cancel itself. Setting _personClose
		// keeps this close from being handed to OutsideClose.
		Dispatcher.BeginInvoke(new Action(() => { _personClose = true; Close(); }));
	}

	/// <summary>내보내지 않은 자르기를 버릴지 묻는 기본 대화.</summary>
	public static bool AskDiscardDefault(Window owner)
		=> AxMessage.Confirm(owner, "자른 것을 버릴까요?", "내보내지 않은 자르기는 사라집니다. 작은 편집은 프로젝트를 저장하지 않습니다.",
			"버리기", "취소", AxMessageIcon.Question, true, null);

	private static SolidColorBrush Frozen(byte r, byte g, byte b)
	{
		var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
		brush.Freeze();
		return brush;
	}

	private static object? Find(string key) => Application.Current?.TryFindResource(key);

	public ZendevanEditor(string folder, Func<bool>? isRecording = null, CommonSettings? common = null,
		ZendevanExplorerLook? look = null)
	{
		_viewer = new ZendevanViewer();
		_timeline = new ZendevanTimeline();
		_pane = new Grid { Focusable = true, FocusVisualStyle = null };
		_status = new TextBlock { FontSize = 11, Margin = new Thickness(10, 4, 10, 6), TextTrimming = TextTrimming.CharacterEllipsis };
		_time = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
		_recording = isRecording ?? (() => ToolState.IsRecording);
		_common = common;
		// 측정한 출력 배율은 매 실행 새로 헤매지 않도록 환경 설정에 남겨 둔다.
		if (common?.SaveSpeeds is { } saved)
			SaveSpeed.Load(saved);

		// 버릴지 묻는 기본 대화
		ConfirmDiscard = () => AskDiscardDefault(this);

		Width = 1280;
		Height = 780;
		MinWidth = 760;
		MinHeight = 480;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		Background = Application.Current?.TryFindResource("BgBrush") as Brush ?? BarBack;
		AutomationProperties.SetAutomationId(this, "ZendevanEditor");
		TitleBarTheme.Apply(this);

		_status.Foreground = Muted;
		_time.Foreground = TimeText;
		_time.FontFamily = Application.Current?.TryFindResource("MonoFont") as FontFamily ?? new FontFamily("Consolas");
		AutomationProperties.SetName(_time, "재생 위치");

		// 목록
		_explorer = new ZendevanExplorer(look) { Quiet = _recording };
		_explorer.OpenRequested += (_, path) => _ = OpenAsync(path);
		_explorer.Notice += (_, text) => Tell(text);
		_explorer.BeforeFileChange = LetGo;
		_explorer.InUse = Holds;
		_explorer.SelectionChanged += (_, _) => UpdateButtons();
		// 보내기 하위만 ZENDEVAN 전용으로 줄인다
		_explorer.SendMenu = paths => AxToolbar.SendMenuFor(paths, "zendevan", id => SendTo(id, paths), _recording());
		_explorer.RootChangeRequested = ChangeRoot;
		_explorer.LookChanged += (_, value) => LookChanged?.Invoke(this, value);
		_explorer.FoldedChanged += (_, folded) => FitExplorerColumn(folded);

		// 재생 줄
		_playGlyph = new Path { Width = 14, Height = 14, Stretch = Stretch.Uniform, Fill = Brushes.White,
			Data = Find("Icon.Play") as Geometry };
		_play = Transport(_playGlyph, "재생 / 멈춤", "edit.play", TogglePlay);
		_prevEdit = Transport(Glyph("M6,5V19 M18,5L9,12L18,19Z", fill: true), "앞 편집점으로 · 처음", null, () => JumpEdit(-1));
		_nextEdit = Transport(Glyph("M18,5V19 M6,5L15,12L6,19Z", fill: true), "다음 편집점으로 · 끝", null, () => JumpEdit(1));
		_markIn = Transport(MarkGlyph("Icon.MarkIn"), "반복 구간(주황) 시작을 재생 위치로", "edit.selectionStart", () => SetSelectionStart());
		_markOut = Transport(MarkGlyph("Icon.MarkOut"), "반복 구간(주황) 끝을 재생 위치로", "edit.selectionEnd", () => SetSelectionEnd());
		var loopGlyph = Glyph(data: null, fill: false);
		loopGlyph.Data = Find("Icon.Loop") as Geometry;
		_loop = new ToggleButton
		{
			Content = loopGlyph,
			Width = 30, Height = 30, Focusable = false, IsChecked = true,
			ToolTip = "구간 반복 재생 켜기 / 끄기\n옆의 '선택 범위 안에서 재생' 을 켜 두면 선택 범위 안에서, "
				+ "아니면 파란 구간(없으면 전체) 안에서 돕니다"
		};
		if (Application.Current?.TryFindResource("IconToggle") is Style loop) _loop.Style = loop;
		AutomationProperties.SetName(_loop, "구간 반복 재생");
		_loop.Click += (_, _) => Replay();
		// 반복 구간 안에서 재생한다 — 끄면 전체(또는 내보낼 구간) 재생
		var selectionGlyph = new Path
		{
			Width = 19.6, Height = 14, Stretch = Stretch.Uniform,
			Data = Find("Icon.LoopSelection") as Geometry
		};
		if (Find("Icon") is Style selectionIcon) selectionGlyph.Style = selectionIcon;
		_selectionLoop = new ToggleButton
		{
			Content = selectionGlyph,
			Width = 34, Height = 30, Focusable = false, Margin = new Thickness(2, 0, 0, 0)
		};
		if (Application.Current?.TryFindResource("LoopToggle") is Style selectionLoop) _selectionLoop.Style = selectionLoop;
		AutomationProperties.SetName(_selectionLoop, "선택 범위 안에서 재생");
		_selectionLoop.Click += (_, _) => Replay();

		_export = Command("내보내기", KeyText("edit.export"), "Icon.Export", () => ExportAsync());
		if (Application.Current?.TryFindResource("PrimaryButton") is Style primary) _export.Style = primary;
		_export.Margin = new Thickness(6, 0, 8, 0);
		_send = Command("보내기", null, "Icon.Send", ShowSendMenu);
		_send.Visibility = CanSend ? Visibility.Visible : Visibility.Collapsed;

		var left = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
		foreach (var child in new UIElement[] { _markIn, _prevEdit, _play, _nextEdit, _markOut, Gap(10), _loop, _selectionLoop })
			left.Children.Add(child);
		var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		right.Children.Add(_send);
		right.Children.Add(_export);
		var playRow = new DockPanel { Height = 40, Background = BarBack };
		DockPanel.SetDock(right, Dock.Right);
		DockPanel.SetDock(_time, Dock.Left);
		playRow.Children.Add(right);
		playRow.Children.Add(_time);
		playRow.Children.Add(left);

		_viewer.PlayBlock = () => _recording()
			? "녹화 중에는 재생하지 않습니다 · 녹화가 끝나면 다시 누르세요" : null;
		_viewer.PositionChanged += (_, frame) => { _timeline.Playhead = frame; ShowTime(); };
		_viewer.PlaybackChanged += (_, _) => ShowPlayGlyph();
		_viewer.Notice += (_, text) => Tell(text);

		// 영상과 재생 줄을 한데 묶는다 — 미리보기는 남는 높이를 전부 갖는다
		var video = new Grid();
		video.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		video.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		Grid.SetRow(playRow, 1);
		video.Children.Add(_viewer);
		video.Children.Add(playRow);
		// 편집 칸 전체의 접근성 이름
		AutomationProperties.SetName(_pane, "편집 칸");

		// 편집 도구 줄
		_split = Command("자르기", KeyText("edit.split"), "Icon.Edit", () => Split());
		_undo = Command("되돌리기", KeyText("edit.undo"), "Icon.Undo", () => Undo());
		_redo = Command("다시 하기", KeyText("edit.redo"), "Icon.Redo", () => Redo());
		var editGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
		foreach (var child in new UIElement[] { _split, Gap(8), _undo, _redo })
			editGroup.Children.Add(child);
		var toolRow = new DockPanel { Height = 36 };
		toolRow.Children.Add(editGroup);

		_timeline.SeekRequested += (_, frame) =>
		{
			if (_viewer.IsPlaying) _viewer.Pause();
			_viewer.Seek(frame);
		};
		_timeline.PickChanged += (_, _) => UpdateButtons();
		_timeline.MoveRequested += (_, move) => MoveClips(move.ClipIds, move.Frames);
		_timeline.TrimRequested += (_, trim) => TrimClip(trim.ClipId, trim.Edge, trim.To);
		_timeline.ViewChanged += (_, _) => SyncTimelineBar();
		// 오른쪽 단추를 떼면 그 자리의 클립을 고르고 메뉴를 띄운다
		_timeline.MouseRightButtonUp += (_, e) =>
		{
			e.Handled = true;
			_timeline.PickForMenu(e.GetPosition(_timeline));
			ShowTimelineMenu();
		};
		// 타임라인을 좌우로 옮기는 막대 — 왼쪽은 트랙 이름 칸만큼 비운다
		_timelineBar = new ScrollBar
		{
			Orientation = Orientation.Horizontal,
			Margin = new Thickness(44, 4, 2, 4),
			Minimum = 0,
			SmallChange = 1,
			ToolTip = "타임라인 좌우로 옮기기 · 휠로 확대 · 축소 · 가운데 단추로 끌어 옮기기"
		};
		if (Application.Current?.TryFindResource("TimelineScrollBar") is Style bar) _timelineBar.Style = bar;
		_timelineBar.Scroll += (_, _) => _timeline.ScrollTo(_timelineBar.Value);
		AutomationProperties.SetName(_timelineBar, "타임라인 좌우로 옮기기");
		// 타임라인 칸 — 도구 줄은 위, 상태 줄과 옮기기 막대는 아래
		var timelinePane = new DockPanel { Background = Application.Current?.TryFindResource("PanelBrush") as Brush ?? BarBack };
		DockPanel.SetDock(toolRow, Dock.Top);
		DockPanel.SetDock(_status, Dock.Bottom);
		DockPanel.SetDock(_timelineBar, Dock.Bottom);
		timelinePane.Children.Add(toolRow);
		timelinePane.Children.Add(_status);
		timelinePane.Children.Add(_timelineBar);
		// 타임라인 위아래 선
		timelinePane.Children.Add(new Border { BorderBrush = Line, BorderThickness = new Thickness(0, 1, 0, 1), Child = _timeline });

		var editArea = new Grid();
		editArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 200 });
		editArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		Grid.SetRow(timelinePane, 1);
		editArea.Children.Add(video);
		editArea.Children.Add(timelinePane);

		_explorerColumn = new ColumnDefinition { Width = new GridLength(_explorer.Look.PanelWidth), MinWidth = 40 };
		_pane.ColumnDefinitions.Add(_explorerColumn);
		_pane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
		_pane.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 420 });
		var splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch,
			Background = Application.Current?.TryFindResource("LineBrush") as Brush ?? Line,
			ToolTip = "끌어서 LIST EXPLORER 너비 조절" };
		splitter.DragCompleted += (_, _) =>
		{
			if (!_explorer.IsFolded) _explorer.SetPanelWidth(_explorerColumn.ActualWidth);
		};
		Grid.SetColumn(splitter, 1);
		Grid.SetColumn(editArea, 2);
		_pane.Children.Add(_explorer);
		_pane.Children.Add(splitter);
		_pane.Children.Add(editArea);
		// 빈 자리에서도 받는다 — 누르면 키보드가 바로 이 칸으로 간다
		_pane.Background = Brushes.Transparent;
		editArea.PreviewMouseDown += (_, _) => FocusPane();
		// 영상 한 개를 여기로 끌어 열 수 있다
		editArea.AllowDrop = true;
		editArea.DragOver += OnOpenDragOver;
		editArea.Drop += OnOpenDrop;

		Content = _pane;
		FitExplorerColumn(_explorer.IsFolded);

		PreviewKeyDown += OnKeys;
		Closing += OnClosing;
		Closed += (_, _) =>
		{
			_waveLoad?.Cancel();
			_viewer.Release();
		};
		// 창 메시지로 제목 표시줄 닫기와 녹화 신호를 받는다
		SourceInitialized += (_, _) =>
			System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle)
				?.AddHook(OnWindowMessage);
		// 녹화가 몰래 시작됐다가 끝나도 목록은 자동으로 다시 맞춘다.
		Activated += (_, _) =>
		{
			FollowRecording();
			// The list is refreshed only when neither recording nor exporting, so no file reads
			// compete with them.
			if (!_recording() && _exporting is null)
				_explorer.RefreshIfChanged();
		};
		// 지금의 녹화 상태에서 시작한다
		_recordingSeen = _recording();

		_explorer.Load(folder);
		ShowTime();
		UpdateButtons();
		Tell(_explorer.Count > 0
			? "영상을 두 번 누르거나 끌어 놓으면 열립니다 · " + Hints()
			: "아직 녹화한 영상이 없습니다");
	}

	// ---- 표시 -----------------------------------------------------

	private string Hints() => $"자르기 {KeyText("edit.split")} · 클립 빼기 {KeyText("edit.delete")}(틈을 남김) "
		+ $"· 끝을 끌어 다듬기 · 반복 구간 {KeyText("edit.selectionStart")} {KeyText("edit.selectionEnd")} "
		+ $"· 내보낼 구간 {KeyText("edit.in")} {KeyText("edit.out")} · 되돌리기 {KeyText("edit.undo")}";
	private static UIElement Gap(double width) => new Border { Width = width };

	private static Path MarkGlyph(string icon)
	{
		var glyph = new Path
		{
			Width = 14, Height = 16, Stretch = Stretch.Uniform, StrokeThickness = 1,
			Data = Find(icon) as Geometry
		};
		if (Find("Icon") is Style style) glyph.Style = style;
		glyph.SetBinding(Shape.FillProperty,
			new System.Windows.Data.Binding("Stroke") { RelativeSource = System.Windows.Data.RelativeSource.Self });
		return glyph;
	}

	private static Path Glyph(string? data, bool fill = false)
	{
		var glyph = new Path { Width = 14, Height = 14, Stretch = Stretch.Uniform };
		if (Find("Icon") is Style style) glyph.Style = style;
		if (data is not null) glyph.Data = Geometry.Parse(data);
		if (fill) glyph.Fill = Brushes.White;
		return glyph;
	}

	private Button Transport(Path glyph, string tip, string? key, Action act)
	{
		var tooltip = key is null ? tip : tip + " (" + KeyText(key) + ")";
		var button = new Button
		{
			Content = glyph, Width = 30, Height = 30, Focusable = false,
			ToolTip = tooltip,
		};
		if (Find("ToolIconButton") is Style style) button.Style = style;
		AutomationProperties.SetName(button, tip);
		button.Click += (_, _) => act();
		return button;
	}

	private static Button Command(string label, string? key, string icon, Action act)
	{
		// 도구 모음 글리프 규격을 따른다
		var glyph = new Path
		{
			Width = 13, Height = 13, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 6, 0),
			Data = Find(icon) as Geometry
		};
		if (Find("Icon") is Style iconStyle) glyph.Style = iconStyle;
		var stack = new StackPanel { Orientation = Orientation.Horizontal };
		stack.Children.Add(glyph);
		stack.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 12 });
		var button = new Button
		{
			Content = stack, Padding = new Thickness(9, 4, 10, 4), Margin = new Thickness(0, 0, 4, 0),
			Focusable = false, ToolTip = string.IsNullOrEmpty(key) ? label : label + " (" + key + ")"
		};
		if (Find("ToolTextButton") is Style style) button.Style = style;
		AutomationProperties.SetName(button, label);
		button.Click += (_, _) => act();
		return button;
	}

	// ---- 목록 · 상태 ----------------------------------------------

	/// <summary>목록 칸 폭을 접힘 상태에 맞춘다.</summary>
	private void FitExplorerColumn(bool folded)
	{
		_explorerColumn.Width = new GridLength(folded ? 40 : _explorer.Look.PanelWidth);
	}

	/// <summary>목록 칸.</summary>
	public ZendevanExplorer Explorer => _explorer;
	/// <summary>미리보기 칸.</summary>
	public ZendevanViewer Viewer => _viewer;
	/// <summary>타임라인 칸.</summary>
	public ZendevanTimeline Timeline => _timeline;
	/// <summary>열린 영상의 편집 세션.</summary>
	public EditSession? Session => _edit;
	/// <summary>상태 줄의 글.</summary>
	public string StatusText => _status.Text;
	/// <summary>내보내기가 도는 동안 true.</summary>
	public bool IsExporting => _exporting is not null;
	/// <summary>구간 반복 재생.</summary>
	public bool Loop { get => _loop.IsChecked == true; set => _loop.IsChecked = value; }
	/// <summary>반복 구간 안에서 재생한다.</summary>
	public bool SelectionLoop { get => _selectionLoop.IsChecked == true; set => _selectionLoop.IsChecked = value; }
	/// <summary>지금 열린 영상. 열린 것이 없으면 null.</summary>
	public string? OpenPath => _edit?.FirstVideo;

	public event EventHandler<ZendevanExplorerLook>? LookChanged;

	/// <summary>내보내지 않은 편집을 버릴지 묻는다. 버려도 되면 true.</summary>
	public Func<bool> ConfirmDiscard { get; set; }

	/// <summary>ZENDEVAN 말고 받아 줄 수 있는 도구가 하나라도 있으면 true.</summary>
	public static bool CanSend => ToolTable.All.Any(t => t.Send is not null
		&& !string.Equals(t.Id, "zendevan", StringComparison.OrdinalIgnoreCase) && ToolTable.Available(t.Id));

	/// <summary>
	/// 경로가 열린 영상이거나 그것을 담은 폴더인지 알려 준다.
	/// 열린 파일을 지우거나 옮기면 세션이 가리키는 파일이 끊긴다.
	/// </summary>
	private bool Holds(string path)
	{
		var open = OpenPath;
		if (open is null) return false;
		var full = System.IO.Path.GetFullPath(path);
		return string.Equals(open, full, StringComparison.OrdinalIgnoreCase)
			|| (Directory.Exists(full) && MediaFolders.IsInside(full, open));
	}

	/// <summary>목록의 지우기·옮기기가 파일을 치우기 전에 묻는다. 흘려보내면 true.</summary>
	private bool LetGo(string path)
	{
		if (!Holds(path)) return true;
		if (_exporting is not null)
		{
			Tell("내보내는 중입니다 · 끝난 뒤에 지우거나 옮기세요");
			return false;
		}
		if (!AskDiscard()) return false;
		// 열린 영상을 닫아 파일을 놓는다
		Attach(null);
		return true;
	}

	/// <summary>녹화 상태가 바뀔 때 부른다. 녹화가 끝났으면 새 녹화를 목록에 보인다.</summary>
	public void SetRecording(bool recording, string? newRecording = null)
	{
		_recordingSeen = recording;
		// The preview stays held while either recording or an export runs; ending one does not
		// release it if the other is still going.
		_viewer.Hold(recording || _exporting is not null);
		if (recording)
		{
			_explorer.CancelThumbs();
			// 편집 세션 웨이브폼도 놓는다.
			_waveLoad?.Cancel();
			// 녹화와 겹치지 않게 내보내기를 멈춘다
			var undone = new List<string>();
			var exporting = _exporting;
			if (exporting is not null) { exporting.Cancel(); undone.Add("내보내기"); }
			// 파일 복사·옮기기도 멈춘다.
			if (_explorer.CancelTransfers()) undone.Add("파일 복사 · 옮기기");
			Tell(undone.Count > 0
				? "녹화가 시작되어 " + string.Join(" · ", undone) + "를 멈췄습니다 · 녹화가 끝나면 다시 하세요"
				: "녹화 중입니다 · 미리보기를 멈췄습니다 · 녹화가 끝나면 다시 풉니다");
		}
		else
		{
			_explorer.Reload(newRecording);
			if (newRecording is not null)
				Tell("새 녹화 · " + System.IO.Path.GetFileName(newRecording) + " · 두 번 누르면 열립니다");
		}
		UpdateButtons();
	}

	/// <summary>녹화 상태를 다시 본다. 열린 창이 상태가 바뀐 것을 놓치지 않게 한다.</summary>
	private void FollowRecording()
	{
		var now = _recording();
		// SetRecording runs only on a change, so repeated signals or activations do not restart
		// its work.
		if (now != _recordingSeen) SetRecording(now);
	}

	/// <summary>
	/// 목록을 다시 읽는다. 폴더를 주지 않으면 지금 폴더를 다시 읽는다.
	/// </summary>
	public void Refresh(string? folder = null, string? select = null)
	{
		_explorer.Load(folder ?? _explorer.Root, select);
	}

	/// <summary>
	/// 목록에서 저장 폴더를 바꾼다. 녹화 중에는 바꾸지 않고, 설정에 쓰지 못하면 false 를 돌려준다.
	/// </summary>
	private bool ChangeRoot(string folder)
	{
		if (_recording()) { Tell("녹화 중에는 저장 폴더를 바꾸지 않습니다"); return false; }
		// Without common settings there is nothing to save, and the change is allowed.
		if (_common is null) return true;
		try { _common.SetOutputDirectory(folder); return true; }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{ Tell("저장 폴더를 바꾸지 못했습니다 · " + ex.Message); return false; }
	}

	// ---- 열기 -----------------------------------------------------

	/// <summary>영상을 연다. 살펴보는 동안 녹화가 시작되거나 다른 열기가 시작되면 연 자리를 버린다.</summary>
	public async Task<bool> OpenAsync(string path)
	{
		if (_recording()) { Tell("녹화 중에는 열지 않습니다 · 녹화를 버벅이게 하지 않으려고 막아 둡니다"); return false; }
		if (_exporting is not null) { Tell("내보내는 중입니다 · 끝난 뒤에 여세요"); return false; }
		// Opening the file already open does nothing but focus the pane, and does not ask to
		// discard.
		if (string.Equals(OpenPath, System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
		{ FocusPane(); return true; }
		if (!AskDiscard()) return false;
		// Each open bumps the version; after the await, a result whose version is no longer
		// current belongs to an older open and is dropped, so only the latest open attaches.
		var version = ++_loadVersion;
		Tell("여는 중… " + System.IO.Path.GetFileName(path));
		try
		{
			var probe = await MediaTools.ProbeSourceAsync(path);
			if (version != _loadVersion) return false;
			// Recording may have started during the probe, so it is checked again after the await.
			if (_recording()) { Tell("녹화가 시작되어 열지 않았습니다 · 녹화가 끝나면 다시 여세요"); return false; }
			// A NaN, infinite, zero or negative duration counts as unreadable and goes to the
			// catch below as an IOException.
			if (!double.IsFinite(probe.Duration) || probe.Duration <= 0)
				throw new IOException("유효한 영상 길이가 없습니다.");
			// A source without a stored profile but with video gets a default profile whose frame
			// rate is the probed rate rounded, at least 1; for example 29.97 becomes 30 and 0.4
			// becomes 1. A source with no video gets no profile.
			var profile = probe.Profile ?? (probe.HasVideo
				? RecordingOptions.Defaults with { Fps = Math.Max(1, (int)Math.Round(probe.FrameRate.Value)) }
				: null);
			var edit = EditSession.FromVideo(path, probe, null, null, profile, null);
			Attach(edit);
			_timeline.Fit();
			_explorer.Select(path);
			LoadWave(path);
			FocusPane();
			Tell(System.IO.Path.GetFileName(path) + " · 클립을 끌어 옮기기 · " + Hints());
			return true;
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException
			or Win32Exception or FormatException or JsonException)
		{
			Tell("열지 못했습니다 · " + ex.Message);
			return false;
		}
	}

	private void LoadWave(string path)
	{
		// Any earlier waveform load is cancelled first, so a slow load for a previous file cannot
		// attach late.
		_waveLoad?.Cancel();
		_timeline.Wave = null;
		var cancel = _waveLoad = new CancellationTokenSource();
		// 파형은 스레드 풀에서 읽고, 그 영상이 아직 열려 있을 때만 붙인다.
		_ = Task.Run(async () =>
		{
			try
			{
				var wave = await AudioWaveform.LoadAsync(path, cancel.Token);
				await Dispatcher.InvokeAsync(() =>
				{
					// The wave is attached only if it was not cancelled and the same file is still
					// open; the path comparison ignores case, like OpenPath elsewhere.
					if (!cancel.IsCancellationRequested
						&& string.Equals(OpenPath, System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
						_timeline.Wave = wave;
				});
			}
			catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidOperationException
				or UnauthorizedAccessException or Win32Exception) { /* 파형만 없이 간다 */ }
		});
	}

	/// <summary>
	/// 편집 세션을 창에 붙인다. null 이면 열린 영상을 닫는다.
	/// </summary>
	private void Attach(EditSession? edit)
	{
		// The old session is unhooked before the new one is hooked, so a closed session's changes
		// never reach the timeline or viewer.
		if (_edit is not null) _edit.Changed -= OnChanged;
		_edit = edit;
		if (edit is not null) edit.Changed += OnChanged;
		// Clip ids from the previous project would be stale, so the pick is cleared.
		_timeline.Pick(null);
		_timeline.Project = edit?.Project;
		if (edit is null)
		{
			_waveLoad?.Cancel();
			_timeline.Wave = null;
		}
		// 녹화·내보내기 중에는 미리보기를 붙잡아 둔다.
		_viewer.Hold(_recording() || _exporting is not null);
		_viewer.SetProject(edit?.Project);
		ShowTime();
		UpdateButtons();
	}

	private void OnChanged(object? sender, ProjectChange change)
	{
		_timeline.Project = change.After;
		_viewer.SetProject(change.After);
		ShowTime();
		UpdateButtons();
	}

	/// <summary>내보내지 않은 편집을 버릴지 묻는다. 흘려보내면 true.</summary>
	private bool AskDiscard()
	{
		if (_edit is null || !_edit.IsDirty) return true;
		// A project that was exported unchanged is already on disk, so closing it does not ask;
		// any edit after export makes a new Project and the question comes back.
		if (ReferenceEquals(_edit.Project, _exported)) return true;
		return ConfirmDiscard();
	}
	// ---- 목록 포커스 · 구간 선택 ----------------------------------

	/// <summary>키보드 초점을 편집 칸에 둔다.</summary>
	public void FocusPane()
	{
		FocusManager.SetFocusedElement(this, _pane);
		if (IsActive) Keyboard.Focus(_pane);
	}

	/// <summary>목록에 초점이 있는지. 글자 단축키가 목록의 글 입력을 가로막지 않게 쓴다.</summary>
	public bool ListHasFocus
	{
		get
		{
			return FocusManager.GetFocusedElement(this) is DependencyObject f
				&& (ReferenceEquals(f, _explorer) || _explorer.IsAncestorOf(f));
		}
	}

	/// <summary>
	/// 재생할 구간. "선택 범위 안에서 재생"을 켜고 반복 구간이 있으면 그 안(영상 길이까지)에서,
	/// 아니면 내보낼 구간(In/Out)이 있으면 그 구간, 없으면 전체를 돈다.
	/// </summary>
	public (long From, long To) PlayRange
	{
		get
		{
			if (_edit?.Project is not { } p) return (0, _viewer.Length);
			// The loop range is clamped to the video length; if it starts past the end, From
			// equals To and Play reports it instead of playing.
			if (SelectionLoop && ProjectQueries.LoopRange(p) is { } loop)
			{
				// 반복 구간은 영상 길이 안으로 자른다.
				var vmax = _viewer.Length;
				return (Math.Min(loop.Start, vmax), Math.Min(loop.End, vmax));
			}
			// With neither In nor Out set the whole video plays; with either one set, MarkedRange
			// decides the missing end.
			return p.Marks.In is null && p.Marks.Out is null
				? (0, _viewer.Length) : ProjectQueries.MarkedRange(p);
		}
	}

	/// <summary>재생 구간을 재생한다.</summary>
	public void Play()
	{
		var (from, to) = PlayRange;
		if (to <= from)
		{
			Tell("반복 구간이 영상 끝 뒤에 있습니다 · 구간을 다시 찍거나 '선택 범위 안에서 재생' 을 끄세요");
			return;
		}
		_viewer.Play(from, to, Loop);
	}

	/// <summary>
	/// 재생 줄·재생 단축키가 쓰는 진입점 — 도는 중이면 멈추고, 아니면 재생한다.
	/// </summary>
	public void TogglePlay()
	{
		if (_viewer.IsPlaying) _viewer.Pause();
		else Play();
	}

	/// <summary>도는 중이면 새 구간으로 다시 돌린다. 멈춰 있으면 아무것도 시작하지 않는다.</summary>
	private void Replay()
	{
		if (!_viewer.IsPlaying) return;
		_viewer.Pause();
		Play();
	}

	/// <summary>재생 위치를 반복 구간 시작점으로 한다. 반복이 이미 도는 중이면 새 구간으로 다시 돌린다.</summary>
	public bool SetSelectionStart()
	{
		if (_edit?.Project is not { })
			return false;
		var frame = _viewer.Position;
		// The existing loop end is kept only if it lies after the new start; otherwise the end is
		// cleared so the range never runs backwards.
		if (!Run(new SetLoopRange(frame, _edit.Project.Marks.LoopOut is { } loopOut && loopOut > frame ? loopOut : null)))
			return false;
		Tell($"반복 구간 시작 {Clock(frame)} · 끝 {KeyText("edit.selectionEnd")} · {LoopHint()}");
		if (SelectionLoop) Replay();
		return true;
	}

	/// <summary>재생 위치를 반복 구간 끝점으로 한다. 반복이 이미 도는 중이면 새 구간으로 다시 돌린다.</summary>
	public bool SetSelectionEnd()
	{
		if (_edit?.Project is not { })
			return false;
		var frame = _viewer.Position;
		// The existing loop start is kept only if it lies before the new end.
		if (!Run(new SetLoopRange(_edit.Project.Marks.LoopIn is { } loopIn && loopIn < frame ? loopIn : null, frame)))
			return false;
		Tell($"반복 구간 끝 {Clock(frame)} · {LoopHint()}");
		if (SelectionLoop) Replay();
		return true;
	}

	/// <summary>반복 구간이 재생에 쓰이는지 알린다.</summary>
	private string LoopHint() => SelectionLoop
		? "재생이 이 안에서만 돕니다"
		: "'선택 범위 안에서 재생' 을 켜면 이 안에서만 돕니다";

	/// <summary>반복 구간을 지운다(전체 재생).</summary>
	public bool ClearSelectionRange()
	{
		if (_edit?.Project is not { } project || project.Marks.LoopIn is null && project.Marks.LoopOut is null)
			return false;
		if (!Run(new SetLoopRange(null, null)))
			return false;
		Tell("반복 구간을 지웠습니다");
		if (SelectionLoop) Replay();
		return true;
	}

	/// <summary>앞·다음 편집점으로 건너뛴다. 편집점은 클립의 처음과 끝 · In · Out 이다. 재생 중이면 멈춘다.</summary>
	public void JumpEdit(int direction)
	{
		if (_edit?.Project is not { } project)
			return;
		// 0 and the video length are always edit points, so jumping has a stop at each end even
		// with no clips or marks.
		var points = new SortedSet<long> { 0, _viewer.Length };
		foreach (var track in project.Tracks)
			foreach (var clip in track.Clips)
			{ points.Add(clip.Start); points.Add(clip.End); }
		if (project.Marks.In is { } markIn) points.Add(markIn);
		if (project.Marks.Out is { } markOut) points.Add(markOut);
		long at = _viewer.Position;
		// With nothing before or after the playhead, the jump goes to 0 or to the length.
		long target = direction < 0
			? points.Where(p => p < at).DefaultIfEmpty(0).Max()
			: points.Where(p => p > at).DefaultIfEmpty(_viewer.Length).Min();
		if (_viewer.IsPlaying) _viewer.Pause();
		_viewer.Seek(target);
	}

	// ---- 구간 선택 -------------------------------------------------

	/// <summary>이 점부터 — 내보낼 구간의 시작.</summary>
	public bool SetIn()
	{
		if (_edit?.Project is not { } project)
			return false;
		var frame = _viewer.Position;
		// An Out at or before the new In is dropped rather than kept, so In stays before Out.
		if (!Run(new SetMarks(frame, project.Marks.Out is { } markOut && markOut > frame ? markOut : null)))
			return false;
		Tell($"구간 시작 {Clock(frame)} · 끝 {KeyText("edit.out")} · 재생 · 내보내기가 이 구간만 합니다");
		return true;
	}
	/// <summary>여기까지 — 내보낼 구간의 끝.</summary>
	public bool SetOut()
	{
		if (_edit?.Project is not { } project)
			return false;
		// Out is set one frame past the playhead so the frame under it is included, capped at the
		// length; for example at frame 99 of 100, Out becomes 100.
		var frame = Math.Min(_viewer.Length, _viewer.Position + 1);
		if (!Run(new SetMarks(project.Marks.In is { } markIn && markIn < frame ? markIn : null, frame)))
			return false;
		Tell($"구간 끝 {Clock(frame)} · 재생 · 내보내기가 이 구간만 합니다 · 반복을 켜면 되풀이합니다");
		return true;
	}

	/// <summary>구간을 지운다 — 전체를 내보낸다.</summary>
	public bool ClearMarks()
	{
		if (_edit?.Project is not { } project || project.Marks.In is null && project.Marks.Out is null)
			return false;
		if (!Run(new SetMarks(null, null)))
			return false;
		Tell("내보낼 구간을 지웠습니다 · 전체를 재생 · 내보냅니다");
		return true;
	}

	/// <summary>
	/// 옮기기 막대를 타임라인이 보이는 범위에 맞춘다.
	/// </summary>
	private void SyncTimelineBar()
	{
		var (start, viewport, length) = _timeline.View;
		_timelineBar.Maximum = Math.Max(0, length - viewport);
		_timelineBar.ViewportSize = Math.Max(1, viewport);
		_timelineBar.LargeChange = Math.Max(1, viewport * 0.9);
		_timelineBar.Value = Math.Clamp(start, 0, _timelineBar.Maximum);
		// The bar turns off when the view holds almost the whole length, allowing half a unit for
		// rounding.
		_timelineBar.IsEnabled = length - viewport > 0.5;
	}

	private string Clock(long frame) => ZendevanViewer.Clock(_viewer.Rate.ToSeconds(frame));
	/// <summary>재생 줄의 시간 칸.</summary>
	private void ShowTime() => _time.Text = Clock(_viewer.Position) + " / " + Clock(_viewer.Length);

	/// <summary>재생 버튼 글리프를 재생 / 멈춤으로 바꾼다.</summary>
	private void ShowPlayGlyph()
	{
		var playing = _viewer.IsPlaying;
		_playGlyph.Data = Find(playing ? "Icon.Pause" : "Icon.Play") as Geometry;
		_playGlyph.Fill = playing ? null : Brushes.White;
		_playGlyph.Stroke = playing ? Brushes.White : null;
		_playGlyph.StrokeThickness = playing ? 2.4 : 0;
	}

	// ---- 편집 ------------------------------------------------------

	/// <summary>
	/// 세션 명령을 실행한다. 거부되면 그 까닭을 상태 줄에 알린다.
	/// </summary>
	private bool Run(EditCommand command)
	{
		if (_edit is not { } edit) return false;
		var refusal = edit.Do(command).Refusal;
		if (refusal is not null) { Tell(refusal); return false; }
		return true;
	}

	/// <summary>재생헤드 자리에서 쪼갠다.</summary>
	public bool Split()
	{
		if (_edit is not { } edit) return false;
		var at = _viewer.Position;
		// Only clips that start before the playhead are split; a clip starting exactly at it would
		// give an empty left part.
		var clips = ProjectQueries.ClipsAt(edit.Project, at, false).Where(x => x.Clip.Start < at).Select(x => x.Clip.Id).ToList();
		// 그 자리의 클립 모두를 자른다 — 고른 것이 그 자리에 있으면 그것만 자른다.
		var picked = clips.Where(id => _timeline.Picked.Contains(id)).ToList();
		// If any picked clip is under the playhead only picked clips are cut; otherwise every clip
		// there is cut.
		var targets = picked.Count > 0 ? picked : clips;
		if (targets.Count == 0)
		{
			Tell("재생헤드가 클립 안에 있지 않습니다 · 타임라인에서 재생헤드를 옮기세요");
			return false;
		}
		if (!Run(new SplitClips(targets, at, true)))
			return false;
		Tell(Clock(at) + $" 에서 클립을 잘랐습니다 · 뺄 클립을 누르고 {KeyText("edit.delete")}(틈을 남깁니다 · 뒤 클립은 제자리)");
		return true;
	}

	/// <summary>
	/// 고른 클립을 뺀다 — 이어 붙이지 않고 틈을 남긴다. 고른 것이 없으면 재생헤드 밑의 영상 클립.
	/// </summary>
	public bool DeleteClip()
	{
		if (_edit is not { } edit) return false;
		var picked = _timeline.Picked.ToList();
		// With nothing picked, the clip under the playhead on the first video track is removed;
		// audio tracks are not searched here.
		if (picked.Count == 0 && ProjectQueries.FirstTrack(edit.Project, TrackKind.Video) is { } videoTrack
			&& videoTrack.Clips.FirstOrDefault(c => c.Start <= _viewer.Position && _viewer.Position < c.End) is { } atHead)
			picked.Add(atHead.Id);
		if (picked.Count == 0)
		{
			Tell("뺄 클립을 타임라인에서 누르세요");
			return false;
		}
		if (!Run(new DeleteClips(picked, false, true)))
			return false;
		_timeline.Pick(null);
		Tell($"클립을 뺐습니다 · 틈이 남았습니다(뒤 클립은 제자리 · 끌어서 붙이세요) · 되돌리기 {KeyText("edit.undo")}");
		return true;
	}

	/// <summary>소리만 뺀다 — 영상은 그대로 둔다.</summary>
	public bool DeleteAudioOnly()
	{
		if (_edit is not { } edit) return false;
		var ids = AudioTargets(edit.Project);
		if (ids.Count == 0)
		{
			Tell("뺄 소리 클립이 없습니다 · 타임라인에서 클립을 누르세요");
			return false;
		}
		if (!Run(new DeleteClips(ids, false, false)))
			return false;
		_timeline.Pick(null);
		Tell($"소리만 뺐습니다 · 영상은 그대로입니다 · 되돌리기 {KeyText("edit.undo")}");
		return true;
	}

	/// <summary>
	/// 소리만 뺄 클립 — 고른 것과 그에 연동된 것 가운데 소리 클립. 고른 것이 없으면 재생헤드 밑의 소리 클립.
	/// </summary>
	private List<string> AudioTargets(Project project)
	{
		var ids = _timeline.Picked.ToList();
		if (ids.Count == 0)
		{
			if (ProjectQueries.FirstTrack(project, TrackKind.Audio) is not { } track
				|| track.Clips.FirstOrDefault(c => c.Start <= _viewer.Position && _viewer.Position < c.End) is not { } atHead)
				return new List<string>();
			return new List<string> { atHead.Id };
		}
		// Linked clips are added before filtering, so picking a video clip still finds its linked
		// audio.
		return ProjectQueries.WithLinked(project, ids)
			.Where(id => ProjectQueries.FindClip(project, id) is AudioClip).ToList();
	}

	/// <summary>
	/// 클립의 앞이나 끝을 다듬는다. 이웃 클립에 닿거나 원본 끝이라 바뀌지 않으면 그렇다고 알린다.
	/// </summary>
	public bool TrimClip(string id, ClipEdge edge, long frame)
	{
		if (_edit is null) return false;
		var before = _edit.Project;
		if (!Run(new TrimClip(id, edge, frame, false, true)))
			return false;
		var verb = edge == ClipEdge.Head ? "앞" : "끝";
		// 바뀌지 않았으면 바뀌었다 말하지 않는다.
		if (ReferenceEquals(before, _edit.Project)
			|| ProjectQueries.FindClip(_edit.Project, id) is not { } clip)
		{
			Tell($"클립 {verb}을 더 다듬을 수 없습니다 · 원본 "
				+ $"{(edge == ClipEdge.Head ? "처음" : "끝")} · 이웃 클립에 닿았습니다");
			return false;
		}
		Tell($"클립 {verb}을 다듬었습니다 · {Clock(edge == ClipEdge.Head ? clip.Start : clip.End)} · 되돌리기 {KeyText("edit.undo")}");
		return true;
	}

	/// <summary>
	/// 고른 클립을 옮긴다.
	/// </summary>
	public bool MoveClips(IReadOnlyList<string> ids, long delta)
	{
		// An empty list or a zero move is not sent to the session, so it adds no undo step.
		if (_edit is null || ids.Count == 0 || delta == 0)
			return false;
		if (!Run(new MoveClips(ids, delta, 0, true)))
			return false;
		Tell($"클립을 옮겼습니다 · {(delta > 0 ? "뒤로" : "앞으로")} {_viewer.Rate.ToSeconds(Math.Abs(delta)):0.00}초 · 되돌리기 {KeyText("edit.undo")}");
		return true;
	}

	/// <summary>편집을 되돌린다. 되돌릴 것이 없으면 false.</summary>
	public bool Undo()
	{
		var edit = _edit;
		if (edit is not { CanUndo: true })
			return false;
		// The label is read before Undo, because afterwards it names the next step.
		var label = edit.UndoLabel;
		if (!edit.Undo()) return false;
		Tell("되돌렸습니다 · " + label);
		return true;
	}

	/// <summary>되돌린 것을 다시 한다.</summary>
	public bool Redo()
	{
		var edit = _edit;
		if (edit is not { CanRedo: true })
			return false;
		var label = edit.RedoLabel;
		if (!edit.Redo()) return false;
		Tell("다시 했습니다 · " + label);
		return true;
	}

	/// <summary>
	/// 내보낼 파일. 목록 폴더에 쓸 다음 잘림 파일 이름이다.
	/// </summary>
	public string? NextOutput()
	{
		var source = _edit?.FirstVideo;
		return source is null ? null : ExportFlow.NextTrimPath(source, _explorer.Root, false, ".mp4");
	}

	/// <summary>편집 세션 상태로 내보내기 요청을 만든다.</summary>
	public static ProjectExportRequest RequestFor(Project project, string output)
	{
		// 구간(In/Out)이 걸려 있으면 그 구간을 내보내고, 없으면 전체를 내보낸다.
		var (from, to) = project.Marks.In is not null || project.Marks.Out is not null
			? ProjectQueries.MarkedRange(project)
			: ProjectQueries.ExportRange(project, true);
		return new ProjectExportRequest(project, from, to, output, false, null, false,
			new TimecodeOptions(false, TimecodeFont.Monospace, "Consolas", 34,
				TimecodePlace.BottomRight, TimecodeRate.Full, 30,
				"#FFFFFF", 100, true, true),
			null, null);
	}

	/// <summary>열린 영상을 내보낸다. 이미 도는 중이면 멈춘다.</summary>
	public async Task<ExportOutcome?> ExportAsync()
	{
		// Calling export while one runs cancels it instead of starting a second one.
		if (_exporting is { } running)
		{
			running.Cancel();
			Tell("내보내기를 멈추는 중…");
			return null;
		}
		if (_edit is not { } edit)
		{
			Tell("먼저 목록에서 영상을 여세요");
			return null;
		}
		if (_recording())
		{
			Tell("녹화 중에는 내보내지 않습니다 · 녹화가 끝난 뒤에 내보내세요");
			return null;
		}
		// 열린 폴더의 다음 잘림 번호, 덮어쓰려는 것은 피한다
		string output;
		try { output = NextOutput() ?? throw new IOException("열린 영상이 없습니다"); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
		{ Tell("내보내지 못했습니다 · " + ex.Message); return null; }
		var request = RequestFor(edit.Project, output);
		// An empty or backwards range is refused before the export starts, so no file is made.
		if (request.To <= request.From)
		{
			Tell("내보낼 구간이 비었습니다 · 구간을 다시 찍으세요");
			return null;
		}
		// 내보내는 동안 미리보기를 붙잡아 둔다
		_exporting = new CancellationTokenSource();
		_viewer.Hold(true);
		UpdateButtons();
		var cancel = _exporting;
		var doing = "내보내는 중…";
		var progress = new Progress<double>(done =>
		{
			_ = Dispatcher.BeginInvoke(new Action(() =>
			{
				// A progress report that arrives after the export ended, or belongs to an older
				// export, is ignored, so it cannot overwrite the final status.
				if (ReferenceEquals(_exporting, cancel)) _status.Text = $"{doing} {done * 100:0}%";
			}));
		});
		ExportOutcome outcome;
		try
		{
			outcome = await ExportFlow.RunAsync(this, request, text => Tell(doing = text), progress, cancel.Token,
				() => _common?.SetSaveSpeeds(SaveSpeed.Snapshot()));
			// 디스크에 쓴 프로젝트는 닫을 때 버릴지 묻지 않는다.
			if (outcome.Output is not null) _exported = request.Project;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
		{
			CrashGuard.Log("zendevan-export", ex);
			outcome = new ExportOutcome(null, "내보내지 못했습니다 · " + ex.Message);
		}
		finally
		{
			// Clearing _exporting here, before CloseIfAsked, lets the posted close pass OnClosing.
			_exporting = null; cancel.Dispose();
			// 내보내기가 끝나면 녹화 여부로 미리보기 붙잡기를 되돌린다
			_viewer.Hold(_recording());
			UpdateButtons();
		}
		if (outcome.Output is { } written && File.Exists(written))
			// 목록을 다시 읽어 새 파일을 보인다
			_explorer.Reload(OpenPath);
		Tell(outcome.Status);
		CloseIfAsked();
		return outcome;
	}

	// ---- 보내기 · 끌어 열기 -----------------------------------------

	/// <summary>고른 파일을 다른 도구로 보낸다.</summary>
	public void SendTo(string id, IReadOnlyList<string> paths)
	{
		_ = SendToAsync(id, paths);
	}

	private async Task SendToAsync(string id, IReadOnlyList<string> paths)
	{
		if (_recording())
		{
			Tell("녹화 중에는 보내지 않습니다 · 녹화가 끝난 뒤에");
			return;
		}
		var tool = ToolTable.Find(id);
		if (tool is null || !ToolTable.Available(id)) return;
		var split = ToolSend.Split(id, paths);
		if (split.Accepted.Count == 0)
		{
			Tell("고른 것 가운데 " + tool.Label + " 가 받는 것이 없습니다");
			return;
		}
		if (await ToolLauncher.OpenAsync(id, ToolMessage.Send(split.Accepted), null))
			Tell(ToolSend.SentNote(tool, split));
		else
			Tell(ToolOpen.Failed(id));
	}

	/// <summary>보내기 단추 위에 보낼 곳 메뉴를 띄운다. 목록에서 고른 것이 없으면 열린 영상을 보낸다.</summary>
	private void ShowSendMenu()
	{
		IReadOnlyList<string> paths = _explorer.SelectedPaths.Count > 0
			? _explorer.SelectedPaths
			: OpenPath is { } open ? new[] { open } : Array.Empty<string>();
		if (paths.Count == 0) return;
		var source = AxToolbar.SendMenuFor(paths, "zendevan", id => SendTo(id, paths), _recording());
		var menu = new ContextMenu { PlacementTarget = _send, Placement = PlacementMode.Top };
		// The items are copied to a list before moving them, because an item cannot have two
		// parents and the source collection changes during the loop.
		foreach (var item in source.Items.OfType<object>().ToList())
		{
			source.Items.Remove(item);
			menu.Items.Add(item);
		}
		if (menu.Items.Count > 0) menu.IsOpen = true;
	}

	/// <summary>끌어 놓은 것 가운데 첫 영상 파일. 없으면 null.</summary>
	public static string? DroppedVideo(IDataObject data)
	{
		string[]? paths = null;
		try
		{
			// The program's own path format is read first, with the file drop list as the
			// fallback.
			if (data.GetDataPresent("AX.Zendevan.Paths"))
				paths = data.GetData("AX.Zendevan.Paths") as string[];
			if (paths is null && data.GetDataPresent(DataFormats.FileDrop))
				paths = data.GetData(DataFormats.FileDrop) as string[];
		}
		catch (COMException)
		{
			return null;
		}
		return paths?.FirstOrDefault(p => MediaFolders.IsVideo(p) && File.Exists(p));
	}

	private void OnOpenDragOver(object sender, DragEventArgs e)
	{
		e.Effects = !_recording() && _exporting is null && DroppedVideo(e.Data) is not null
			&& e.AllowedEffects.HasFlag(DragDropEffects.Copy)
			? DragDropEffects.Copy : DragDropEffects.None;
		e.Handled = true;
	}

	private void OnOpenDrop(object sender, DragEventArgs e)
	{
		e.Handled = true;
		var path = DroppedVideo(e.Data);
		if (path is null)
		{
			Tell("영상 파일만 끌어 열 수 있습니다");
			return;
		}
		e.Effects = DragDropEffects.Copy;
		// The open is posted, so the drag-and-drop call returns before the file is probed.
		Dispatcher.BeginInvoke(new Func<Task<bool>>(() => OpenAsync(path)));
	}

	// ---- 창 단축키 --------------------------------------------------

	/// <summary>현재 바인딩. 저장값이 없으면 기본값으로 돌아간다.</summary>
	private string KeyText(string id)
		=> _common?.ShortcutFor(id) ?? Shortcuts.Find(id)?.Default ?? "";

	private bool Is(string id, KeyEventArgs e)
		=> ShortcutKey.TryParse(KeyText(id), out var key) && key.Matches(e);

	private void OnKeys(object sender, KeyEventArgs e)
	{
		// Typing in a text box never triggers editor shortcuts.
		if (e.OriginalSource is TextBox) return;
		// Esc 는 타임라인에서 끌고 있던 것을 먼저 놓는다.
		if (e.Key == Key.Escape && Keyboard.Modifiers == ModifierKeys.None
			&& _timeline.CancelGrab()) { e.Handled = true; return; }
		// 목록에 초점이 있으면 보조 키 없는 키와 되돌리기는 목록에 맡긴다.
		if (ListHasFocus && (Keyboard.Modifiers == ModifierKeys.None || Is("edit.undo", e)))
			return;
		if (Is("edit.split", e)) Split();
		else if (Is("edit.delete", e)) DeleteClip();
		else if (Is("edit.undo", e)) Undo();
		else if (Is("edit.redo", e)) Redo();
		else if (Is("edit.export", e)) ExportAsync();
		else if (Is("edit.play", e)) TogglePlay();
		else if (Is("edit.selectionStart", e)) SetSelectionStart();
		else if (Is("edit.selectionEnd", e)) SetSelectionEnd();
		else if (Is("edit.in", e)) SetIn();
		else if (Is("edit.out", e)) SetOut();
		else if (Is("edit.prev", e)) _viewer.Seek(_viewer.Position - 1);
		else if (Is("edit.next", e)) _viewer.Seek(_viewer.Position + 1);
		else if (e.Key == Key.Home && Keyboard.Modifiers == ModifierKeys.None) _viewer.Seek(0);
		else if (e.Key == Key.End && Keyboard.Modifiers == ModifierKeys.None) _viewer.Seek(_viewer.Length);
		else return;
		e.Handled = true;
	}

	/// <summary>상태 줄에 알린다.</summary>
	private void Tell(string text)
	{
		_status.Text = text; _status.ToolTip = text;
	}

	/// <summary>
	/// 창 메시지 — 시스템 메뉴의 닫기와 녹화 상태 신호를 받는다.
	/// </summary>
	private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
	{
		// 제목 표시줄·시스템 메뉴의 닫기는 사람이 닫은 것이다
		if (msg == 0x0112 && (wParam.ToInt64() & 0xFFF0) == 0xF060) _personClose = true;
		else if (msg == ToolSignal.Message)
			Dispatcher.BeginInvoke(new Action(FollowRecording));
		// Returning zero without setting handled lets the window go on processing every message.
		return IntPtr.Zero;
	}
}
