/*
 * Entry point that stores the command-line arguments in Args for later reads, then starts the
 * Avalonia desktop app.
 */
using System;
using Avalonia;

namespace ZalraNex;

static class Program
{
    public static string[] Args { get; private set; } = Array.Empty<string>();

    [STAThread]
    public static void Main(string[] args)
    {
        Args = args;
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static Avalonia.AppBuilder BuildAvaloniaApp()
        => Avalonia.AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
