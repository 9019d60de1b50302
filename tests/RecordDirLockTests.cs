/*
 * Checks that RecordDirLock.TryTake gives a folder to one holder at a time and returns null to a
 * rival. It also checks that MutexName ignores letter case and a trailing separator, so both
 * spellings of a folder name one lock.
 */
namespace Zendevan.Tests;

public class RecordDirLockTests
{
    /// <summary>A named mutex is owned by a thread, so each rival runs on a thread of its own.</summary>
    private static IDisposable? TakeElsewhere(string folder, bool release = false)
    {
        IDisposable? hold = null;
        var thread = new Thread(() =>
        {
            hold = RecordDirLock.TryTake(folder);
            if (release) hold?.Dispose();
        });
        thread.Start();
        thread.Join();
        return hold;
    }

    [Fact]
    public void SecondHolderIsRefusedUntilTheFirstLetsGo()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zd-lock-" + Guid.NewGuid().ToString("N"));
        var first = RecordDirLock.TryTake(folder);
        Assert.NotNull(first);
        Assert.Null(TakeElsewhere(folder));
        first.Dispose();
        // With release: true the helper thread disposes its own hold before it ends, so no lock is
        // left owned by a finished thread.
        Assert.NotNull(TakeElsewhere(folder, release: true));
    }

    [Fact]
    public void TwoSpellingsOfOneFolderShareTheLock()
    {
        var folder = Path.Combine(Path.GetTempPath(), "zd-Lock-" + Guid.NewGuid().ToString("N"));
        Assert.Equal(RecordDirLock.MutexName(folder), RecordDirLock.MutexName(folder.ToLowerInvariant() + Path.DirectorySeparatorChar));
        using var hold = RecordDirLock.TryTake(folder);
        Assert.Null(TakeElsewhere(folder.ToUpperInvariant() + Path.DirectorySeparatorChar));
    }
}
