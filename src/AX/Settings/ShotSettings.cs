/*
 * Keeps the last screenshot region as a nullable Rect in a SettingsBook file named shot.json,
 * stored in the given folder or the default settings folder. Read turns the lastRegion entry into
 * a Rect, or null when ParseFrame yields no frame. Write leaves the key out when there is no
 * region. SetLastRegion commits a new region.
 */
using System.IO;
using System.Windows;

namespace AX.Settings;

/// <summary>The screenshot settings: the last region taken.</summary>
public sealed class ShotSettings(string? folder = null)
    : SettingsBook<Rect?>(Path.Combine(folder ?? SettingsFolder.Default, FileName), null)
{
    public const string FileName = "shot.json";

    /// <summary>The region of the last screenshot, which "shot.lastRegion" takes again.</summary>
    public Rect? LastRegion => Current;
    public void SetLastRegion(Rect region) => Commit(region);

    public static Rect? ToRect((double X, double Y, double W, double H)? frame) =>
        frame is var (x, y, w, h) ? new Rect(x, y, w, h) : null;

    protected override IReadOnlyCollection<string> Dropped => [];

    protected override void Read(Dictionary<string, string> saved, ref Rect? state) =>
        state = ToRect(ParseFrame(saved.GetValueOrDefault("lastRegion")));

    protected override Dictionary<string, string> Write(Rect? state) =>
        state is { } r ? new() { ["lastRegion"] = FormatFrame(r.X, r.Y, r.Width, r.Height) } : [];
}
