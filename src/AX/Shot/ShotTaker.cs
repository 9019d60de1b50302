using System.IO;
using System.Windows;

namespace AX.Shot;

/// <summary>Takes a region screenshot.</summary>
public static class ShotTaker
{
    public static bool Busy { get; private set; }

    /// <summary>
    /// The flow behind HotkeyActions.ShotAsync. Regions are kept in device pixels of the virtual
    /// screen, so the last one is taken again as it was.
    /// </summary>
    public static async Task<string?> TakeAsync(CommonSettings common, ShotSettings shot, bool last, Action<string> tell)
    {
        if (Busy) return null;
        Busy = true;
        try
        {
            Rect? region = last ? shot.LastRegion : await RegionPicker.PickAsync();
            if (region is not { } r)
            {
                if (last) tell("지난 영역이 없습니다 · 먼저 영역 스크린샷을 찍으세요");
                return null;
            }
            if (!last)
            {
                shot.SetLastRegion(r);
                // Lets the picker's dimmed window leave the screen before the pixels are read.
                await Task.Delay(150);
            }
            return "스크린샷을 저장했습니다 · " + Save(r, common.OutputDirectory, common.FilePrefix);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.ExternalException)
        {
            return "스크린샷을 저장하지 못했습니다 · " + e.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    private static string Save(Rect r, string folder, string prefix)
    {
        Directory.CreateDirectory(folder);
        var stamp = $"{prefix}-shot-{DateTime.Now:yyyyMMdd-HHmmss}";
        var path = Path.Combine(folder, stamp + ".png");
        for (int i = 2; File.Exists(path); i++) path = Path.Combine(folder, $"{stamp}-{i}.png");
        int w = Math.Max(1, (int)Math.Round(r.Width)), h = Math.Max(1, (int)Math.Round(r.Height));
        using var bitmap = new System.Drawing.Bitmap(w, h);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
            g.CopyFromScreen((int)Math.Round(r.X), (int)Math.Round(r.Y), 0, 0, new System.Drawing.Size(w, h));
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }
}
