using System.Windows;
using Statistics.Model;
using Statistics.View;
using Statistics.ViewModel;

namespace Statistics
{
    public partial class App : Application
    {
        /// <summary>
        /// Opens the main window on a view model built on the saved settings.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var window = new MainWindow();
            window.DataContext = new MainViewModel(new SettingsProviderWpf(), window);
            window.Show();
        }
    }
}
