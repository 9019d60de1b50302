#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace EVRARO;

public sealed class CaptureSettings : SettingsBook<CaptureSettings.State>
{
    public const string FileName = "zendevan.json";

    /// <summary>
    /// Defaults match RestoreNvidiaDefaults: 60 fps, h264_nvenc, the "60h" preset and 48 kHz stereo
    /// audio at 192 kbps.
    /// </summary>
    public CaptureSettings(string folder = null)
        : base(Path.Combine(folder ?? SettingsFolder.Default, FileName), new State(RecordingOptions.Defaults, false, [])) { }

    public RecordingOptions Recording => Current.Recording;
    public bool CaptureCursor => Current.CaptureCursor;
    public IReadOnlyList<QualityPreset> UserPresets => Current.UserPresets;
    public Rect? Bounds => Current.Bounds;
    /// <summary>하드웨어 인코더를 마지막으로 확인한 키.</summary>
    public string NvencChecked => Current.NvencChecked;
    /// <summary>창이 다른 창보다 맨 위에 머무름(기본 켬).</summary>
    public bool Pinned => Current.Pinned;
    /// <summary>편집 창 자리와 크기.</summary>
    public Rect? EditBounds => Current.EditBounds;
    /// <summary>탐색기의 모양.</summary>
    public ZendevanExplorerLook EditLook => Current.EditLook;

    /// <summary>
    /// These keys are removed from the saved file when the state has no value for them.
    /// </summary>
    protected override IReadOnlyCollection<string> Dropped => ["overlayBounds", "editBounds"];

    protected override void Read(Dictionary<string, string> saved, ref State state)
    {
        // An invalid recording block keeps the default options instead of failing the whole load.
        if (saved.TryGetValue("recording", out var raw))
            try
            {
                if (JsonSerializer.Deserialize<RecordingOptions>(raw) is { } options)
                    state = state with { Recording = ValidateRecording(options) };
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException) { }

        // Saved preset ids are resolved and cleaned again on every load, so an edited file can't
        // bring back duplicates or more than 12 entries.
        if (Json<string[]>(saved, "userPresets") is { } presets)
            state = state with { UserPresets = CleanPresets(presets.Select(EncodingProfile.Find)) };

        var editLook = Json<ZendevanExplorerLook>(saved, "editLook")?.Clean();
        var stamp = saved.GetValueOrDefault("nvencChecked");
        state = state with
        {
            CaptureCursor = Flag(saved, "captureCursor", false),
            Pinned = Flag(saved, "pinned", true),
            Bounds = ShotSettings.ToRect(ParseFrame(saved.GetValueOrDefault("overlayBounds"))),
            EditBounds = ShotSettings.ToRect(ParseFrame(saved.GetValueOrDefault("editBounds"))),
            EditLook = editLook,
            NvencChecked = stamp is { Length: > 0 and < 2000 } ? stamp : null,
        };
    }

    /// <summary>
    /// Optional fields are written only when set; absent keys fall under Dropped or keep the
    /// defaults on read.
    /// </summary>
    protected override Dictionary<string, string> Write(State state)
    {
        var values = new Dictionary<string, string>
        {
            ["captureCursor"] = state.CaptureCursor.ToString(),
            ["pinned"] = state.Pinned.ToString(),
            ["recording"] = JsonSerializer.Serialize(state.Recording),
            ["userPresets"] = JsonSerializer.Serialize(state.UserPresets.Select(p => p.Id).ToArray()),
        };
        if (state.Bounds is { } rect)
            values["overlayBounds"] = FormatFrame(rect.X, rect.Y, rect.Width, rect.Height);
        if (state.NvencChecked is { } checkedKey)
            values["nvencChecked"] = checkedKey;
        if (state.EditLook is { } look)
            values["editLook"] = JsonSerializer.Serialize(look);
        if (state.EditBounds is { } edit)
            values["editBounds"] = FormatFrame(edit.X, edit.Y, edit.Width, edit.Height);
        return values;
    }

    public sealed record State(RecordingOptions Recording, bool CaptureCursor, IReadOnlyList<QualityPreset> UserPresets, Rect? Bounds = null, string NvencChecked = null, bool Pinned = true, Rect? EditBounds = null, ZendevanExplorerLook EditLook = null);

    /// <summary>
    /// Throws ArgumentException on any out-of-range value; both volumes must be finite and within 0
    /// to 2, and the reference rate within 1 to 250 Mbps.
    /// </summary>
    public static RecordingOptions ValidateRecording(RecordingOptions value)
    {
        // Device ids that are blank or longer than 260 characters become "", which is cleaned
        // before validation.
        value = value with { MicDevice = CleanDevice(value.MicDevice), SystemDevice = CleanDevice(value.SystemDevice) };
        if (!EncodingProfile.IsFps(value.Fps) || !EncodingProfile.IsCodec(value.Codec) ||
            !double.IsFinite(value.SystemVolume) || value.SystemVolume is < 0 or > 2 ||
            !double.IsFinite(value.MicVolume) || value.MicVolume is < 0 or > 2 ||
            !EncodingProfile.IsValidAudio(value.SampleRate, value.Channels, value.AudioKbps) ||
            value.ReferenceMbps is < 1 or > 250)
            throw new ArgumentException("지원하지 않는 녹화 설정");

        // 이름이 있는 기준 압축률이면 Preset의 fps·Mbps가 단일 진실이다, 저장 파일이나 손수 짠 호출이 서로 다른 값을 보내도 같아진다.
        if (EncodingProfile.Find(value.Preset) is { } canonical)
            return value with { Fps = canonical.Fps, ReferenceMbps = canonical.ReferenceMbps, Bitrate = 0 };
        // Any preset name other than a known one or "custom" is rejected; either way Bitrate is
        // reset to 0.
        if (value.Preset != "custom") throw new ArgumentException("지원하지 않는 녹화 설정");
        return value with { Bitrate = 0 };
    }

    /// <summary>낡은 저장 파일과 손수 짠 값에서 같은 (fps, 기준) 쌍이 목록에 둘 실리거나 목록이 끝없이 불어나지 않게 한다.</summary>
    private static IReadOnlyList<QualityPreset> CleanPresets(IEnumerable<QualityPreset> presets)
    {
        var kept = new List<QualityPreset>();
        foreach (var preset in presets)
        {
            // Presets with unreadable ids are dropped, and each one is rebuilt from its parsed fps
            // and Mbps so the ids have one form.
            if (preset is null || !EncodingProfile.TryReadUserPreset(preset.Id, out var fps, out var mbps)) continue;
            var clean = EncodingProfile.UserPreset(fps, mbps);
            // A user preset that repeats a built-in (fps, Mbps) pair, or an id already kept, is
            // skipped.
            if (EncodingProfile.Presets.Any(p => p.Fps == fps && p.ReferenceMbps == mbps) ||
                kept.Any(p => p.Id == clean.Id)) continue;
            kept.Add(clean);
            // The list is capped at 12; later entries are dropped.
            if (kept.Count == 12) break;
        }
        return kept;
    }

    public void SetRecording(RecordingOptions value) => Commit(Current with { Recording = ValidateRecording(value) });
    public void SetCaptureCursor(bool enabled) => Commit(Current with { CaptureCursor = enabled });
    public void SetPinned(bool on)
    {
        // Skipping unchanged values avoids a write when the pin state is the same.
        if (on != Pinned) Commit(Current with { Pinned = on });
    }
    public void SetNvencChecked(string key) => Commit(Current with { NvencChecked = key });
    public void SetUserPresets(IEnumerable<QualityPreset> presets) => Commit(Current with { UserPresets = CleanPresets(presets) });

    public void RestoreNvidiaDefaults() => Commit(Current with
    {
        Recording = ValidateRecording(RecordingOptions.Defaults),
        CaptureCursor = false,
    });

    public void SetEditBounds(Rect bounds)
    {
        // Rectangles with zero or negative size are ignored so a collapsed window never overwrites
        // the saved bounds.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        Commit(Current with { EditBounds = bounds });
    }

    public void SetEditLook(ZendevanExplorerLook look)
    {
        // The look is cleaned before comparing, so only real changes are written.
        var clean = look.Clean();
        if (clean != EditLook) Commit(Current with { EditLook = clean });
    }

    public void SetBounds(Rect bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        Commit(Current with { Bounds = bounds });
    }

    internal static string CleanDevice(string id) =>
        !string.IsNullOrWhiteSpace(id) && id.Length <= 260 ? id : "";
}
