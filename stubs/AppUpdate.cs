namespace AX;

public static class AppUpdate
{
    public static void CheckInBackground(string name, bool holdMark) => throw new NotImplementedException();
    public static void ApplyOnExit() => throw new NotImplementedException();
}
