using System.Windows;

namespace AX.Ui;

public static class WindowHelpers
{
    public static void BringToFront(Window window) => throw new NotImplementedException();
}

/// <summary>A window's frame as saved between sessions.</summary>
public static class SessionFrame
{
    public static Rect Current(Window window) => throw new NotImplementedException();
    public static bool IsUsable(Rect frame) => throw new NotImplementedException();
}

public static class ShellReveal
{
    /// <summary>Shows the paths in Explorer; null when shown, else a note of what went wrong.</summary>
    public static string? Reveal(string[] paths) => throw new NotImplementedException();
}

public static class TitleBarTheme
{
    public static void Apply(Window window) => throw new NotImplementedException();
}

public static class DevTitle
{
    public static void Install() => throw new NotImplementedException();
    public static void SetRole(FrameworkElement element, string role) => throw new NotImplementedException();
}

public static class LastToolWatch
{
    public static void Note(string toolId) => throw new NotImplementedException();
}

public static class Bench
{
    public static void Mark(string name) => throw new NotImplementedException();
}
