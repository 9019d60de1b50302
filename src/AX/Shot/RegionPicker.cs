/*
 * Shows one borderless, dimmed, topmost window over the whole virtual screen and completes a task
 * with the rectangle the user drags on it. Mouse down records the start point and captures the
 * mouse. Each move redraws a translucent box. Mouse up converts the drag to device pixels, sets
 * the result and closes the window. Escape or any other close completes the task with null;
 * because TrySetResult is used, the Closed handler that runs after a result does not replace it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AX.Shot;

/// <summary>A dimmed topmost window over the virtual screen on which the user drags a region.</summary>
internal static class RegionPicker
{
    private static readonly Brush Dim = UiLook.Frozen(0x60, 0, 0, 0);
    private static readonly Brush Accent = UiLook.Frozen(0xFF, 0xD6, 0x45, 0x45);
    private static readonly Brush Inside = UiLook.Frozen(0x20, 0xFF, 0xFF, 0xFF);

    /// <summary>The dragged region in device pixels of the screen; null when Esc or the window closes first.</summary>
    public static Task<Rect?> PickAsync()
    {
        var done = new TaskCompletionSource<Rect?>();
        var box = new Rectangle { Stroke = Accent, StrokeThickness = 1, Fill = Inside, Visibility = Visibility.Collapsed };
        var canvas = new Canvas { Children = { box } };
        var window = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Dim, Topmost = true,
            ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize, Cursor = Cursors.Cross, Content = canvas,
            Left = SystemParameters.VirtualScreenLeft, Top = SystemParameters.VirtualScreenTop,
            Width = SystemParameters.VirtualScreenWidth, Height = SystemParameters.VirtualScreenHeight,
        };
        // from is non-null only between a press and its release, and Dragged relies on that. Rect
        // orders the two corners, so dragging up or to the left still gives a positive width and
        // height.
        Point? from = null;
        Rect Dragged(MouseEventArgs e) => new(from!.Value, e.GetPosition(canvas));
        window.MouseLeftButtonDown += (_, e) =>
        {
            from = e.GetPosition(canvas);
            window.CaptureMouse();
        };
        window.MouseMove += (_, e) =>
        {
            if (from is null) return;
            var r = Dragged(e);
            Canvas.SetLeft(box, r.X);
            Canvas.SetTop(box, r.Y);
            box.Width = r.Width;
            box.Height = r.Height;
            box.Visibility = Visibility.Visible;
        };
        window.MouseLeftButtonUp += (_, e) =>
        {
            if (from is null) return;
            var r = Dragged(e);
            from = null;
            window.ReleaseMouseCapture();
            // A click without a drag starts over.
            if (r.Width < 2 || r.Height < 2) { box.Visibility = Visibility.Collapsed; return; }
            // WPF units on the window → screen units → device pixels.
            r.Offset(window.Left, window.Top);
            // TransformToDevice applies the display's DPI scale: at 150% a width of 200 units
            // becomes 300 pixels. Without a presentation source, identity is used.
            var toDevice = PresentationSource.FromVisual(window)?.CompositionTarget.TransformToDevice ?? Matrix.Identity;
            done.TrySetResult(Rect.Transform(r, toDevice));
            window.Close();
        };
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) window.Close();
        };
        window.Closed += (_, _) => done.TrySetResult(null);
        window.Show();
        window.Activate();
        return done.Task;
    }
}
