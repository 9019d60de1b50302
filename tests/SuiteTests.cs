/*
 * Checks the single-instance host, the recording mark and send filtering. ToolHost.Claim succeeds
 * once per id until the host is disposed, and SecondInstance.HandOffAsync delivers a ToolMessage
 * to the listener. ToolState.HoldRecording keeps IsRecording true until its handle is disposed.
 * ToolSend.Split sorts files by what a tool accepts.
 */
namespace Zendevan.Tests;

public class SuiteTests
{
    [Fact]
    public async Task ClaimIsSingleAndHandedOffMessagesReachTheListener()
    {
        var id = "test-" + Guid.NewGuid().ToString("N");
        var host = ToolHost.Claim(id, startTray: false);
        Assert.NotNull(host);
        Assert.Null(ToolHost.Claim(id, startTray: false));

        // RunContinuationsAsynchronously keeps the test's continuation off the listener's thread
        // when TrySetResult fires. The wait below is capped at ten seconds.
        var got = new TaskCompletionSource<ToolMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        host.Listen(m => got.TrySetResult(m));
        await SecondInstance.HandOffAsync(id, new ToolMessage("record", Action: "start", Frame: "10,20,300,200"));
        var message = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("record", "start", "10,20,300,200"), (message.Cmd, message.Action, message.Frame));

        host.Dispose();
        using var again = ToolHost.Claim(id, startTray: false);
        Assert.NotNull(again);
    }

    [Fact]
    public void HoldRecordingMarksTheSuiteUntilDisposed()
    {
        var hold = ToolState.HoldRecording();
        Assert.True(ToolState.IsRecording);
        Assert.True(ToolState.IsRecording);   // a check must not clear a live mark
        hold.Dispose();
        Assert.False(ToolState.IsRecording);
    }

    [Fact]
    public void SplitKeepsOnlyWhatTheToolAccepts()
    {
        // A clip goes to the suite's clip editor; this tool takes nothing sent.
        var split = ToolSend.Split("axe", ["a.MP4", "b.png", "c.mkv", "d"]);
        // Extension matching ignores case, since a.MP4 is accepted, and a name without an
        // extension is rejected.
        Assert.Equal(["a.MP4", "c.mkv"], split.Accepted);
        Assert.Equal(["b.png", "d"], split.Rejected);
        Assert.Empty(ToolSend.Split("zendevan", ["a.mp4"]).Accepted);
    }
}
