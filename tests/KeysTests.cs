/*
 * Checks the shortcut catalogue against the key parser. Each used id needs a default that parses
 * and prints back unchanged. Defaults may not clash within a group or among all global shortcuts.
 * TryParse must turn text into a modifier mask and virtual key, or fail and leave a default value.
 */
namespace Zendevan.Tests;

public class KeysTests
{
    // Every shortcut id the first commit's code names (CaptureDirector, CaptureHost, ZendevanEditor,
    // CaptureSettingsHost's "창 전환" row).
    private static readonly string[] UsedIds =
    [
        "record.start", "record.pause", "record.resume", "record.stop", "shot.capture", "shot.lastRegion",
        "tab.switch", "edit.play", "edit.split", "edit.delete", "edit.undo", "edit.redo", "edit.export",
        "edit.selectionStart", "edit.selectionEnd", "edit.in", "edit.out", "edit.prev", "edit.next",
    ];

    [Fact]
    public void EveryUsedIdHasADefaultThatParsesAndNoDefaultsCollide()
    {
        foreach (var id in UsedIds)
        {
            // Assert.NotNull throws on an unknown id, so def.Default is never read through null.
            var def = Shortcuts.Find(id);
            Assert.NotNull(def);
            Assert.True(ShortcutKey.TryParse(def.Default, out var key), id);
            // The default is written the way the settings window writes keys back.
            Assert.Equal(def.Default, key.ToString());
        }
        Assert.Null(Shortcuts.Find("edit.nothing"));
        Assert.Equal(Shortcuts.All.Count, Shortcuts.All.Select(s => s.Id).Distinct().Count());

        // An unparsable default maps to default(ShortcutKey), so two of them in one group would
        // count as a clash.
        ShortcutKey Key(ShortcutDef s) => ShortcutKey.TryParse(s.Default, out var k) ? k : default;
        foreach (var group in Shortcuts.All.GroupBy(s => s.Group))
            Assert.Equal(group.Count(), group.Select(Key).Distinct().Count());
        var globals = Shortcuts.All.Where(s => Shortcuts.GlobalGroups.Contains(s.Group)).ToList();
        Assert.Equal(globals.Count, globals.Select(Key).Distinct().Count());
        // Only the recording and screenshot keys are global.
        Assert.All(globals, s => Assert.Matches(@"^(record|shot)\.", s.Id));
        Assert.Equal(6, globals.Count);
    }

    [Fact]
    public void ParsesKeyTextIntoWin32FlagsAndVirtualKeys()
    {
        (string Text, int Mods, int Vk)[] good =
        [
            ("Ctrl+Shift+R", 6, 0x52), ("Alt+F9", 1, 0x78), ("Space", 0, 0x20), ("Delete", 0, 0x2E),
            ("Left", 0, 0x25), ("[", 0, 0xDB), ("i", 0, 0x49), ("Win+7", 8, 0x37), (" ctrl + alt + s ", 3, 0x53),
        ];
        // The table fixes the modifier bits as Alt=1, Ctrl=2, Shift=4 and Win=8. So " ctrl + alt +
        // s " gives 2+1=3 with key 0x53, showing that spaces and letter case do not matter.
        foreach (var (text, mods, vk) in good)
        {
            Assert.True(ShortcutKey.TryParse(text, out var key), text);
            Assert.Equal(new ShortcutKey(mods, vk), key);
        }
        ShortcutKey.TryParse("shift+ctrl+r", out var canonical);
        Assert.Equal("Ctrl+Shift+R", canonical.ToString());

        // Each of these fails: a bare or dangling plus, a doubled or unknown modifier, an unknown
        // key name, a modifier after the key, two keys, and F25.
        string?[] bad = [null, "", "Ctrl", "Ctrl+Shift", "Ctrl+", "+A", "Ctrl+Ctrl+A", "Hyper+A", "Ctrl+Foo", "A+Ctrl", "A+B", "F25"];
        foreach (var text in bad)
        {
            Assert.False(ShortcutKey.TryParse(text, out var key), text);
            Assert.Equal(default, key);
        }
    }
}
