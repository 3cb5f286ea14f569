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

	public InstallOptionsWindow(InstallPreferences current, bool directoryRequired)
	{
		Selected = current;
		language = current.Language;
	}

	private void Browse_Click(object sender, RoutedEventArgs e)
	{
		OpenFolderDialog browser = new OpenFolderDialog
		{
			Title = "Wybierz folder klienta Dalsavik",
			InitialDirectory = Directory.Exists(path.Text) ? path.Text : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
		};
		if (browser.ShowDialog(this).GetValueOrDefault())
		{
			path.Text = browser.FolderName;
		}
	}

	private void Confirm_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			string text = InstallPreferences.ValidateDirectory(path.Text);
			if (text.StartsWith(Path.GetFullPath(AppContext.BaseDirectory), StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("Klient wymaga osobnego folderu poza katalogiem aplikacji launchera");
			}
			Directory.CreateDirectory(text);
			string text2 = Path.Combine(text, ".dalsavik-write-" + Guid.NewGuid().ToString("N"));
			File.WriteAllText(text2, "");
			File.Delete(text2);
			Selected = new InstallPreferences(text, automatic.IsChecked == true, language, null, null, "classic-860", false, null);
			DialogResult = true;
		}
		catch (Exception ex)
		{
			MessageBox.Show(this, ex.Message, "Nie mozna wybrac folderu");
		}
	}
}
