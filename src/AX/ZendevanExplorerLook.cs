/*
 * Holds explorer display settings as an immutable record; Clean returns a repaired copy with bad
 * values replaced.
 */
using System;

namespace AX;

/// <summary>
/// everything about how the explorer shows a folder.
/// </summary>
public sealed record ZendevanExplorerLook(
    string Mode = "list",
    double ListSize = 40,
    double TileSize = 120,
    bool TreeOpen = true,
    double TreeWidth = 170,
    bool Images = true,
    bool Videos = true,
    bool Scrub = true,
    bool Folded = false,
    double PanelWidth = 330) {
    /// <summary>
    /// Clean keeps Mode only if it matches an entry here exactly, otherwise it becomes list.
    /// </summary>
    public static readonly string[] Modes = { "list", "tiles", "columns" };

    /// <summary>
    /// Non-finite sizes fall back to defaults and finite ones are clamped, so a TreeWidth of 500
    /// becomes 420. Videos is forced on whenever Images is off.
    /// </summary>
    public ZendevanExplorerLook Clean() => this with {
        Mode = Array.IndexOf(Modes, Mode) >= 0 ? Mode : "list",
        ListSize = double.IsFinite(ListSize) ? Math.Clamp(ListSize, 0, 100) : 40,
        TileSize = ExplorerLook.ClampTreeTile(TileSize),
        TreeWidth = double.IsFinite(TreeWidth) ? Math.Clamp(TreeWidth, 110, 420) : 170,
        Videos = Videos || !Images,
        PanelWidth = double.IsFinite(PanelWidth) ? Math.Clamp(PanelWidth, 240, 760) : 330
    };
}
