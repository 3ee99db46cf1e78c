/*
 * Code-behind for the main window: takes the view model as its data context, moves the borderless
 * window when the header is dragged, handles the minimize and close buttons, and runs the
 * background motion only while the Animations setting is on.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Elnolix.Launcher.ViewModels;

namespace Elnolix.Launcher
{
    public partial class MainWindow : Window
    {
        private readonly SettingsViewModel _settings;
        private readonly Storyboard _motion;

        public MainWindow(MainViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            _settings = vm.Settings;
            _motion = (Storyboard)FindResource("BackgroundMotion");
            _settings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(SettingsViewModel.Animations)) UpdateMotion();
            };
            Loaded += (s, e) => UpdateMotion();
        }

        /// <summary>
        /// Begun as controllable on this window, so Stop can end it and put the glow back at rest.
        /// </summary>
        private void UpdateMotion()
        {
            if (_settings.Animations) _motion.Begin(this, true);
            else _motion.Stop(this);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Closing the main window ends the application (App.xaml sets OnMainWindowClose).
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
