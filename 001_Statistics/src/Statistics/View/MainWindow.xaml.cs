/*
 * Code-behind that reads its view model from DataContext, picks grid1's visual state from
 * WindowsAuth on load, and keeps StartButton enabled only while StartCommand can execute. The
 * button hands the password box's SecurePassword to StartCommand; closing runs ShutdownCommand.
 */
using System;
using System.Windows;

namespace Statistics.View
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        public ViewModel.MainViewModel ViewModel
        {
            // The cast throws if DataContext holds another type.
            get { return (ViewModel.MainViewModel)DataContext; }
        }

        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            if(ViewModel.WindowsAuth)
            {
                VisualStateManager.GoToElementState(grid1, "WinAuth", false);
            }
            else
            {
                VisualStateManager.GoToElementState(grid1, "StandardAuth", false);
            }

            // Subscribed at load and removed on close, so the command stops holding this window's
            // handler.
            ViewModel.StartCommand.CanExecuteChanged += StartCommand_CanExecuteChanged;
        }

        private void StartCommand_CanExecuteChanged(object sender, EventArgs e)
        {
            StartButton.IsEnabled = ViewModel.StartCommand.CanExecute(null);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.StartCommand.Execute(passwordBox.SecurePassword);
        }

        private void window_Closed(object sender, EventArgs e)
        {
            // Unhooked before shutdown so CanExecuteChanged during shutdown no longer updates this
            // window's button.
            ViewModel.StartCommand.CanExecuteChanged -= StartCommand_CanExecuteChanged;
            ViewModel.ShutdownCommand.Execute(null); 
        }
    }
}
