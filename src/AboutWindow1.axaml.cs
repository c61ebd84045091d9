/*
 * Shows the About box. Close_Click closes it, which completes the caller's awaited ShowDialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace CustomContactsMac.Views;

public partial class AboutWindow1 : Window
{
    public AboutWindow1()
    {
        InitializeComponent();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
