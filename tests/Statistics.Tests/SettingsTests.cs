/*
 * Round-trips the user settings through the application's settings store. From a reset store, the
 * view model starts with the defaults. ShutdownCommand writes the edited values, and a new
 * SettingsProviderWpf reads them back after the store is reloaded.
 */
using Statistics.Model;
using Statistics.ViewModel;
using Xunit;

namespace Statistics.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FirstStartGivesDefaultsAndShutdownSavesTheSettingsForTheNextStart()
        {
            // A store never written to is a first run.
            Properties.Settings.Default.Reset();
            var viewModel = new MainViewModel(new SettingsProviderWpf(), new RecordingUIService());
            Assert.Equal("localhost", viewModel.ServerName);
            Assert.True(viewModel.WindowsAuth);
            Assert.False(viewModel.UseSsl);
            Assert.Equal(31, viewModel.NumberOfDays);
            // Only the ending of the VFS directory is fixed; the part before it is not checked.
            Assert.EndsWith("VFS", viewModel.VFSDir);

            viewModel.ServerName = "server:1234";
            viewModel.WindowsAuth = false;
            viewModel.UseSsl = true;
            viewModel.UserName = "bob";
            viewModel.NumberOfDays = 7;
            viewModel.SettingsDir = "/srv/settings";
            viewModel.VFSDir = "/srv/vfs";
            // The edited values reach the store through ShutdownCommand.
            viewModel.ShutdownCommand.Execute(null);

            // Reload rereads the persisted values and drops the in-memory ones, so the checks
            // below see only what was saved.
            Properties.Settings.Default.Reload();
            var next = new SettingsProviderWpf().GetSettings();
            Assert.Equal("server:1234", next.ServerName);
            Assert.False(next.WindowsAuth);
            Assert.True(next.UseSsl);
            Assert.Equal("bob", next.UserName);
            Assert.Equal(7, next.NumberOfDays);
            Assert.Equal("/srv/settings", next.SettingsDir);
            Assert.Equal("/srv/vfs", next.VFSDir);
        }
    }
}
