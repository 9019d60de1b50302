/*
 * Draws a two-lane editing timeline (ruler, one video track, one audio track with waveform peaks,
 * and a playhead) and turns mouse input into events such as SeekRequested, MoveRequested and
 * TrimRequested instead of editing the project itself. OnRender rebuilds a frozen DrawingGroup of
 * the ruler, lanes and clips only when _dirty is set or the size changes, then draws the playhead
 * on top, so most Playhead changes skip the rebuild. The view is a zoom _scale in pixels per
 * frame, where 0 means fit-to-width, plus a left frame _offset, and every coordinate passes
 * through X and FrameAtX. A left press picks one grab mode (trim, clip move or seek); mouse moves
 * update that grab, and the release turns it into a request. EndGrab resets all drag state and
 * runs after a grab ends through release, lost capture or CancelGrab.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using AX.Editing;

namespace AX;

/// <summary>
/// 타임라인 — 눈금판, 비디오·오디오 트랙과 파형을 그리고 클립 선택·이동·트림과 탐색을 받는다.
/// 재생 헤드 프레임은 부모가 <see cref="Playhead"/>로 준다.
/// </summary>
public sealed class ZendevanTimeline : FrameworkElement
{
	/// <summary>
	/// The drag in progress. It is set on button down, read by OnMouseMove and the button-up
	/// handlers, and reset to None by EndGrab. Only the middle button enters Pan, and a left press
	/// is ignored while Pan is active.
	/// </summary>
	private enum Grab
	{
		None,
		Seek,
		Clip,
		Trim,
		Pan,
	}

	/// <summary>
	/// Shared brushes and pens, built once through Solid and Stroke and frozen, so the cached
	/// DrawingGroup that holds them can be frozen as well.
	/// </summary>
	private static readonly Brush HeadBack = Solid(0xFF_20_20_20);
	private static readonly Brush HeadText = Solid(0xFF_B4_B4_B4);
	private static readonly Brush RulerBack = Solid(0xFF_1B_1B_1B);
	private static readonly Brush RulerText = Solid(0xFF_8A_8A_8A);
	private static readonly Brush VideoBack = Solid(0xFF_1B_1B_1B);
	private static readonly Brush AudioBack = Solid(0xFF_14_14_14);
	private static readonly Brush Line = Solid(0xFF_26_26_26);
	private static readonly Brush GroupLine = Solid(0xFF_0A_0A_0B);
	private static readonly Brush VideoBody = Solid(0xFF_2F_4E_73);
	private static readonly Brush VideoChosen = Solid(0xFF_3B_62_90);
	private static readonly Brush AudioBody = Solid(0xFF_2E_6B_43);
	private static readonly Brush AudioChosen = Solid(0xFF_38_7F_51);
	private static readonly Brush VideoName = Solid(0xFF_E8_EE_F4);
	private static readonly Brush AudioName = Solid(0xFF_E8_F5_EC);
	private static readonly Brush Head = Solid(0xFF_D6_45_45);
	private static readonly Brush WaveBrush = Solid(0xFF_9F_E3_B4);
	private static readonly Brush MarkBand = Solid(0xCC_2A_7F_C9);
	private static readonly Brush MarkIdle = Solid(0xFF_2A_7F_C9);
	private static readonly Brush MarkShade = Solid(0x5C_00_00_00);
	private static readonly Brush SnapBrush = Solid(0xFF_F2_F2_F2);
	private static readonly Brush GapFill = Solid(0x10_FF_FF_FF);
	private static readonly Pen VideoEdge = Stroke(0xFF_5B_83_B3, 1, null);
	private static readonly Pen AudioEdge = Stroke(0xFF_4E_9E_68, 1, null);
	private static readonly Pen Chosen = Stroke(0xFF_E8_A0_18, 1.5, null);
	/// <summary>
	/// Dashed outline for clips that are in a picked clip's link group but are not picked
	/// themselves.
	/// </summary>
	private static readonly Pen Partner = Stroke(0xFF_E8_A0_18, 1, [2, 2]);
	private static readonly Pen Major = Stroke(0xFF_6A_6A_6A, 1, null);
	private static readonly Pen Minor = Stroke(0xFF_3A_3A_3A, 1, null);
	private static readonly Pen GapEdge = Stroke(0xFF_33_33_33, 1, [3, 3]);
	/// <summary>
	/// Dashed outline drawn where a dragged clip or a trimmed clip would land.
	/// </summary>
	private static readonly Pen Ghost = Stroke(0xE6_FF_FF_FF, 1.2, [3, 2]);
	private static readonly Pen WavePen = Stroke(0xFF_9F_E3_B4, 1, null);
	private static readonly Brush SelectionEdge = Solid(0xFF_E8_A0_18);
	private static readonly Brush SelectionFill = Solid(0x2E_E8_A0_18);

	// 고정 치수 — 모든 경계와 히트 테스트가 이 값에 의존한다.
	public const double HeadWidth = 44;
	public const double RulerHeight = 26;
	public const double VideoHeight = 44;
	/// <summary>
	/// The audio lane starts one pixel below the video lane, leaving room for the divider. The
	/// ruler ends at 26, the video lane at 70 and the audio lane at 127, plus a bottom line, which
	/// gives the 128 that MeasureOverride asks for.
	/// </summary>
	public const double AudioHeight = 56;

	private static readonly Typeface Face = new("Segoe UI");
	/// <summary>
	/// Candidate major tick spacings in seconds. DrawRuler takes the first one that is at least 80
	/// pixels wide and falls back to the last.
	/// </summary>
	private static readonly double[] Steps =
	[
		0.04, 0.1, 0.2, 0.5, 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 1200, 1800, 3600,
	];
	/// <summary>
	/// These are pixel thresholds: the snap radius, the travel before a press becomes a drag, the
	/// mark handle width, the distance from a clip edge at which a trim can start, and the
	/// narrowest clip whose edges can be trimmed.
	/// </summary>
	private const double SnapPixels = 8.0;
	private const double DragStart = 4.0;
	private const double MarkHandle = 7.0;
	private const double EdgeGrab = 6.0;
	private const double EdgeMinWidth = 18.0;

	private Project? _project;
	private long _playhead;
	private Waveform? _wave;
	/// <summary>
	/// Pixels per frame when zoomed. A value of 0 means fit mode, where Scale uses FitScale and the
	/// offset is held at 0.
	/// </summary>
	private double _scale;
	/// <summary>
	/// The frame at the left edge of the lanes. It is a double, so a zoom anchor can leave it
	/// between frames.
	/// </summary>
	private double _offset;
	private Grab _grab = Grab.None;
	/// <summary>
	/// _down is the press point checked against DragStart. _moving turns true once that travel is
	/// exceeded. _delta is the snapped move in frames, and _snapAt is the frame of the snap line
	/// drawn in the cached layer.
	/// </summary>
	private Point _down;
	private bool _moving;
	private long _delta;
	private long? _snapAt;
	/// <summary>
	/// Trim state: the clip id and edge, the current target frame, the edge's frame at press time
	/// (a release there raises no trim), the playhead at press time used as a snap target, and the
	/// previewed project drawn as ghosts.
	/// </summary>
	private string? _trimId;
	private ClipEdge _trimEdge;
	private long _trimFrame;
	private long _trimFrom;
	private long _trimPlayhead;
	private Project? _trimPreview;
	/// <summary>
	/// The pan start x and the offset at that moment. Moves are computed from this origin rather
	/// than added up step by step.
	/// </summary>
	private double _panX;
	private double _panOffset;
	/// <summary>
	/// Ids of the picked clips, compared ordinally.
	/// </summary>
	private readonly HashSet<string> _picked = new(StringComparer.Ordinal);

	// 정적 레이어(눈금판·트랙 윤곽·파형)는 DrawingGroup으로 캐시한다.<br/>
	// 이벤트마다 다시 그리지 않도록 명시 무효화로만 갱신한다.
	private DrawingGroup? _static;
	/// <summary>
	/// The size the cache was built for. A resize rebuilds the cache even when it is not dirty.
	/// </summary>
	private Size _staticSize;
	private bool _dirty = true;

	public ZendevanTimeline()
	{
		// 마우스가 Tab 순서에 끼면 전환이 타임라인과 본체 사이를 오간다.
		Focusable = false;
		ClipToBounds = true;
		SnapsToDevicePixels = true;
		Cursor = Cursors.Arrow;
		AutomationProperties.SetName(this, "타임라인");
	}

	// ── 외부가 부르는 것 ─────────────────────────────
	public event EventHandler<long>? SeekRequested;
	public event EventHandler? PickChanged;
	/// <summary>
	/// MoveRequested carries only the picked ids, not their linked partners, along with the snapped
	/// frame delta. TrimRequested carries the clip, the edge and the frame to trim it to.
	/// </summary>
	public event EventHandler<(IReadOnlyList<string> ClipIds, long Frames)>? MoveRequested;
	public event EventHandler<(string ClipId, ClipEdge Edge, long To)>? TrimRequested;
	public event EventHandler? ViewChanged;
	/// <summary>
	/// Scrollbar data in frames: offset, visible span and total span, where the total is the length
	/// plus 5% and at least 1. In fit mode the visible span equals the total. Example: with 1000
	/// frames, 956-pixel lanes and scale 2, the result is (offset, 478, 1050).
	/// </summary>
	public (double Offset, double Visible, double Max) View =>
		(_offset, _scale > 0 ? Math.Min(Math.Max(1, Length * 1.05), Lanes / _scale) : Math.Max(1, Length * 1.05), Math.Max(1, Length * 1.05));

	public void ScrollTo(double offset)
	{
		// In fit mode there is nothing to scroll. Otherwise the offset is clamped into the padded
		// length.
		if (_scale <= 0) return;
		_offset = offset;
		ClampOffset();
		MarkDirty();
	}

	public Project? Project
	{
		get => _project;
		set
		{
			// Picks that FindClip cannot resolve in the new project are dropped. The offset is
			// clamped again because the length may have shrunk.
			_project = value;
			if (value is null) _picked.Clear();
			else _picked.RemoveWhere(id => ProjectQueries.FindClip(value, id) is null);
			ClampOffset();
			MarkDirty();
		}
	}

	public Waveform? Wave
	{
		get => _wave;
		set { _wave = value; MarkDirty(); }
	}

	public long Playhead
	{
		get => _playhead;
		set
		{
			// Setting the same frame does nothing. The cache is marked dirty and ViewChanged is
			// raised only when following the playhead scrolled the view; otherwise only the
			// overlay drawn in OnRender changes.
			if (_playhead == value) return;
			_playhead = value;
			double before = _offset;
			KeepPlayheadInView();
			if (_offset != before)
			{
				_dirty = true;
				ViewChanged?.Invoke(this, EventArgs.Empty);
			}
			InvalidateVisual();
		}
	}

	/// <summary>선택된 클립 id — 연결된 동료는 <see cref="ProjectQueries.LinkGroup"/>으로 파생.</summary>
	public IReadOnlyCollection<string> Picked => _picked;

	public void Pick(IEnumerable<string>? ids)
	{
		// The whole selection is replaced, and null clears it. PickChanged is raised even when the
		// set ends up unchanged.
		_picked.Clear();
		if (ids is not null) foreach (string id in ids) _picked.Add(id);
		MarkDirty();
		PickChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>전체 보기로 맞춘다.</summary>
	public void Fit()
	{
		// Scale 0 is the fit value that Scale, ClampOffset, View and KeepPlayheadInView test for.
		_scale = 0;
		_offset = 0;
		MarkDirty();
	}

	public void Zoom(int steps)
	{
		// The zoom anchors on the playhead when it is on screen, otherwise on the centre of the
		// lanes, so that frame stays at the same x.
		double headX = X(_playhead);
		ZoomAt(steps, headX >= HeadWidth && headX <= ActualWidth ? headX : HeadWidth + Lanes / 2);
	}

	private void ZoomAt(int steps, double anchorX)
	{
		if (_project is null) return;
		// The anchor frame is left unclamped, so an anchor past the sequence end keeps its true
		// position.
		long anchor = FrameAtX(anchorX, false);
		double fit = FitScale;
		// Each step multiplies the scale by 1.25, clamped between the fit scale and 24 pixels per
		// frame, or the fit scale if that is larger. Reaching the fit scale switches back to fit
		// mode instead of storing the value.
		double scale = Math.Clamp(Scale * Math.Pow(1.25, steps), fit, Math.Max(fit, 24));
		if (scale <= fit + 1e-9) { Fit(); return; }
		_scale = scale;
		// The offset is solved so the anchor stays under anchorX. Example: anchor 500, anchorX 244
		// and scale 2 give 500 - 200/2 = 400.
		_offset = anchor - (anchorX - HeadWidth) / scale;
		ClampOffset();
		MarkDirty();
	}

	// ── 좌표 ─────────────────────────────────────────
	private double Lanes => Math.Max(1, ActualWidth - HeadWidth);
	private long Length => _project is { } p ? ProjectQueries.SequenceLength(p) : 0;

	/// <summary>
	/// Pixels per frame that fit the length plus 5% into the lanes. Frames under what RoundFrames
	/// gives for 5 seconds are padded up to that floor, so a short or empty sequence does not zoom
	/// in without limit. Example: 600 frames above that floor in 956-pixel lanes gives 956/630,
	/// about 1.52.
	/// </summary>
	private double FitScale
	{
		get
		{
			double totalPad = Length * 1.05;
			FrameRate rate = _project?.Sequence.FrameRate ?? FrameRate.Default;
			double padFrames = rate.RoundFrames(5);
			return Lanes / Math.Max(1, Math.Max(totalPad, padFrames));
		}
	}

	private double Scale => _scale > 0 ? _scale : FitScale;
	/// <summary>
	/// Lane x of a frame's left edge. Example: frame 450, offset 400 and scale 2 give 44 + 50*2 =
	/// 144.
	/// </summary>
	private double X(long frame) => HeadWidth + (frame - _offset) * Scale;

	/// <summary>
	/// The inverse of X, rounded to the nearest frame. Seeking clamps the result to 0..Length. Hit
	/// tests and zoom anchors pass false so that positions past either end keep their own values.
	/// </summary>
	public long FrameAtX(double x, bool clamp = true)
	{
		long frame = (long)Math.Round(_offset + (x - HeadWidth) / Scale);
		return clamp ? Math.Clamp(frame, 0, Math.Max(0, Length)) : frame;
	}

	private void ClampOffset()
	{
		// Fit mode forces the offset to 0. Otherwise the upper bound is the padded length minus
		// the visible span, which drops to 0 when the view is wider than the sequence.
		if (_scale <= 0) { _offset = 0; return; }
		double visible = Lanes / _scale;
		_offset = Math.Clamp(_offset, 0, Math.Max(0, Length * 1.05 - visible));
	}

	/// <summary>재생 헤드가 창을 벗어나면 창을 옮긴다 — 오른쪽으로 넘으면 10%, 왼쪽이면 50% 지점에 둔다.</summary>
	private void KeepPlayheadInView()
	{
		// Nothing is done in fit mode or before layout has given the lanes any width.
		if (_scale <= 0 || ActualWidth <= HeadWidth) return;
		double x = X(_playhead);
		// The right bound sits 4 pixels short of the edge, so a playhead that close already counts
		// as outside.
		if (x >= HeadWidth && x <= ActualWidth - 4) return;
		// When the playhead runs into that right margin or past it, it is placed 10% into the lanes
		// so playback continues forward; in every other case it is placed in the middle.
		_offset = _playhead - (x > ActualWidth - 4 ? 0.1 : 0.5) * Lanes / _scale;
		ClampOffset();
	}

	// ── 그리기 ─────────────────────────────────────
	protected override Size MeasureOverride(Size availableSize) => new(0, 128);

	private Rect VideoLane => new(HeadWidth, RulerHeight, Lanes, VideoHeight);
	private Rect AudioLane => new(HeadWidth, RulerHeight + VideoHeight + 1, Lanes, AudioHeight);

	/// <summary>
	/// This is the only path that marks the cache dirty apart from the Playhead setter. It also
	/// raises ViewChanged, so listeners refresh on every pick, drag, zoom or scroll.
	/// </summary>
	private void MarkDirty()
	{
		_dirty = true;
		InvalidateVisual();
		ViewChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The cached layer is rebuilt, frozen and reused until the next invalidation or resize. The
	/// playhead is always drawn fresh, clipped to the lanes so it never covers the header.
	/// </summary>
	protected override void OnRender(DrawingContext dc)
	{
		var size = new Size(ActualWidth, ActualHeight);
		if (_dirty || _static is null || size != _staticSize)
		{
			var group = new DrawingGroup();
			using (DrawingContext g = group.Open()) RenderStatic(g);
			group.Freeze();
			_static = group;
			_staticSize = size;
			_dirty = false;
		}
		dc.DrawDrawing(_static);
		if (_project is not { } project) return;

		// 가로 좌표는 창 DIP이고 픽셀 확정은 DPI마다 다르다. 재생 헤드도
		// 트랙과 같은 Round(X(frame))을 써야 경계와 중앙선이 갈라지지 않는다.
		dc.PushClip(new RectangleGeometry(new Rect(HeadWidth, 0, Lanes, ActualHeight)));
		double headX = Math.Round(X(_playhead));
		dc.DrawRectangle(Head, null, new Rect(headX - 1, 0, 2, ActualHeight));
		// The playhead cap is a 12-pixel-wide pentagon whose point reaches y 14.
		var tri = new StreamGeometry();
		using (StreamGeometryContext c = tri.Open())
		{
			c.BeginFigure(new Point(headX - 6, 0), true, true);
			c.LineTo(new Point(headX + 6, 0), true, false);
			c.LineTo(new Point(headX + 6, 8), true, false);
			c.LineTo(new Point(headX, 14), true, false);
			c.LineTo(new Point(headX - 6, 8), true, false);
		}
		tri.Freeze();
		dc.DrawGeometry(Head, null, tri);
		dc.Pop();
	}

	/// <summary>
	/// Full-width backgrounds are painted first, then the ruler and tracks clipped to the lanes,
	/// then the header column and its labels on top.
	/// </summary>
	private void RenderStatic(DrawingContext dc)
	{
		double width = ActualWidth;
		double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
		dc.DrawRectangle(RulerBack, null, new Rect(0, 0, width, RulerHeight));
		dc.DrawRectangle(VideoBack, null, new Rect(0, RulerHeight, width, VideoHeight));
		dc.DrawRectangle(GroupLine, null, new Rect(0, RulerHeight + VideoHeight, width, 1));
		dc.DrawRectangle(AudioBack, null, new Rect(0, AudioLane.Top, width, AudioHeight));
		dc.DrawRectangle(Line, null, new Rect(0, AudioLane.Bottom, width, 1));
		dc.PushClip(new RectangleGeometry(new Rect(HeadWidth, 0, Lanes, ActualHeight)));
		if (_project is { } project)
		{
			DrawRuler(dc, project, dpi);
			DrawTrack(dc, project, TrackKind.Video, VideoLane, dpi);
			DrawTrack(dc, project, TrackKind.Audio, AudioLane, dpi);
			// The snap line belongs to the cached layer, so a change to _snapAt shows or clears it
			// only through MarkDirty.
			if (_snapAt is { } snap)
				dc.DrawRectangle(SnapBrush, null,
					new Rect(Math.Round(X(snap)) - 1, RulerHeight, 2, ActualHeight - RulerHeight));
		}
		dc.Pop();
		dc.DrawRectangle(HeadBack, null, new Rect(0, RulerHeight, HeadWidth, ActualHeight - RulerHeight));
		dc.DrawRectangle(Line, null, new Rect(HeadWidth - 1, RulerHeight, 1, ActualHeight - RulerHeight));
		dc.DrawRectangle(GroupLine, null, new Rect(0, RulerHeight + VideoHeight, HeadWidth, 1));
		DrawLabel(dc, "V1", VideoLane, dpi);
		DrawLabel(dc, "A1", AudioLane, dpi);
	}

	private void DrawLabel(DrawingContext dc, string text, Rect lane, double dpi)
	{
		var face = new Typeface(Face.FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
		var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
			face, 12, HeadText, dpi);
		// The label is centred horizontally in the header and vertically in its lane.
		dc.DrawText(ft, new Point((HeadWidth - ft.Width) / 2, lane.Top + (lane.Height - ft.Height) / 2));
	}

	/// <summary>초 단위 시계 눈금. 라벨 간격이 벌어지도록 단계를 고른다.</summary>
	private void DrawRuler(DrawingContext dc, Project project, double dpi)
	{
		FrameRate rate = project.Sequence.FrameRate;
		double per = Scale;
		// Pixels per second are the frame scale divided by the seconds in one frame. If
		// ToSeconds(1) is not positive, the frame scale is used as it is.
		double perSecond = rate.ToSeconds(1) > 0 ? per / rate.ToSeconds(1) : per;
		// Example: at 30 pixels per second, 2 s is 60 pixels and 5 s is 150, so labels fall every
		// 5 s and minor ticks every 1 s.
		double step = Steps.FirstOrDefault(s => s * perSecond >= 80, Steps[^1]);
		double minor = step / 5;
		// The covered range runs from the first whole visible frame to the frame under the right
		// edge, unclamped, so ticks continue past the sequence end.
		double first = rate.ToSeconds((long)Math.Max(0, Math.Floor(_offset)));
		double last = rate.ToSeconds(FrameAtX(ActualWidth, false));
		// step / minor is 5, so every fifth minor tick is a major tick with a label.
		long divider = (long)Math.Round(step / minor);
		// Indices count minor ticks from zero seconds, so major ticks stay on multiples of step at
		// any offset. The loop runs one minor tick past the right edge.
		for (long index = (long)Math.Floor(first / minor); index * minor <= last + minor; index++)
		{
			// Rounding to 6 decimals removes float drift from index * minor before the value
			// becomes a frame and a label.
			double seconds = Math.Round(index * minor, 6);
			// Adding 0.5 puts the 1-unit line on a pixel centre instead of letting it straddle two
			// pixels.
			double x = Math.Round(X(rate.RoundFrames(seconds))) + 0.5;
			bool major = index % divider == 0;
			dc.DrawLine(major ? Major : Minor, new Point(x, major ? RulerHeight - 8 : RulerHeight - 4), new Point(x, RulerHeight));
			if (major)
			{
				FormattedText text = new(RulerClock(seconds, step), CultureInfo.InvariantCulture,
					FlowDirection.LeftToRight, Face, 10, RulerText, dpi);
				dc.DrawText(text, new Point(x + 3, 3));
			}
		}
		(long Start, long End)? loop = ProjectQueries.LoopRange(project);
		if (loop is { } range)
		{
			double left = Math.Round(X(range.Start)) + 0.5;
			double right = Math.Round(X(range.End)) + 0.5;
			dc.DrawRectangle(SelectionFill, null, new Rect(left, 0, Math.Max(1, right - left), RulerHeight));
		}

		// Each loop edge is drawn on its own, even when only one of the two is set.
		foreach (long? edge in new[] { project.Marks.LoopIn, project.Marks.LoopOut })
		{
			if (edge is not { } frame) continue;
			dc.DrawRectangle(SelectionEdge, null, new Rect(Math.Round(X(frame)) - 0.5, 0, 2, RulerHeight));
		}

		// Shading is skipped only when both marks are absent. With one mark set, the range still
		// comes from MarkedRange.
		if (project.Marks.In is null && project.Marks.Out is null) return;
		(long from, long to) = ProjectQueries.MarkedRange(project);
		double x1 = Math.Round(X(from)), x2 = Math.Round(X(to));
		// Everything outside the marked range is darkened over the full height, tracks included. A
		// band and two handles are drawn on the ruler.
		dc.DrawRectangle(MarkShade, null, new Rect(HeadWidth, 0, Math.Max(0, x1 - HeadWidth), ActualHeight));
		dc.DrawRectangle(MarkShade, null, new Rect(x2, 0, Math.Max(0, ActualWidth - x2), ActualHeight));
		dc.DrawRectangle(MarkBand, null, new Rect(x1, RulerHeight - 6, Math.Max(1, x2 - x1), 3));
		foreach (double tick in new[] { x1, x2 })
			dc.DrawRoundedRectangle(MarkIdle, null, new Rect(tick - MarkHandle / 2, RulerHeight - 12, MarkHandle, 12), 2, 2);
	}

	private static string Duration(double seconds)
	{
		// Example: 75.5 s gives 1:15.50, and 12.3 s gives 12.30 with the 초 suffix.
		if (seconds < 60) return $"{seconds:0.00}초";
		int minutes = (int)(seconds / 60);
		return $"{minutes}:{seconds % 60:00.00}";
	}

	private static string RulerClock(double seconds, double step)
	{
		// Hours appear only from one hour up. Centiseconds are added when the major step is under
		// a second, so 1.5 s at step 0.5 gives 00:01.50.
		TimeSpan span = TimeSpan.FromSeconds(Math.Max(0, seconds));
		string basic = span.TotalHours >= 1
			? $"{(int)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}"
			: $"{span.Minutes:00}:{span.Seconds:00}";
		return step < 1 ? $"{basic}.{span.Milliseconds / 10:00}" : basic;
	}

	private void DrawTrack(DrawingContext dc, Project project, TrackKind kind, Rect lane, double dpi)
	{
		// Only the first track of each kind is drawn and hit-tested.
		Track? track = ProjectQueries.FirstTrack(project, kind);
		if (track is null) return;
		bool video = kind == TrackKind.Video;
		List<Clip> clips = track.Clips.OrderBy(c => c.Start).ToList();
		HashSet<string> partners = PartnerIds(project);
		// Gaps come from a running cursor at the furthest clip end seen so far. Clips at 0..100
		// and 150..200 leave a gap from 100 to 150, and overlapping clips leave none.
		long cursor = 0;
		foreach (Clip clip in clips)
		{
			if (clip.Start > cursor) DrawGap(dc, lane, cursor, clip.Start);
			cursor = Math.Max(cursor, clip.End);
		}
		// Move ghosts appear only after a drag has started with a nonzero delta. They cover every
		// id that MovingIds returns.
		HashSet<string>? moving = _moving && _delta != 0 ? MovingIds(project) : null;
		foreach (Clip clip in clips)
		{
			Rect box = Box(lane, clip.Start, clip.Length);
			// Boxes entirely outside the lanes are skipped.
			if (box.Right < HeadWidth || box.Left > ActualWidth) continue;
			bool picked = _picked.Contains(clip.Id);
			// A dashed partner outline is used only for clips that are not themselves picked.
			bool linked = !picked && partners.Contains(clip.Id);
			dc.DrawRoundedRectangle(picked ? (video ? VideoChosen : AudioChosen) : (video ? VideoBody : AudioBody),
				video ? VideoEdge : AudioEdge, box, 3, 3);
			if (!video) DrawWave(dc, project, clip, box);
			if (picked) dc.DrawRoundedRectangle(null, Chosen, box, 3, 3);
			else if (linked) dc.DrawRoundedRectangle(null, Partner, box, 3, 3);
			// Names are drawn only on boxes at least 30 pixels wide and are trimmed with an
			// ellipsis, leaving 5 pixels at each side. Video names sit at the top and audio names
			// at the bottom.
			if (box.Width >= 30)
			{
				var text = new FormattedText(clip.Name + "  " + Duration(project.Sequence.FrameRate.ToSeconds(clip.Length)),
					CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, 11,
					video ? VideoName : AudioName, dpi)
				{
					MaxTextWidth = Math.Max(1, box.Width - 10),
					MaxLineCount = 1,
					Trimming = TextTrimming.CharacterEllipsis,
				};
				dc.DrawText(text, new Point(box.X + 5, video ? box.Y + 4 : box.Bottom - text.Height - 3));
			}
			if (moving is not null && moving.Contains(clip.Id))
			{
				// The ghost start is held at 0 to match the floor that OnMouseMove applies.
				Rect ghost = Box(lane, Math.Max(0, clip.Start + _delta), clip.Length);
				dc.DrawRoundedRectangle(null, Ghost, new Rect(ghost.X + 0.5, ghost.Y + 0.5,
					Math.Max(1, ghost.Width - 1), Math.Max(1, ghost.Height - 1)), 3, 3);
			}
			// A preview ghost is drawn for every clip of this track whose start or length differs
			// in the preview, not only for the grabbed clip.
			if (_trimPreview is { } previewed && ProjectQueries.FindClip(previewed, clip.Id) is { } after
				&& (after.Start != clip.Start || after.Length != clip.Length))
			{
				Rect ghost = Box(lane, after.Start, after.Length);
				dc.DrawRoundedRectangle(null, Ghost, new Rect(ghost.X + 0.5, ghost.Y + 0.5,
					Math.Max(1, ghost.Width - 1), Math.Max(1, ghost.Height - 1)), 3, 3);
			}
		}
	}

	private void DrawGap(DrawingContext dc, Rect lane, long from, long to)
	{
		Rect box = Box(lane, from, to - from);
		// Gaps narrower than 2 pixels are not drawn.
		if (box.Width < 2) return;
		dc.DrawRoundedRectangle(GapFill, GapEdge, box, 3, 3);
	}

	/// <summary>
	/// Clip rectangle inset 2 pixels from the top and bottom of the lane, at least 1 pixel wide.
	/// </summary>
	private Rect Box(Rect lane, long start, long length) =>
		new(X(start), lane.Top + 2, Math.Max(1, length * Scale), lane.Height - 4);

	/// <summary>파형을 세로선으로 — 한 픽셀마다 그 칸을 덮는 버킷의 최댓값.</summary>
	private void DrawWave(DrawingContext dc, Project project, Clip clip, Rect box)
	{
		Waveform? wave = _wave;
		// One waveform is used for every MediaClip, indexed by the clip's In plus the frame offset
		// inside the box. Nothing is drawn when there are no peaks.
		if (wave is not { Peaks.Length: > 0 } || clip is not MediaClip media) return;
		FrameRate rate = project.Sequence.FrameRate;
		double mid = box.Top + box.Height / 2;
		// Peaks scale to half the box height minus 4 pixels, leaving a margin above and below.
		double half = (box.Height - 8) / 2;
		// Only the columns of the box that lie inside the lanes are iterated.
		double left = Math.Max(box.Left, HeadWidth), right = Math.Min(box.Right, ActualWidth);
		if (right <= left) return;
		var geometry = new StreamGeometry();
		using (StreamGeometryContext c = geometry.Open())
		{
			for (double px = Math.Floor(left); px < right; px++)
			{
				// Example: at scale 0.5, column 10 of the box spans frames In+20 to In+22. The
				// seconds of those frames, divided by Bucket, give the bucket range whose maximum
				// is drawn.
				double seconds = rate.ToSeconds(media.In + (long)Math.Floor((px - box.Left) / Scale));
				double end = rate.ToSeconds(media.In + (long)Math.Ceiling((px + 1 - box.Left) / Scale));
				// Columns past the end of the waveform reuse the last bucket, and last never falls
				// below first.
				int first = Math.Clamp((int)(seconds / wave.Bucket), 0, wave.Peaks.Length - 1);
				int last = Math.Clamp((int)(end / wave.Bucket), first, wave.Peaks.Length - 1);
				float peak = 0;
				for (int index = first; index <= last; index++) peak = Math.Max(peak, wave.Peaks[index]);
				// Every column is at least 0.5 tall, so silent stretches still show a line.
				double h = Math.Max(0.5, peak * half);
				c.BeginFigure(new Point(px + 0.5, mid - h), false, false);
				c.LineTo(new Point(px + 0.5, mid + h), true, false);
			}
		}
		geometry.Freeze();
		dc.DrawGeometry(null, WavePen, geometry);
	}

	/// <summary>메뉴가 뒤따른다 — 클립 위에 우클릭하면 그 클립을, 비었으면 선택을 그대로.</summary>
	public void PickForMenu(Point point)
	{
		// Right-clicking a clip that is picked, or linked to a pick, keeps the selection so the
		// menu acts on all of those clips. Any other clip becomes the only pick, and empty space
		// changes nothing.
		if (_project is { } project && ClipAt(point) is var (_, clip)
			&& !MovingIds(project).Contains(clip.Id)) Pick(new[] { clip.Id });
	}

	// ── 동작 ─────────────────────────────────────────
	/// <summary>선택된 클립들의 연결 그룹 합집합.</summary>
	private HashSet<string> PartnerIds(Project project)
	{
		// DrawTrack skips picked clips when it uses this set, so it does not matter whether
		// LinkGroup includes the clip it was given.
		var ids = new HashSet<string>(StringComparer.Ordinal);
		foreach (string id in _picked)
			foreach (Clip clip in ProjectQueries.LinkGroup(project, id)) ids.Add(clip.Id);
		return ids;
	}

	private HashSet<string> MovingIds(Project project)
	{
		var ids = new HashSet<string>(StringComparer.Ordinal);
		// This set drives ghost drawing, snap target exclusion and the zero floor of a move, while
		// MoveRequested still sends only the picked ids.
		foreach (string id in ProjectQueries.WithLinked(project, [.. _picked])) ids.Add(id);
		return ids;
	}

	private (TrackKind Kind, Clip Clip)? ClipAt(Point point)
	{
		// The frame is rounded and unclamped. The result is the first clip in list order with
		// Start <= frame < End.
		if (_project is not { } project || point.X < HeadWidth) return null;
		TrackKind? kind = VideoLane.Contains(point) ? TrackKind.Video
			: AudioLane.Contains(point) ? TrackKind.Audio : null;
		if (kind is null) return null;
		Track? track = ProjectQueries.FirstTrack(project, kind.Value);
		if (track is null) return null;
		long frame = FrameAtX(point.X, false);
		Clip? clip = track.Clips.FirstOrDefault(c => c.Start <= frame && frame < c.End);
		return clip is null ? null : (kind.Value, clip);
	}

	private (Clip Clip, ClipEdge Edge)? EdgeAt(Point point)
	{
		// Finds the closest head or tail edge within EdgeGrab pixels, skipping clips narrower than
		// EdgeMinWidth so short clips can still be moved.
		if (_project is not { } project || point.X < HeadWidth) return null;
		TrackKind? kind = VideoLane.Contains(point) ? TrackKind.Video
			: AudioLane.Contains(point) ? TrackKind.Audio : null;
		if (kind is null) return null;
		Track? track = ProjectQueries.FirstTrack(project, kind.Value);
		if (track is null) return null;
		((Clip Clip, ClipEdge Edge)? best, double distance) = (null, double.MaxValue);
		foreach (Clip clip in track.Clips)
		{
			double left = X(clip.Start), right = X(clip.End);
			if (right - left < EdgeMinWidth) continue;
			foreach ((double x, ClipEdge edge) in new[] { (left, ClipEdge.Head), (right, ClipEdge.Tail) })
			{
				double d = Math.Abs(point.X - x);
				if (d > EdgeGrab) continue;
				bool inside = edge == ClipEdge.Head ? point.X >= x : point.X <= x;
				// A point inside the clip ranks ahead of one outside by EdgeGrab. At a shared
				// boundary x=200, a press at 198 picks the left clip's tail (rank 2) over the
				// right clip's head (rank 8).
				double rank = d + (inside ? 0 : EdgeGrab);
				if (rank >= distance) continue;
				distance = rank;
				best = (clip, edge);
			}
		}
		return best;
	}

	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonDown(e);
		// A left press during a middle-button pan is ignored.
		if (_project is null || _grab == Grab.Pan) return;
		e.Handled = true;
		Point point = e.GetPosition(this);
		_down = point; _moving = false; _delta = 0;
		// The order is trim edge first, then clip, then seek. Ctrl or the ruler skips the trim
		// test, so Ctrl+click on an edge toggles the pick instead.
		if (point.Y >= RulerHeight && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
		{
			if (EdgeAt(point) is var (edgeClip, edge))
			{
				// A trim always ends with this clip as the only pick.
				if (!_picked.Contains(edgeClip.Id) || _picked.Count != 1) Pick(new[] { edgeClip.Id });
				_grab = Grab.Trim; _trimId = edgeClip.Id; _trimEdge = edge;
				// _trimFrom keeps the edge's starting frame. The release compares _trimFrame
				// against it and raises no trim if the edge ends where it began.
				_trimFrom = _trimFrame = edge == ClipEdge.Head ? edgeClip.Start : edgeClip.End;
				// The playhead is stored at press time because DragTrim itself raises seeks that
				// move the playhead, and the stored value stays a fixed snap target.
				_trimPlayhead = _playhead; _trimPreview = null;
				CaptureMouse();
				return;
			}
		}
		if (point.Y >= RulerHeight && ClipAt(point) is var (_, clip))
		{
			if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
			{
				// Ctrl toggles this clip in the selection.
				if (!_picked.Remove(clip.Id)) _picked.Add(clip.Id);
				MarkDirty(); PickChanged?.Invoke(this, EventArgs.Empty);
			}
			else if (!_picked.Contains(clip.Id)) Pick(new[] { clip.Id });
			// If Ctrl removed the last pick, there is nothing to drag and no grab starts.
			_grab = _picked.Count > 0 ? Grab.Clip : Grab.None;
			if (_grab == Grab.Clip) CaptureMouse();
			return;
		}
		// A press on empty track space clears the selection, while a press on the ruler keeps it.
		if (point.Y >= RulerHeight && _picked.Count > 0) Pick(null);
		_grab = Grab.Seek;            // 가로줄 잡기 — 눈금판·빈 영역 모두 헤드
		CaptureMouse();
		SeekRequested?.Invoke(this, FrameAtX(point.X));
	}

	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		base.OnMouseDown(e);
		// A pan starts only when no other grab is active.
		if (e.ChangedButton != MouseButton.Middle || _project is null || _grab != Grab.None) return;
		e.Handled = true;
		_grab = Grab.Pan;
		_panX = e.GetPosition(this).X;
		_panOffset = _offset;
		Cursor = Cursors.ScrollAll;
		CaptureMouse();
	}

	protected override void OnMouseUp(MouseButtonEventArgs e)
	{
		base.OnMouseUp(e);
		if (e.ChangedButton != MouseButton.Middle || _grab != Grab.Pan) return;
		e.Handled = true;
		if (IsMouseCaptured) ReleaseMouseCapture();
		EndGrab();
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		Point point = e.GetPosition(this);
		if (_grab == Grab.Pan)
		{
			// Panning does nothing in fit mode. Dragging right by 100 pixels at scale 2 moves the
			// offset back 50 frames.
			if (_scale <= 0) return;
			_offset = _panOffset - (point.X - _panX) / _scale;
			ClampOffset(); MarkDirty(); return;
		}
		if (e.LeftButton != MouseButtonState.Pressed || _grab == Grab.None)
		{
			// 눈금판은 화살표, 가장자리는 좌우 조절, 클립은 이동 커서 — 커서가 무엇을 잡을지 알린다.
			Cursor = point.Y < RulerHeight ? Cursors.Arrow
				: EdgeAt(point) is not null ? Cursors.SizeWE
				: ClipAt(point) is not null ? Cursors.SizeAll : Cursors.Arrow;
			return;
		}
		// A seek grab sends a seek on every move while the button is held.
		if (_grab == Grab.Seek) { SeekRequested?.Invoke(this, FrameAtX(point.X)); return; }
		if (_project is not { } project) return;
		if (_grab == Grab.Trim) { DragTrim(project, point); return; }
		// A clip press becomes a move only after 4 pixels of horizontal travel. Until then, a
		// release seeks instead.
		if (!_moving && Math.Abs(point.X - _down.X) < DragStart) return;
		_moving = true;
		// raw is the whole-frame distance from the press point, not an absolute frame.
		long raw = (long)Math.Round((point.X - _down.X) / Scale);
		HashSet<string> ids = MovingIds(project);
		var clips = ids.Select(id => ProjectQueries.FindClip(project, id)).OfType<Clip>().ToList();
		if (clips.Count == 0) return;
		// The floor stops the earliest moving clip at frame 0. If that clip starts at 30, raw
		// cannot go below -30.
		raw = Math.Max(raw, -clips.Min(c => c.Start));
		(long delta, long? snap) = Snap(project, clips, ids, raw);
		_delta = delta; _snapAt = snap;
		MarkDirty();
	}

	/// <summary>가장자리 끌기 — 스냅한 프레임으로 트림 미리보기를 만든다.</summary>
	private void DragTrim(Project project, Point point)
	{
		if (_trimId is not { } id) return;
		if (!_moving && Math.Abs(point.X - _down.X) < DragStart) return;
		_moving = true;
		// Unlike a move, a trim snaps the absolute frame under the pointer.
		long raw = FrameAtX(point.X, false);
		// The grabbed clip and its link group are left out of the snap targets.
		HashSet<string> ids = ProjectQueries.LinkGroup(project, id).Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
		var targets = new List<long> { 0, _trimPlayhead };
		if (project.Marks.In is { } markIn) targets.Add(markIn);
		if (project.Marks.Out is { } markOut) targets.Add(markOut);
		foreach (Track track in project.Tracks)
			foreach (Clip clip in track.Clips)
				if (!ids.Contains(clip.Id)) { targets.Add(clip.Start); targets.Add(clip.End); }
		// The radius is 8 pixels in frames, 4 frames at scale 2. Each nearer target inside it
		// replaces the previous one, so the closest target wins.
		double best = SnapPixels / Scale;
		_snapAt = null;
		foreach (long target in targets)
			if (Math.Abs(target - raw) <= best) { best = Math.Abs(target - raw); _snapAt = target; }
		raw = Math.Max(0, _snapAt ?? raw);
		// An unchanged frame with an existing preview skips the rebuild. When there is no preview,
		// for example after a refusal, the trim is tried again.
		if (raw == _trimFrame && _trimPreview is not null) return;
		_trimFrame = raw;
		// The result is used only as a preview. A refusal clears the preview, which keeps the
		// release from raising TrimRequested.
		EditResult result = new TrimClip(id, _trimEdge, raw, false, true).Apply(project);
		_trimPreview = result.Refusal is null ? result.Project : null;
		// The seek goes to the trimmed edge: the head's first frame, or the tail's last frame but
		// never before the clip's start.
		if (_trimPreview is { } after && ProjectQueries.FindClip(after, id) is { } survivor)
			SeekRequested?.Invoke(this, _trimEdge == ClipEdge.Head ? survivor.Start : Math.Max(survivor.Start, survivor.End - 1));
		MarkDirty();
	}

	private (long Delta, long? SnapAt) Snap(Project project, List<Clip> clips, HashSet<string> moving, long raw)
	{
		var targets = new List<long> { 0, _playhead };
		if (project.Marks.In is { } markIn) targets.Add(markIn);
		if (project.Marks.Out is { } markOut) targets.Add(markOut);
		foreach (Track track in project.Tracks)
			foreach (Clip clip in track.Clips)
				if (!moving.Contains(clip.Id)) { targets.Add(clip.Start); targets.Add(clip.End); }
		long first = clips.Min(c => c.Start) + raw;
		long last = clips.Max(c => c.End) + raw;
		double best = SnapPixels / Scale;
		long? snapAt = null;
		long adjust = 0;
		foreach (long target in targets)
			foreach (long edge in new[] { first, last })
			{
				// Example at scale 1: the block ends at 203 and another clip starts at 200, so d
				// is -3 and the delta becomes raw - 3.
				long d = target - edge;
				if (Math.Abs(d) > best) continue;
				if (snapAt is null || Math.Abs(d) < Math.Abs(adjust)) { snapAt = target; adjust = d; }
			}
		// 첫 클립이 0보다 앞서지는 않는다.
		return (Math.Max(raw + adjust, -clips.Min(c => c.Start)), snapAt);
	}

	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
	{
		base.OnMouseLeftButtonUp(e);
		// A left release does not end a middle-button pan.
		if (_grab == Grab.Pan) return;
		Grab grab = _grab;
		// _grab is cleared before capture is released, so OnLostMouseCapture sees None and does
		// not end the grab a second time.
		_grab = Grab.None;
		if (IsMouseCaptured) ReleaseMouseCapture();
		// Only a real drag with a nonzero delta raises MoveRequested. A click without a drag seeks
		// to the clicked frame.
		if (grab == Grab.Clip && _moving && _delta != 0 && _picked.Count > 0)
			MoveRequested?.Invoke(this, ([.. _picked], _delta));
		else if (grab == Grab.Clip && !_moving)
			SeekRequested?.Invoke(this, FrameAtX(e.GetPosition(this).X));
		else if (grab == Grab.Trim && _moving && _trimId is { } trimId && _trimPreview is not null && _trimFrame != _trimFrom)
			TrimRequested?.Invoke(this, (trimId, _trimEdge, _trimFrame));
		else if (grab == Grab.Trim && !_moving)
			SeekRequested?.Invoke(this, FrameAtX(e.GetPosition(this).X));
		EndGrab();
	}

	private void EndGrab()
	{
		// Clears all drag state and redraws, so the ghosts and the snap line disappear.
		_grab = Grab.None;
		_moving = false;
		_delta = 0;
		_snapAt = null;
		_trimId = null;
		_trimPreview = null;
		Cursor = Cursors.Arrow;
		MarkDirty();
	}

	protected override void OnLostMouseCapture(MouseEventArgs e)
	{
		base.OnLostMouseCapture(e);
		// Losing capture in the middle of a grab ends it without raising a move or a trim.
		if (_grab == Grab.None) return;
		EndGrab();
	}

	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		base.OnMouseWheel(e);
		if (_project is null) return;
		e.Handled = true;
		// The event is marked handled even when Shift skips the zoom.
		if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
		// One step per wheel event, anchored at the pointer but never left of the header.
		ZoomAt(e.Delta > 0 ? 1 : -1, Math.Max(HeadWidth, e.GetPosition(this).X));
	}

	protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
	{
		base.OnRenderSizeChanged(sizeInfo);
		// A wider or narrower lane area changes the visible span, so the offset is clamped again.
		ClampOffset();
		ViewChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>진행 중인 끌기를 취소한다. 잡은 것이 없으면 아무 동작도 하지 않고 false를 돌려준다.</summary>
	public bool CancelGrab()
	{
		if (_grab == Grab.None) return false;
		// Clearing the grab first keeps OnLostMouseCapture from running EndGrab as well.
		_grab = Grab.None;
		if (IsMouseCaptured) ReleaseMouseCapture();
		EndGrab();
		return true;
	}

	protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);

	private static SolidColorBrush Solid(uint argb)
	{
		// Unpacks an 0xAARRGGBB value into a brush and freezes it.
		var brush = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
		brush.Freeze();
		return brush;
	}

	private static Pen Stroke(uint argb, double width, double[]? dashes = null)
	{
		var pen = new Pen(Solid(argb), width);
		// Dash lengths are multiples of the pen's thickness, as DashStyle defines them.
		if (dashes is not null) pen.DashStyle = new DashStyle(dashes, 0);
		pen.Freeze();
		return pen;
	}
}
