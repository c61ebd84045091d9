/*
 * Code-behind that loads the About window's markup and closes it on button click.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CustomContactsMac.Views;

public partial class AboutWindow1 : Window
{
	public AboutWindow1()
	{
		this.InitializeComponent();
	}

	private void Close_Click(object? sender, RoutedEventArgs e)
	{
		Close();
	}
}
