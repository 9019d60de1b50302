namespace AX.Shot;

/// <summary>Takes a region screenshot.</summary>
public static class ShotTaker
{
    public static bool Busy => throw new NotImplementedException();
}
