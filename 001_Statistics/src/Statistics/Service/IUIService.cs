/*
 * UI abstraction through which callers show messages, exceptions and button dialogs, refresh
 * command state, and signal busy and ready. Each dialog reports the user's choice as a
 * DialogResult value.
 */
using System;

namespace Statistics.Service
{
    public enum DialogButton { OK, OKCancel, YesNo, YesNoCancel };
    public enum DialogResult { Cancel, No, None, OK, Yes}
    public enum DialogIcon { None, Information, Question, Warning, Error };

    public interface IUIService
    {
        void ShowErrorMessage(String Caption, String Message);
        void ShowMessage(String Caption, String Message);
        void ShowException(Exception e);
        void ShowException(String Caption, Exception e);
        DialogResult ShowDialog(String Caption, String Message, DialogButton Button, DialogIcon Icon);

        void RefreshCommands();

        void Busy();
        void Ready();
    }
}
