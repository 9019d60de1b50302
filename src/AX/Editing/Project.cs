namespace AX.Editing;

public enum TrackKind
{
    Video,
    Audio,
}

/// <summary>The two ends of a clip.</summary>
public enum ClipEdge
{
    Head,
    Tail,
}

/// <summary>Frames per second of a sequence; every position on the timeline is a frame number.</summary>
public readonly record struct FrameRate(double Fps)
{
    public static FrameRate Default { get; } = new(30);

    public double ToSeconds(long frames) => Fps > 0 ? frames / Fps : 0;

    public long RoundFrames(double seconds) => (long)Math.Round(seconds * Fps);
}

public sealed record Sequence(FrameRate FrameRate);

/// <summary>The export range (In, Out) and the loop range (LoopIn, LoopOut), each end optional.</summary>
public sealed record Marks(long? In = null, long? Out = null, long? LoopIn = null, long? LoopOut = null);

/// <summary>A piece of the timeline from Start to End, in sequence frames.</summary>
public abstract record Clip(string Id, string Name, long Start, long Length)
{
    public long End => Start + Length;
}

/// <summary>
/// A clip cut from a source file: In is the source frame shown at Start, SourceLength the source's
/// length in frames, and clips with the same Link move, split, trim and delete together.
/// </summary>
public abstract record MediaClip(string Id, string Name, long Start, long Length, string Source, long In, long SourceLength, string? Link)
    : Clip(Id, Name, Start, Length);

public sealed record VideoClip(string Id, string Name, long Start, long Length, string Source, long In, long SourceLength, string? Link)
    : MediaClip(Id, Name, Start, Length, Source, In, SourceLength, Link);

public sealed record AudioClip(string Id, string Name, long Start, long Length, string Source, long In, long SourceLength, string? Link)
    : MediaClip(Id, Name, Start, Length, Source, In, SourceLength, Link);

public sealed record Track(TrackKind Kind, IReadOnlyList<Clip> Clips);

/// <summary>An edit of one or more sources; immutable, so every edit makes a new Project.</summary>
public sealed record Project(Sequence Sequence, IReadOnlyList<Track> Tracks, Marks Marks);

/// <summary>Peak levels of a source's audio, one per Bucket seconds.</summary>
public sealed record Waveform(float[] Peaks, double Bucket);
