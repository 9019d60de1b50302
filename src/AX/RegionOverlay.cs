using System.Windows;
using System.Windows.Controls;

namespace AX;

/// <summary>The see-through capture window: a frame over the screen with its title bar and toolbar.</summary>
public sealed class RegionOverlay : Window
{
    public RegionOverlay(IRegionOverlayHost host) => throw new NotImplementedException();
    public TextBlock TitleName => throw new NotImplementedException();
    public TextBlock RecordTabLabel => throw new NotImplementedException();
    public TextBlock EditLabel => throw new NotImplementedException();
    public AxToolbar Sessions => throw new NotImplementedException();
    public ScreenRegion PlannedRegion => throw new NotImplementedException();
    public Rect CurrentFrame => throw new NotImplementedException();
    public bool AlwaysOnTop => throw new NotImplementedException();
    public void SetStatus(string text) => throw new NotImplementedException();
    public void SetElapsed(string elapsed, string status) => throw new NotImplementedException();
    public Task BeginRecordingAsync() => throw new NotImplementedException();
    public void PrepareCapture() => throw new NotImplementedException();
    public void PauseCapture() => throw new NotImplementedException();
    public void EndCapture() => throw new NotImplementedException();
    public void ReportEncoderFailure(string message) => throw new NotImplementedException();
    public void MarkNewRecording() => throw new NotImplementedException();
    public void BreatheEdit(bool on) => throw new NotImplementedException();
    public Point ToolbarOffset() => throw new NotImplementedException();
    public void HideForEdit(bool hide) => throw new NotImplementedException();
    public void RefreshShortcutLabels() => throw new NotImplementedException();
    public void SaveFrameNow() => throw new NotImplementedException();
    public void CloseAfterRecording() => throw new NotImplementedException();
}
