using System.Windows;

namespace AX.Settings;

/// <summary>The screenshot settings: the last region taken.</summary>
public sealed class ShotSettings
{
    public ShotSettings(string? folder = null) => throw new NotImplementedException();
    public Rect? LastRegion => throw new NotImplementedException();
    public void SetLastRegion(Rect region) => throw new NotImplementedException();
    public void Reload() => throw new NotImplementedException();
    public static Rect? ToRect((double X, double Y, double W, double H)? frame) => throw new NotImplementedException();
}
