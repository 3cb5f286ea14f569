/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace TelleMex.App.Starter;

public partial class StarterAdvancedPanel : UserControl
{
    public StarterAdvancedPanel()
    {
        InitializeComponent();
    }
}
