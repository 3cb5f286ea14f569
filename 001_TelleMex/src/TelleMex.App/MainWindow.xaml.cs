using System.Windows;

namespace TelleMex.App;

// The elements, their event handlers and InitializeComponent come from MainWindow.xaml;
// the constructor lives in app/MainWindow.2.xaml.cs.
public partial class MainWindow : Window
{
}
