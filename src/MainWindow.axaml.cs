/*
 * Acts as the app's main menu: each feature button creates a new window and shows it with this
 * window as owner. The input, browse, import and append windows open modeless, so repeated clicks
 * can leave several open at once. The About box and the exit prompt are modal and awaited. The
 * exit handler builds its Yes/No dialog in code and closes this window only when that dialog
 * returns true. The link handlers pass an address to the OS shell through OpenExternalLink, which
 * shows any failure in a small window instead of letting it escape the click handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Media.Fonts;
using System;
using System.Diagnostics;
using Avalonia.Markup.Xaml;

namespace CustomContactsMac.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the XAML layout, whose Click attributes bind the buttons to the handlers below.
        InitializeComponent();
    }

    private void InputEditData_Click(object? sender, RoutedEventArgs e)
    {
        var window = new Input_Edit_Contact_Data();
        // Unlike the other child windows, no startup location is set here, so placement is left to
        // the window's own defaults.
        window.Show(this);
    }

    private void GenerateReports_Click(object? sender, RoutedEventArgs e)
    {
        var window = new Output_Contact_Data
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        window.Show(this);
    }

    private void ImportDatabase_Click(object? sender, RoutedEventArgs e)
    {
        var window = new ImportDatabase
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        window.Show(this);
    }

    private async void About_Click(object? sender, RoutedEventArgs e)
    {
        var window = new AboutWindow1();
        // The handler is async void because event handlers return void. Awaiting ShowDialog keeps
        // the main window blocked until the About box closes.
        await window.ShowDialog(this);
    }

    private void AppendDatabase_Click(object? sender, RoutedEventArgs e)
    {
        var window = new AppendDatabase
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        window.Show(this);
    }

    private async void ExitApplicationButton_Click(object? sender, RoutedEventArgs e)
    {
        const string ExitMsg =
            "Have you saved all your work?\n\n" +
            "Are you sure you want to exit?";

        var dialog = new Window
        {
            Title = "Exit Application",
            Width = 420,
            Height = 200,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };

        var yesButton = new Button
        {
            Content = "Yes",
            Width = 90
        };

        var noButton = new Button
        {
            Content = "No",
            Width = 90
        };

        // Close(true) becomes the value returned by ShowDialog<bool> below.
        yesButton.Click += (_, _) =>
        {
            dialog.Close(true);
        };

        noButton.Click += (_, _) =>
        {
            dialog.Close(false);
        };

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 20
        };

        buttonPanel.Children.Add(yesButton);
        buttonPanel.Children.Add(noButton);

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 25,
            Children =
            {
                new TextBlock
                {
                    Text = ExitMsg,
                    TextAlignment = Avalonia.Media.TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                },
                buttonPanel
            }
        };

        // Closing the dialog from its title bar passes no result, so this yields default(bool),
        // which is false, and the app stays open.
        bool result = await dialog.ShowDialog<bool>(this);

        if (result)
        {
            Close();
        }
    }

    private void EmailLink_Click(object? sender, RoutedEventArgs e)
    {
        OpenExternalLink("mailto:contact@contacts-author.example");
    }

    private void WebsiteLink_Click(object? sender, RoutedEventArgs e)
    {
        OpenExternalLink("https://www.contacts-author.example");
    }

    private void OpenExternalLink(string address)
    {
        try
        {
            // UseShellExecute = true lets the OS choose the handler for mailto: and https:
            // addresses. Without it, Process.Start would try to run the address as a program file.
            Process.Start(new ProcessStartInfo
            {
                FileName = address,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            // The exception text is shown to the user, not rethrown, so a missing mail or web
            // handler cannot crash the click handler.
            ShowPlaceholder("Unable to open link:\n" + ex.Message);
        }
    }

    /// <summary>
    /// The same string serves as both the window title and the first line of the body text.
    /// </summary>
    private void ShowPlaceholder(string title)
    {
        var window = new Window
        {
            Title = title,
            Width = 500,
            Height = 250,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new TextBlock
            {
                Text = title + "\n\nThis window will be converted next.",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = Avalonia.Media.TextAlignment.Center
            }
        };

        window.Show(this);
    }
}
