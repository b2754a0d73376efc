using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace ZalraNex;

/// <summary>
/// Application entry point. Avalonia boots <see cref="Initialize"/> first, then
/// hands control to <see cref="OnFrameworkInitializationCompleted"/>, which
/// creates the main window with the command-line arguments.
/// </summary>
public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow(Program.Args);
        }

        base.OnFrameworkInitializationCompleted();
    }
}
