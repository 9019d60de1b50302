namespace AX;

/// <summary>
/// Stand-in for the update service: the update server cannot be had here. A check never finds a
/// newer build, so there is never anything to apply on exit.
/// </summary>
public static class AppUpdate
{
    public static void CheckInBackground(string name, bool holdMark) =>
        // A trace line, not the crash log, which ProblemReporter reads as problems.
        System.Diagnostics.Trace.WriteLine($"update · {name} · no update server");

    /// <summary>Applies the update a check downloaded.</summary>
    public static void ApplyOnExit()
    {
        // With no server nothing was ever downloaded, so there is nothing to apply.
    }
}
