/*
 * Starts the program: builds the Avalonia application for the desktop and runs it with a classic
 * desktop lifetime, whose main window is the main menu.
 */
using Avalonia;

namespace CustomContactsMac;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
