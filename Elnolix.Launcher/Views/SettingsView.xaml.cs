/*
 * Code-behind for the settings overlay: a left click on the dimmed backdrop hands closing over to
 * the bound SettingsViewModel.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Elnolix.Launcher.ViewModels;

namespace Elnolix.Launcher.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when DataContext is another type or CloseCommand is null; the command
            // is run with a null parameter.
            if (DataContext is SettingsViewModel vm && vm.CloseCommand != null)
                vm.CloseCommand.Execute(null);
        }
    }
}
