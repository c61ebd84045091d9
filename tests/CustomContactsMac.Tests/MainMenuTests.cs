/*
 * Headless Avalonia tests that drive the main window's menu by caption and check which windows
 * remain visible afterward.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CustomContactsMac.Views;

namespace CustomContactsMac.Tests;

public class MainMenuTests
{
    [AvaloniaFact]
    public void About_opens_and_Close_closes_it()
    {
        var main = new MainWindow();
        main.Show();

        main.Click("About");
        // Single() fails the test unless exactly one About window is owned by the main window.
        var about = main.OwnedWindows.OfType<AboutWindow1>().Single();
        about.Click("Close");

        Assert.False(about.IsVisible);
        Assert.True(main.IsVisible);
    }

    [AvaloniaFact]
    public void Exit_closes_the_program_only_on_Yes()
    {
        var main = new MainWindow();
        main.Show();

        main.Click("Exit Application");
        main.Answer("No");
        Assert.True(main.IsVisible);

        // The exit prompt is reopened so that Yes is tested after No.
        main.Click("Exit Application");
        main.Answer("Yes");
        Assert.False(main.IsVisible);
    }
}
