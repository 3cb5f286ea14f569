/*
 * Nests in MainWindow a private immutable record bundling two strings, CharacterInfo and an outfit
 * URL.
 */
using System.Windows;
using TelleMex.Core;

namespace TelleMex.App;

public partial class MainWindow : Window
{
    private sealed record CharacterRow(string Name, string Detail, CharacterInfo Info, string OutfitUrl);
}
