/*
 * Shows a modal window, built entirely in code, for choosing the client's install folder and
 * whether updates download automatically. The folder button puts the picked path into the text
 * box. Confirming validates the path, refuses anything under the launcher's own folder, creates
 * the folder and proves it is writable, and only then stores the choices in Selected and closes.
 * Any failure shows a message and leaves the window open with Selected unchanged.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TelleMex.Core;

namespace TelleMex.App;

public sealed class InstallOptionsWindow : Window
{
	private readonly TextBox path;
	private readonly CheckBox automatic;
	private readonly string language;

	public InstallPreferences Selected { get; private set; }

	/// <summary>
	/// Builds default preferences from the three values, with no client folder yet.
	/// </summary>
	public InstallOptionsWindow(string root, bool autoUpdate, string language)
		: this(new InstallPreferences(root, autoUpdate, language, null, null, "classic-860", false, null), false)
	{
	}

	public InstallOptionsWindow(InstallPreferences current, bool directoryRequired)
	{
		Selected = current;
		language = current.Language;
		Title = UiText.T("Instalacja i ustawienia Dalsavik"); Width = 560; SizeToContent = SizeToContent.Height;
		WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
		StackPanel panel = new StackPanel { Margin = new Thickness(24) }; Content = panel;
		panel.Children.Add(new TextBlock { Text = "Miejsce instalacji klienta", FontWeight = FontWeights.SemiBold });
		DockPanel row = new DockPanel { Margin = new Thickness(0, 8, 0, 4) }; panel.Children.Add(row);
		Button browse = new Button { Content = "Wybierz folder", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
		browse.Click += Browse_Click; DockPanel.SetDock(browse, Dock.Right); row.Children.Add(browse);
		path = new TextBox { Text = current.ClientDirectory ?? "", VerticalContentAlignment = VerticalAlignment.Center }; row.Children.Add(path);
		panel.Children.Add(new TextBlock { Text = "Launcher pobierze data.zip i pliki uruchomieniowe do wybranego folderu", TextWrapping = TextWrapping.Wrap, Opacity = 0.7 });
		automatic = new CheckBox { Content = "Pobieraj aktualizacje automatycznie przy starcie", IsChecked = current.AutoUpdate, Margin = new Thickness(0, 16, 0, 16) }; panel.Children.Add(automatic);
		Button confirm = new Button { Content = "Zapisz i kontynuuj", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 6, 16, 6) };
		confirm.Click += Confirm_Click; panel.Children.Add(confirm);
		UiLocalizer.Apply(this);
	}

	private void Browse_Click(object sender, RoutedEventArgs e)
	{
		OpenFolderDialog browser = new OpenFolderDialog
		{
			Title = "Wybierz folder klienta Dalsavik",
			InitialDirectory = Directory.Exists(path.Text) ? path.Text : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
		};
		// A null result (closed without choosing) is treated as cancel.
		if (browser.ShowDialog(this).GetValueOrDefault())
		{
			path.Text = browser.FolderName;
		}
	}

	private void Confirm_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			string directory = InstallPreferences.ValidateDirectory(path.Text);
			// A case-insensitive prefix match against the launcher's full base path, so any folder
			// inside the launcher directory is rejected.
			if (directory.StartsWith(Path.GetFullPath(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("Klient wymaga osobnego folderu poza katalogiem aplikacji launchera");
			}
			Directory.CreateDirectory(directory);
			// The random 32-hex-digit suffix keeps the probe from overwriting an existing file;
			// writing and deleting it surfaces permission errors now.
			string probeFile = Path.Combine(directory, ".dalsavik-write-" + Guid.NewGuid().ToString("N"));
			File.WriteAllText(probeFile, "");
			File.Delete(probeFile);
			// The record copy keeps every other preference; an indeterminate checkbox counts as
			// false.
			Selected = Selected with { ClientDirectory = directory, AutoUpdate = automatic.IsChecked == true };
			DialogResult = true;
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, ex.Message, "Nie mozna wybrac folderu");
		}
	}
}
