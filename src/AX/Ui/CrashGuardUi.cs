using System.Windows;

namespace AX.Ui;

public static class CrashGuardUi
{
    public static void Install(Application app) => throw new NotImplementedException();
}
