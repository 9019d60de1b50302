namespace AX;

/// <summary>
/// Stand-in for the update service: the update server cannot be had here. A check never finds a
/// newer build, so there is never anything to apply on exit.
/// </summary>
public static class AppUpdate
{
    private static int _noted;

    public static void CheckInBackground(string name, bool holdMark)
    {
        // Noted once a process (a recording run checks again after each save); a trace line, not
        // the crash log, which ProblemReporter reads as problems.
        if (Interlocked.Exchange(ref _noted, 1) == 0) System.Diagnostics.Trace.WriteLine($"update · {name} · no update server");
    }

    /// <summary>Applies the update a check downloaded.</summary>
    public static void ApplyOnExit()
    {
        // With no server nothing was ever downloaded, so there is nothing to apply.
    }
}
