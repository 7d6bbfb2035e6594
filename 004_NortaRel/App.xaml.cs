using System.Windows;

namespace NortaRel;

/// <summary>The program's start: opens the main window.</summary>
public partial class App : Application
{
}
