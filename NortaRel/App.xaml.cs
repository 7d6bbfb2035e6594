using System.Windows;
using NortaRel.Services;

namespace NortaRel;

/// <summary>
/// The program's start: loads the saved language, then opens the main window, which reads the
/// start options (started minimized it hides to the tray once loaded).
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Before the main window exists, so its strings come up in the saved language.
        LanguageService.Initialize();
        base.OnStartup(e);
    }
}
