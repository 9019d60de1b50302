using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace AX.Ui;

public static class WindowHelpers
{
    public static void BringToFront(Window window)
    {
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        // Flipping Topmost lifts the window above the others even where Activate alone is refused.
        var pinned = window.Topmost;
        window.Topmost = true;
        window.Topmost = pinned;
    }
}

/// <summary>A window's frame as saved between sessions.</summary>
public static class SessionFrame
{
    /// <summary>The normal-state frame; a maximized or minimized window gives the frame it returns to.</summary>
    public static Rect Current(Window window) => window.WindowState == WindowState.Normal
        ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
        : window.RestoreBounds;

    public static bool IsUsable(Rect frame) => FrameFit.IsUsable(frame.X, frame.Y, frame.Width, frame.Height,
        SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
        SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
}

/// <summary>The rule behind SessionFrame.IsUsable, kept free of WPF types.</summary>
internal static class FrameFit
{
    public static bool IsUsable(double x, double y, double width, double height,
        double screenX, double screenY, double screenWidth, double screenHeight)
    {
        if (!double.IsFinite(x + y + width + height) || width < 200 || height < 120) return false;
        // Half the smallest frame must lie on the virtual screen, enough to grab it and move it back.
        return Math.Min(x + width, screenX + screenWidth) - Math.Max(x, screenX) >= 100
            && Math.Min(y + height, screenY + screenHeight) - Math.Max(y, screenY) >= 60;
    }
}

public static class ShellReveal
{
    /// <summary>Shows the paths in Explorer; null when shown, else a note of what went wrong.</summary>
    public static string? Reveal(string[] paths)
    {
        var path = paths.FirstOrDefault();
        try
        {
            // A file is shown selected in its folder; a folder is opened itself.
            if (File.Exists(path)) Process.Start("explorer.exe", $"/select,\"{path}\"")?.Dispose();
            else if (Directory.Exists(path)) Process.Start("explorer.exe", $"\"{path}\"")?.Dispose();
            else return "찾을 수 없습니다";
            return null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return "탐색기를 열지 못했습니다 · " + ex.Message;
        }
    }
}

public static partial class TitleBarTheme
{
    /// <summary>Asks for the dark title bar once the window has its handle; older Windows ignores it.</summary>
    public static void Apply(Window window) => window.SourceInitialized += (_, _) =>
    {
        var on = 1;
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20, ref on, sizeof(int)); // DWMWA_USE_IMMERSIVE_DARK_MODE
    };

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);
}

/// <summary>Marks a developer build in the title: the name stays, the note reads 개발판.</summary>
public static class DevTitle
{
    private static bool _dev;

    /// <summary>Decided once at startup: a program run from a build output (a bin folder) is a developer build.</summary>
    public static void Install() => _dev = AppContext.BaseDirectory.Contains(@"\bin\", StringComparison.OrdinalIgnoreCase);

    public static void SetRole(FrameworkElement element, string role)
    {
        if (role == "Note" && _dev && element is TextBlock note) note.Text = "개발판";
    }
}

public static class LastToolWatch
{
    /// <summary>Writes the tool last used where the suite's launcher reads it; a file that cannot be written is skipped.</summary>
    public static void Note(string toolId)
    {
        try
        {
            Directory.CreateDirectory(SettingsFolder.Default);
            File.WriteAllText(Path.Combine(SettingsFolder.Default, "last-tool.txt"), toolId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

public static class Bench
{
    /// <summary>One trace line: the mark and the time since the process started.</summary>
    public static void Mark(string name) =>
        Trace.WriteLine($"bench {name} {(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds:0} ms");
}

/// <summary>The dark look the capture window and its tool buttons share with the editor's header.</summary>
internal static class UiLook
{
    public static readonly Brush Header = Frozen(0x2E, 0x2E, 0x2E);
    public static readonly Brush Bar = Frozen(0x25, 0x25, 0x25);
    public static readonly Brush Back = Frozen(0x1E, 0x1E, 0x1E);
    public static readonly Brush Line = Frozen(0x14, 0x14, 0x14);
    public static readonly Brush White = Frozen(0xFF, 0xFF, 0xFF);
    public static readonly Brush Text = Frozen(0xE8, 0xE8, 0xE8);
    public static readonly Brush Muted = Frozen(0x9A, 0x9A, 0x9A);
    public static readonly Brush Red = Frozen(0xD6, 0x45, 0x45);
    public static readonly Brush Orange = Frozen(0xE8, 0xA0, 0x18);
    public static readonly Brush OnTab = Frozen(0x26, 0xFF, 0xFF, 0xFF);

    public static object? Find(string key) => Application.Current?.TryFindResource(key);

    public static Button Button(object content, string tip, Action? click)
    {
        var button = new Button
        {
            Template = Find("FlatButton") as ControlTemplate, Content = content, ToolTip = tip, Focusable = false, Height = 26,
            Padding = new Thickness(10, 0, 10, 0), Foreground = Text, Background = Brushes.Transparent,
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, tip);
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    public static SolidColorBrush Frozen(byte r, byte g, byte b) => Frozen(0xFF, r, g, b);

    public static SolidColorBrush Frozen(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }
}
