/*
 * Builds a settings window with four pages over a CommonSettingsHost. A side bar of tab buttons
 * swaps prebuilt page panels into one scrolling body. Each page reads its starting values from the
 * host and writes back through the host's setters inside Try. Editing is locked while the host
 * records, is busy or is closing. CheckLock runs on every page switch, on window activation, on
 * RecordingChanged and before every save, and it disables every page except About. Every outcome
 * goes to both the bottom status line and the host's Notify: a success message or the text of an
 * ArgumentException, IOException or UnauthorizedAccessException.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace AX.Settings;

/// <summary>The settings window: output, shortcuts, recording options and about.</summary>
public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Brushes are read from UiLook once per type. Back is used only when the application has no
    /// Brush under BgBrush, and Side also serves as the text boxes' border.
    /// </summary>
    private static readonly Brush Back = UiLook.Back;
    private static readonly Brush Side = UiLook.Bar;
    private static readonly Brush Field = UiLook.Header;
    private static readonly Brush Text = UiLook.Text;
    private static readonly Brush Muted = UiLook.Muted;
    private static readonly Brush Accent = UiLook.Red;
    private static readonly Brush Warn = UiLook.Orange;

    /// <summary>
    /// _pages holds one built panel per page for the window's life; only the Model entry is ever
    /// replaced, by OnRecordingChanged. _tabs uses the same keys so ShowPage can highlight the
    /// current tab.
    /// </summary>
    private readonly CommonSettingsHost _host;
    private readonly Dictionary<SettingsPage, FrameworkElement> _pages = [];
    private readonly Dictionary<SettingsPage, Button> _tabs = [];
    /// <summary>
    /// _body holds the current page inside the ScrollViewer; _status is the bottom line that Tell
    /// writes to.
    /// </summary>
    private readonly ContentControl _body = new();
    private readonly TextBlock _status = new() { Foreground = Muted, Margin = new Thickness(20, 6, 20, 10), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Visible only while CheckLock finds the host recording, busy or closing; otherwise collapsed.
    /// </summary>
    private readonly TextBlock _lock = new()
    {
        Text = "녹화 중이거나 작업 중에는 설정을 바꿀 수 없습니다", Foreground = Warn, Margin = new Thickness(20, 12, 20, 0),
    };
    /// <summary>
    /// Remembered so OnRecordingChanged can show the same page again after rebuilding the Model
    /// panel.
    /// </summary>
    private SettingsPage _page = SettingsPage.General;

    public SettingsWindow(CommonSettingsHost host)
    {
        _host = host;
        Title = "설정 · " + host.About.Name;
        Width = 660;
        Height = 580;
        MinWidth = 540;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The ?. and as keep this from failing when there is no current Application or the
        // resource is not a Brush; Back is the fallback.
        Background = Application.Current?.TryFindResource("BgBrush") as Brush ?? Back;
        Foreground = Text;
        TitleBarTheme.Apply(this);

        var side = new StackPanel { Background = Side, Width = 130 };
        // Each iteration's page is its own variable, so every tab's Click lambda opens its own
        // page.
        foreach (var (page, label) in new[] { (SettingsPage.General, "일반"), (SettingsPage.Shortcuts, "단축키"), (SettingsPage.Model, "녹화"), (SettingsPage.About, "정보") })
        {
            var tab = new Button
            {
                Content = label, Foreground = Text, BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(18, 9, 18, 9),
            };
            tab.Click += (_, _) => ShowPage(page);
            _tabs[page] = tab;
            side.Children.Add(tab);
        }
        // All pages are built once, so switching tabs keeps unsaved edits in the other pages'
        // controls.
        _pages[SettingsPage.General] = GeneralPage();
        _pages[SettingsPage.Shortcuts] = ShortcutsPage();
        _pages[SettingsPage.Model] = ModelPage();
        _pages[SettingsPage.About] = AboutPage();

        // DockPanel docks children in the order they are added. The side bar, lock text and status
        // line must come before the ScrollViewer, which as the last child fills the remaining
        // space.
        var dock = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        DockPanel.SetDock(_lock, Dock.Top);
        DockPanel.SetDock(_status, Dock.Bottom);
        foreach (var part in new UIElement[] { side, _lock, _status })
            dock.Children.Add(part);
        dock.Children.Add(new ScrollViewer
        {
            Content = _body, Padding = new Thickness(20, 12, 20, 12), VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        Content = dock;

        // Unsubscribing on Closed stops the host from rebuilding pages for a closed window and
        // from keeping a reference to it.
        host.RecordingChanged += OnRecordingChanged;
        Closed += (_, _) => host.RecordingChanged -= OnRecordingChanged;
        // RecordingChanged follows the saved options; recording, busy and closing change without it,
        // so the lock is checked again on activation and before each save.
        Activated += (_, _) => CheckLock();
        // Shows the General page first, which also applies the initial lock state.
        ShowPage(_page);
    }

    /// <summary>
    /// Puts the stored panel into the body, gives only the current tab the Field background, and
    /// rechecks the lock so a page shown while locked is disabled at once.
    /// </summary>
    public void ShowPage(SettingsPage page)
    {
        _page = page;
        _body.Content = _pages[page];
        foreach (var (key, tab) in _tabs)
            tab.Background = key == page ? Field : Brushes.Transparent;
        CheckLock();
    }

    /// <summary>Turns editing off while the host records, is busy or closes; true when it is off.</summary>
    private bool CheckLock()
    {
        // All three host flags are read on every call rather than cached, because recording, busy
        // and closing change without any event here.
        var locked = _host.IsRecording || _host.IsBusy || _host.IsClosing;
        _lock.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        // About is never disabled; every other page follows locked. Returning locked lets Try
        // refuse a save with a single call.
        foreach (var (key, view) in _pages)
            view.IsEnabled = key == SettingsPage.About || !locked;
        return locked;
    }

    /// <summary>The recording page shows the saved options again, and the lock follows the host.</summary>
    private void OnRecordingChanged(object? sender, EventArgs e)
    {
        // The new panel replaces the old one and drops any unsaved edits on that page. ShowPage
        // then displays it if it is the current page and rechecks the lock.
        _pages[SettingsPage.Model] = ModelPage();
        ShowPage(_page);
    }

    private FrameworkElement GeneralPage()
    {
        // The button lambdas capture common, so both the dialog and the prefix save write to the
        // host's Common object.
        var common = _host.Common;
        var folder = Box(common.OutputDirectory);
        // The folder can change only through the dialog. After a successful set, the text is read
        // back from common, so it shows the value as the setter stored it.
        folder.IsReadOnly = true;
        var pick = Btn("바꾸기…", () =>
        {
            var dialog = new OpenFolderDialog { Title = "저장 폴더", InitialDirectory = common.OutputDirectory };
            // The box updates only when the dialog is confirmed and Try succeeds; a lock or a
            // rejected folder leaves the old text.
            if (dialog.ShowDialog(this) == true && Try(() => common.SetOutputDirectory(dialog.FolderName), "저장 폴더를 바꿨습니다"))
                folder.Text = common.OutputDirectory;
        });
        var prefix = Box(common.FilePrefix);
        // The prefix is trimmed before saving. Any rejection from SetFilePrefix as an
        // ArgumentException appears in the status line.
        var save = Btn("저장", () => Try(() => common.SetFilePrefix(prefix.Text.Trim()), "파일 이름 앞부분을 저장했습니다"));
        return Page(Heading("저장"), Row("저장 폴더", folder, pick), Row("파일 이름 앞부분", prefix, save));
    }

    private FrameworkElement ShortcutsPage()
    {
        // Each shortcut row is paired with its box so the save button can validate and collect all
        // of them together.
        var boxes = new List<(ShortcutDef Row, TextBox Box)>();
        var parts = new List<UIElement> { Heading("전역 단축키 · 칸을 누르고 새 키를 누르세요") };
        foreach (var row in _host.ShortcutRows)
        {
            // A row with no saved shortcut starts with an empty box.
            var box = Box(_host.Common.ShortcutFor(row.Id) ?? "");
            box.IsReadOnly = true;
            // The box is read-only and marks every key as handled, so typing never edits it. Only
            // a full combination from KeyText replaces the text; pressing modifiers alone leaves
            // it unchanged.
            box.PreviewKeyDown += (_, e) =>
            {
                e.Handled = true;
                if (KeyText(e) is { } text) box.Text = text;
            };
            boxes.Add((row, box));
            parts.Add(Row(row.Label, box));
        }
        parts.Add(Btn("저장", () =>
        {
            // The property pattern matches only when some box's text fails to parse. The save then
            // stops and names the first such row's label.
            if (boxes.FirstOrDefault(b => !ShortcutKey.TryParse(b.Box.Text, out _)) is { Row: { } bad })
            {
                Tell(bad.Label + " · 쓸 수 없는 키입니다");
                return;
            }
            // Runs only after every text parsed. All rows go to SaveShortcuts in one Id-to-text
            // map, so they are saved as one set.
            Try(() => _host.SaveShortcuts(boxes.ToDictionary(b => b.Row.Id, b => b.Box.Text)), "단축키를 저장했습니다");
        }));
        // The spread turns the list into Page's params array in the same order.
        return Page([.. parts]);
    }

    /// <summary>The pressed key as "Ctrl+Shift+R"; null while only modifiers are down.</summary>
    private static string? KeyText(KeyEventArgs e)
    {
        var key = e.Pressed();
        // A bare modifier returns null, so the box keeps its old text until a real key completes
        // the combination.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
            return null;
        // WPF's modifier flags are the Win32 ones ShortcutKey holds, so its text reads back with TryParse.
        return new ShortcutKey((int)Keyboard.Modifiers, KeyInterop.VirtualKeyFromKey(key)).ToString();
    }

    private FrameworkElement ModelPage()
    {
        // Every control starts from the host's saved options; the save later builds a copy of
        // saved with the edited fields replaced.
        var saved = _host.SavedRecording;
        // The preset list ends with a custom entry tagged with the string custom. Follow treats
        // any tag that EncodingProfile.Find does not match as editable.
        var preset = Combo(EncodingProfile.Presets.Select(p => ((object)p.Id, p.ToString())).Append(("custom", "직접 설정")), saved.Preset);
        var fps = Combo(EncodingProfile.Rates.Select(f => ((object)f, $"{f} fps")), saved.Fps);
        // The Mbps field is free text and is parsed only when saving.
        var mbps = Box(saved.ReferenceMbps.ToString());
        // A named preset fixes fps and Mbps; only "custom" lets them be edited.
        void Follow()
        {
            // Select adds a missing value as a new item, so a preset whose fps is not in Rates
            // still shows in the list.
            var named = EncodingProfile.Find(Value<string>(preset));
            fps.IsEnabled = mbps.IsEnabled = named is null;
            if (named is null) return;
            Select(fps, named.Fps);
            mbps.Text = named.ReferenceMbps.ToString();
        }
        preset.SelectionChanged += (_, _) => Follow();
        // Called once so the fps and Mbps controls start enabled or disabled to match the saved
        // preset.
        Follow();
        var codec = Combo(EncodingProfile.Codecs.Select(c => ((object)c, c)), saved.Codec);
        var system = Check("시스템 소리", saved.SystemAudio);
        var systemDevice = Combo(Devices(DataFlow.Render), saved.SystemDevice);
        var systemVolume = Volume(saved.SystemVolume);
        var mic = Check("마이크", saved.Microphone);
        var micDevice = Combo(Devices(DataFlow.Capture), saved.MicDevice);
        var micVolume = Volume(saved.MicVolume);
        // These int values are boxed into the Tags, so Value<int> unboxes them at save time.
        var rate = Combo([(44100, "44.1 kHz"), (48000, "48 kHz")], saved.SampleRate);
        var channels = Combo([(1, "모노"), (2, "스테레오")], saved.Channels);
        var kbps = Combo(EncodingProfile.AudioKbps.Select(k => ((object)k, $"{k} kbps")), saved.AudioKbps);
        // The cursor option is read and saved through its own host members, outside the recording
        // options.
        var cursor = Check("마우스 커서 녹화", _host.CaptureCursor);

        var save = Btn("저장", () =>
        {
            // Text that is not a number becomes 0, which the host rejects with its own message.
            int.TryParse(mbps.Text, out var reference);
            // The with expression keeps every field of saved that this page does not edit and
            // takes the rest from the controls.
            var value = saved with
            {
                Preset = Value<string>(preset), Fps = Value<int>(fps), ReferenceMbps = reference, Codec = Value<string>(codec),
                SystemAudio = system.IsChecked == true, SystemDevice = Value<string>(systemDevice), SystemVolume = systemVolume.Value,
                Microphone = mic.IsChecked == true, MicDevice = Value<string>(micDevice), MicVolume = micVolume.Value,
                SampleRate = Value<int>(rate), Channels = Value<int>(channels), AudioKbps = Value<int>(kbps),
            };
            // Both saves share one Try. If SaveRecording throws, SetCaptureCursor does not run and
            // the status line shows the error.
            Try(() =>
            {
                _host.SaveRecording(value);
                _host.SetCaptureCursor(cursor.IsChecked == true);
            }, "녹화 설정을 저장했습니다");
        });
        // The host's restore method goes straight to Try, so it is also refused while locked. The
        // controls change only if RecordingChanged rebuilds the page.
        var restore = Btn("NVIDIA 기본값으로", () => Try(_host.RestoreNvidiaDefaults, "NVIDIA 기본값으로 되돌렸습니다"));
        // Rows with an empty label still reserve the label column, so their checkbox or buttons
        // line up with the labeled controls.
        return Page(
            Heading("영상"), Row("압축률", preset), Row("초당 프레임", fps), Row("기준 Mbps", mbps), Row("코덱", codec), cursor,
            Heading("소리"), Row("", system), Row("장치", systemDevice), Row("음량", systemVolume),
            Row("", mic), Row("장치", micDevice), Row("음량", micVolume),
            Row("샘플레이트", rate), Row("채널", channels), Row("비트레이트", kbps),
            Row("", save, restore));
    }

    /// <summary>
    /// The page has no inputs, which is why CheckLock leaves it enabled.
    /// </summary>
    private FrameworkElement AboutPage() => Page(
        new TextBlock { Text = _host.About.Name, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Accent },
        new TextBlock { Text = "버전 " + _host.About.Version, Foreground = Muted, Margin = new Thickness(0, 6, 0, 0) });

    /// <summary>"" is the system's default device, listed first.</summary>
    private static List<(object, string)> Devices(DataFlow flow)
    {
        // The empty-string entry comes first, so a saved empty device selects it in Combo.
        var list = new List<(object, string)> { ("", "기본 장치") };
        try
        {
            // The enumerator and each device are disposed here. Only Active endpoints are listed;
            // a saved device that is not active is added later by Select under its raw ID.
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
                using (device) list.Add((device.ID, device.FriendlyName));
        }
        catch (COMException) { } // without the audio service only the default is offered
        return list;
    }

    /// <summary>
    /// Returns true only when the window is not locked and save ran without throwing. A lock
    /// returns false with only the lock text showing. Exceptions other than the three listed are
    /// not caught here.
    /// </summary>
    private bool Try(Action save, string done)
    {
        // A recording may have started since the lock was last checked.
        if (CheckLock()) return false;
        try
        {
            save();
            Tell(done);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            Tell(ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Every message goes to the window's status line and also to the host's Notify.
    /// </summary>
    private void Tell(string text)
    {
        _status.Text = text;
        _host.Notify(text);
    }

    /// <summary>
    /// Stacks the parts vertically in the given order. Row reuses this and switches it to
    /// horizontal.
    /// </summary>
    private static StackPanel Page(params UIElement[] parts)
    {
        var page = new StackPanel();
        foreach (var part in parts) page.Children.Add(part);
        return page;
    }

    private static TextBlock Heading(string text) =>
        new() { Text = text, Foreground = Muted, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 6) };

    private static StackPanel Row(string label, params UIElement[] controls)
    {
        // The fixed label width of 130 keeps the controls aligned in one column across rows.
        var row = Page([new TextBlock { Text = label, Width = 130, VerticalAlignment = VerticalAlignment.Center }, .. controls]);
        row.Orientation = Orientation.Horizontal;
        row.Margin = new Thickness(0, 3, 0, 3);
        return row;
    }

    private static TextBox Box(string text) => new()
    {
        Text = text, MinWidth = 220, Padding = new Thickness(4, 3, 4, 3), Background = Field, Foreground = Text, CaretBrush = Text,
        BorderBrush = Side, VerticalContentAlignment = VerticalAlignment.Center,
    };

    private static Button Btn(string text, Action click)
    {
        var button = new Button
        {
            Content = text, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0),
            Background = Field, Foreground = Text, BorderBrush = Muted,
        };
        button.Click += (_, _) => click();
        return button;
    }

    private static CheckBox Check(string text, bool on) =>
        new() { Content = text, IsChecked = on, Foreground = Text, Margin = new Thickness(0, 4, 0, 4), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>0 to 2, as the recorder takes it; 1 is the source's own level.</summary>
    private static Slider Volume(double value) => new()
    {
        Minimum = 0, Maximum = 2, Value = value, Width = 220, TickFrequency = 0.05, IsSnapToTickEnabled = true,
        AutoToolTipPlacement = System.Windows.Controls.Primitives.AutoToolTipPlacement.TopLeft, AutoToolTipPrecision = 2,
    };

    /// <summary>
    /// Each item keeps its value in Tag and its text as Content. The current value is selected even
    /// when no item carries it.
    /// </summary>
    private static ComboBox Combo(IEnumerable<(object Value, string Label)> items, object current)
    {
        var box = new ComboBox { MinWidth = 220 };
        foreach (var (value, label) in items)
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        Select(box, current);
        return box;
    }

    /// <summary>Selects the item of this value, adding it when the list lacks it (an unplugged device, an older value).</summary>
    private static void Select(ComboBox box, object value)
    {
        // Equals compares boxed values by value, so a boxed 30 matches a tag of 30. A string tag
        // never matches an int value.
        var item = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, value));
        // The added item shows value.ToString(), e.g. an inactive device ID. This lets the saved
        // choice pass through a save unchanged.
        if (item is null) box.Items.Add(item = new ComboBoxItem { Content = value.ToString(), Tag = value });
        box.SelectedItem = item;
    }

    /// <summary>
    /// Assumes a selected item whose Tag is a T; Combo and Select always leave one selected.
    /// </summary>
    private static T Value<T>(ComboBox box) => (T)((ComboBoxItem)box.SelectedItem).Tag;
}
