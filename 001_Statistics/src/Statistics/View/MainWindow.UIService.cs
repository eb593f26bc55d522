using System;
using System.Windows;
using System.Windows.Input;
using Statistics.Service;

namespace Statistics.View
{
    /// <summary>
    /// The window's side of IUIService: message boxes, and the busy state of grid1.
    /// </summary>
    public partial class MainWindow : IUIService
    {
        public void ShowErrorMessage(String Caption, String Message)
        {
            MessageBox.Show(this, Message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public void ShowMessage(String Caption, String Message)
        {
            MessageBox.Show(this, Message, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public void ShowException(Exception e)
        {
            ShowException("Error", e);
        }

        /// <summary>
        /// Shows the message of the exception and of each inner one, so that the server's own
        /// text is seen.
        /// </summary>
        public void ShowException(String Caption, Exception e)
        {
            var message = e.Message;
            for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
                message += Environment.NewLine + inner.Message;
            ShowErrorMessage(Caption, message);
        }

        public DialogResult ShowDialog(String Caption, String Message, DialogButton Button, DialogIcon Icon)
        {
            var result = MessageBox.Show(this, Message, Caption,
                Enum.Parse<MessageBoxButton>(Button.ToString()), Enum.Parse<MessageBoxImage>(Icon.ToString()));
            return Enum.Parse<DialogResult>(result.ToString());
        }

        public void RefreshCommands()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        // Explicit, since the visual states Busy and NotBusy are fields of the window.
        void IUIService.Busy()
        {
            VisualStateManager.GoToElementState(grid1, "Busy", true);
        }

        void IUIService.Ready()
        {
            VisualStateManager.GoToElementState(grid1, "NotBusy", true);
        }
    }
}
