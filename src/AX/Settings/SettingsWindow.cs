using System.Windows;

namespace AX.Settings;

/// <summary>The settings window: output, shortcuts, recording options and about.</summary>
public sealed class SettingsWindow : Window
{
    public SettingsWindow(CommonSettingsHost host) => throw new NotImplementedException();
    public void ShowPage(SettingsPage page) => throw new NotImplementedException();
}
