/*
 * Code-behind for an install progress control that localizes its loaded XAML content and exposes
 * its DataContext as a typed view model.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using TelleMex.App.State;
using TelleMex.Core;

namespace TelleMex.App.Features.GuestShell
{
    public partial class InstallProgressView : UserControl
    {
        public InstallProgressView()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the XAML elements it localizes already exist.
            UiLocalizer.Apply(this);
        }

        /// <summary>
        /// A direct cast, so this throws if DataContext holds another type and returns null when it
        /// is unset.
        /// </summary>
        public InstallProgressViewModel VM => (InstallProgressViewModel)DataContext;
    }
}
