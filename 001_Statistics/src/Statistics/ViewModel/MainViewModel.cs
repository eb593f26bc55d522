/*
 * Exposes the loaded SettingsData as bindable properties, each setter writing straight into that
 * object and raising PropertyChanged under its own name. The settings object is read once in the
 * constructor and is the same instance that ShutdownCommand hands to SaveSettings, so edits made
 * through these properties are what it saves. Start drives one collection run: it blocks
 * StartCommand through the collecting flag, marks the UI busy, awaits the collector, then shows
 * the converted report or the exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;
using Statistics.Model;
using Statistics.Service;

namespace Statistics.ViewModel
{
    /// <summary>
    /// The main window's settings and commands. Start collects the statistics and shows the
    /// report; Shutdown saves the settings.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        private readonly ISettingsProvider settingsProvider;
        private readonly IUIService uiService;
        private readonly SettingsData settings;
        private bool collecting;

        public MainViewModel(ISettingsProvider settingsProvider, IUIService uiService)
        {
            this.settingsProvider = settingsProvider;
            this.uiService = uiService;
            settings = settingsProvider.GetSettings();
            // StartCommand is disabled while collecting is true; SetCollecting raises
            // CanExecuteChanged so that a bound button updates.
            StartCommand = new DelegateCommand(Start, parameter => !collecting);
            ShutdownCommand = new DelegateCommand(parameter => this.settingsProvider.SaveSettings(settings));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Takes the password (a SecureString) as its parameter.
        /// </summary>
        public DelegateCommand StartCommand { get; private set; }
        public DelegateCommand ShutdownCommand { get; private set; }

        public string ServerName
        {
            get { return settings.ServerName; }
            set { settings.ServerName = value; OnPropertyChanged(); }
        }

        public bool UseSsl
        {
            get { return settings.UseSsl; }
            set { settings.UseSsl = value; OnPropertyChanged(); }
        }

        public bool WindowsAuth
        {
            get { return settings.WindowsAuth; }
            set { settings.WindowsAuth = value; OnPropertyChanged(); }
        }

        public string SettingsDir
        {
            get { return settings.SettingsDir; }
            set { settings.SettingsDir = value; OnPropertyChanged(); }
        }

        public string VFSDir
        {
            get { return settings.VFSDir; }
            set { settings.VFSDir = value; OnPropertyChanged(); }
        }

        public string UserName
        {
            get { return settings.UserName; }
            set { settings.UserName = value; OnPropertyChanged(); }
        }

        public int NumberOfDays
        {
            get { return settings.NumberOfDays; }
            set { settings.NumberOfDays = value; OnPropertyChanged(); }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetCollecting(bool value)
        {
            collecting = value;
            StartCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Being async void, Start cannot hand an exception back to the command, so the catch
        /// passes every failure to uiService.ShowException.
        /// </summary>
        private async void Start(object password)
        {
            SetCollecting(true);
            uiService.Busy();
            try
            {
                // The parameter is cast to SecureString, so any other parameter throws
                // InvalidCastException, which the catch reports.
                var result = await new StatisticsCollector().Collect((SecureString)password, settings);
                uiService.ShowMessage("Statistics", ResultConverter.Convert(result).ToString());
            }
            catch (Exception e)
            {
                uiService.ShowException(e);
            }
            finally
            {
                // Runs on success and failure alike, so a failed run re-enables Start and leaves
                // the busy state.
                SetCollecting(false);
                uiService.Ready();
            }
        }
    }
}
