using System.Linq;
using System.Windows.Automation;
using System.Windows.Controls;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using AX.Editing;

namespace AX;

public sealed partial class ZendevanEditor
{
	/// <summary>단추를 세션 · 고른 것 · 녹화 · 내보내기 상태에 맞춘다.</summary>
	private void UpdateButtons()
	{
		var open = _edit is not null;
		var recording = _recording();
		var exporting = _exporting is not null;
		// Playing waits while the preview is held; edits wait for the export, which took the
		// project as it was, so a later edit is not taken for exported.
		foreach (var button in new ButtonBase[] { _play, _loop, _selectionLoop })
			button.IsEnabled = open && !recording && !exporting;
		foreach (var button in new ButtonBase[] { _prevEdit, _nextEdit, _markIn, _markOut, _split })
			button.IsEnabled = open && !exporting;
		_undo.IsEnabled = open && !exporting && _edit!.CanUndo;
		_redo.IsEnabled = open && !exporting && _edit!.CanRedo;
		_undo.ToolTip = Step("되돌리기", _edit?.UndoLabel) + " (" + KeyText("edit.undo") + ")";
		_redo.ToolTip = Step("다시 하기", _edit?.RedoLabel) + " (" + KeyText("edit.redo") + ")";
		// 내보내는 동안에는 같은 단추가 내보내기를 멈춘다.
		var label = exporting ? "내보내기 멈추기" : "내보내기";
		_export.IsEnabled = exporting || open && !recording;
		if ((_export.Content as Panel)?.Children.OfType<TextBlock>().FirstOrDefault() is { } caption) caption.Text = label;
		_export.ToolTip = exporting ? label : label + " (" + KeyText("edit.export") + ")";
		AutomationProperties.SetName(_export, label);
		_send.IsEnabled = !recording && (_explorer.SelectedPaths.Count > 0 || OpenPath is not null);
	}

	/// <summary>되돌리기 · 다시 하기에 그 편집의 이름을 붙인다.</summary>
	private static string Step(string verb, string? label) => label is null ? verb : verb + " · " + label;

	/// <summary>타임라인의 오른쪽 단추 메뉴. 소리만 빼기와 두 구간 지우기는 여기서만 한다.</summary>
	private void ShowTimelineMenu()
	{
		var menu = new ContextMenu { PlacementTarget = _timeline };
		// Nothing is edited while an export runs (see UpdateButtons).
		var edit = _exporting is null ? _edit : null;
		var project = edit?.Project;
		var at = _viewer.Position;
		IReadOnlyList<(Track Track, Clip Clip)> here = project is null ? [] : ProjectQueries.ClipsAt(project, at, false);
		void Add(string label, string? key, bool enabled, Func<bool> act)
		{
			var item = new MenuItem { Header = label, InputGestureText = key is null ? "" : KeyText(key), IsEnabled = enabled };
			item.Click += (_, _) => act();
			menu.Items.Add(item);
		}
		// The same rules the commands follow: split needs a clip begun before the playhead, delete
		// a pick or a video clip under it.
		Add("자르기", "edit.split", here.Any(x => x.Clip.Start < at), Split);
		Add("클립 빼기", "edit.delete", project is not null && (_timeline.Picked.Count > 0
			|| here.Any(x => x.Track.Kind == TrackKind.Video)), DeleteClip);
		Add("소리만 빼기", null, project is not null && AudioTargets(project).Count > 0, DeleteAudioOnly);
		menu.Items.Add(new Separator());
		Add("반복 구간 지우기", null, project?.Marks is { } loop && (loop.LoopIn ?? loop.LoopOut) is not null, ClearSelectionRange);
		Add("내보낼 구간 지우기", null, project?.Marks is { } marks && (marks.In ?? marks.Out) is not null, ClearMarks);
		menu.Items.Add(new Separator());
		Add(Step("되돌리기", edit?.UndoLabel), "edit.undo", edit?.CanUndo == true, Undo);
		Add(Step("다시 하기", edit?.RedoLabel), "edit.redo", edit?.CanRedo == true, Redo);
		menu.IsOpen = true;
	}
}
