/*
 * Drives collection end to end against the server and files that TestData prepares. Runs either go
 * through MainViewModel's StartCommand, with a RecordingUIService logging each UI call, or
 * straight through StatisticsCollector.Collect. ViewModel copies a SettingsData into the view
 * model. Start runs the command and waits until the UI service completes Finished, checking that
 * the command is off during the run and on again afterwards. The assertions read the report text
 * or the collected result, whose counts follow from the documents and index that TestData holds.
 */
using System;
using System.Linq;
using System.Security;
using System.Security.Authentication;
using System.Threading.Tasks;
using AnalysisServerStub;
using MELMETIX.Comm;
using Statistics.Model;
using Statistics.ViewModel;
using Xunit;

namespace Statistics.Tests
{
    public class CollectTests : IDisposable
    {
        private readonly TestData data = new TestData();

        public void Dispose() => data.Dispose();

        /// <summary>
        /// Collect and StartCommand take passwords as SecureString, so the text is copied in
        /// character by character.
        /// </summary>
        private static SecureString Secure(string text)
        {
            var result = new SecureString();
            foreach (var c in text)
                result.AppendChar(c);
            return result;
        }

        private MainViewModel ViewModel(RecordingUIService ui, SettingsData settings)
        {
            // Only the server, authentication mode, user name and the two directories are copied.
            // The other view model properties keep the values they had after construction.
            var viewModel = new MainViewModel(new SettingsProviderStatic(), ui);
            viewModel.ServerName = settings.ServerName;
            viewModel.WindowsAuth = settings.WindowsAuth;
            viewModel.UserName = settings.UserName;
            viewModel.SettingsDir = settings.SettingsDir;
            viewModel.VFSDir = settings.VFSDir;
            return viewModel;
        }

        private static async Task Start(MainViewModel viewModel, RecordingUIService ui, string password)
        {
            // Each run gets a new TaskCompletionSource. A second Start in the same test therefore
            // waits for its own run, not for the already completed first one.
            ui.Finished = new TaskCompletionSource<bool>();
            // With no password, null is passed as the command parameter, as for Windows sign-in.
            viewModel.StartCommand.Execute(password == null ? null : Secure(password));
            // The command is off while the run is in flight and on again once it has finished. The
            // 30-second limit turns a hang into a timeout failure.
            Assert.False(viewModel.StartCommand.CanExecute(null));
            await ui.Finished.Task.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.True(viewModel.StartCommand.CanExecute(null));
        }

        [Fact]
        public async Task StartWithWindowsAuthenticationShowsTheReport()
        {
            var ui = new RecordingUIService();
            var viewModel = ViewModel(ui, data.Settings());
            int canExecuteChanges = 0;
            viewModel.StartCommand.CanExecuteChanged += (sender, e) => canExecuteChanges++;

            await Start(viewModel, ui, null);

            // One run shows Busy, then the report, then Ready. Disabling and then re-enabling
            // StartCommand gives the two CanExecuteChanged events.
            Assert.Equal(new[] { "Busy", "ShowMessage", "Ready" }, ui.Calls);
            Assert.Equal(2, canExecuteChanges);
            // Line endings are turned into \n so the expected text matches whatever newline the
            // report uses.
            var report = ui.Message.Replace("\r\n", "\n");
            Assert.Contains("BI Suite build number: 4242\n", report);
            Assert.Contains("DBs: 2, cubes: 1, dimensions: 2, hierarchies: 2, levels: 3, memberproperties: 2, measures: 2, kpis: 4\n", report);
            Assert.Contains("Number of documents in VFS: 3\n", report);
            // The all-documents scope combines the other two. Its 2 documents are 1 personal plus
            // 1 global. Its 2 dimensions and 1 hierarchy come from the personal document, and its
            // database and measure from the global one. The cube that both documents use counts
            // once in each scope.
            Assert.Contains("used in the last 31 days:\n  Documents used: 2\n  \n  Metadata used:\n  Databases: 1\n  Cubes: 1\n" +
                "  Dimensions: 2\n  Hierarchies: 1\n  Levels: 0\n  Member properties: 0\n  Measures: 1\n", report);
            Assert.Contains("personal documents used in the last 31 days:\n  Documents used: 1\n  \n  Metadata used:\n  Databases: 0\n  Cubes: 1\n" +
                "  Dimensions: 2\n  Hierarchies: 1\n", report);
            Assert.Contains("global documents used in the last 31 days:\n  Documents used: 1\n  \n  Metadata used:\n  Databases: 1\n  Cubes: 1\n" +
                "  Dimensions: 0\n  Hierarchies: 0\n  Levels: 0\n  Member properties: 0\n  Measures: 1\n", report);
        }

        [Fact]
        public async Task AWrongPasswordShowsTheRefusalAndARightOneTheReport()
        {
            var ui = new RecordingUIService();
            var viewModel = ViewModel(ui, data.Settings(false, "bob"));

            await Start(viewModel, ui, "wrong");

            // A refused password reaches the UI as one exception. Its message names the failed
            // standard login, and its inner exception holds the server's text.
            Assert.Equal(new[] { "Busy", "ShowException", "Ready" }, ui.Calls);
            Assert.Equal("Standard login failed", ui.Exception.Message);
            Assert.Equal("Server error: Invalid user name or password", ui.Exception.InnerException.Message);

            await Start(viewModel, ui, TestData.Password);

            // Calls keeps growing across runs. The first run gives Busy, ShowException and Ready;
            // the second adds Busy at index 3 and ShowMessage at index 4.
            Assert.Equal("ShowMessage", ui.Calls[4]);
            Assert.Contains("BI Suite build number: 4242", ui.Message);
        }

        [Fact]
        public async Task CollectOverSslNeedsATrustedCertificate()
        {
            // A second server runs with SSL on port 0, and its actual port is read back from
            // server.Port. Build 77 tells its answers apart from those of TestData's server.
            using (var certificate = AnalysisServer.CreateCertificate())
            using (var server = new AnalysisServer(0, TestData.Password, 77, System.IO.Path.Combine(data.Root, "dbstructure.xml"), certificate))
            {
                server.Start();
                var settings = data.Settings(false, "bob", true, server.Port);

                // Before the certificate is trusted, Collect fails with a client error that wraps
                // an AuthenticationException.
                var refused = await Assert.ThrowsAsync<Client.EClientErrorException>(() => new StatisticsCollector().Collect(Secure(TestData.Password), settings));
                Assert.IsType<AuthenticationException>(refused.InnerException);

                // Trust is withdrawn in finally, so a failed assertion does not leave the
                // certificate trusted for later tests.
                AnalysisServer.Trust(certificate, true);
                try
                {
                    var result = await new StatisticsCollector().Collect(Secure(TestData.Password), settings);
                    Assert.Equal(77, result.BuildNumber);
                    Assert.Equal(2, result.DatabaseCount);
                }
                finally
                {
                    AnalysisServer.Trust(certificate, false);
                }
            }
        }

        [Fact]
        public async Task CollectCountsRecentDocumentsInsideTheWindowOfDays()
        {
            // Uses default settings and no password, as in the Windows sign-in test above.
            var result = await new StatisticsCollector().Collect(null, data.Settings());

            // Each file shows as its URL, with the owner in parentheses when there is one, then
            // its use count. Sorting makes the comparison independent of collection order.
            // a.analysis was used twice, and c.analysis once by bob.
            Assert.Equal(new[] { "vfs://global/a.analysis:2", "vfs://personal/c.analysis(bob):1" },
                result.AllVfs.FilesUsed.Select(f => f.Item + ":" + f.Count).OrderBy(s => s));
            Assert.Equal("vfs://global/a.analysis", result.GlobalVfs.FilesUsed.Single().Item.ToString());
            Assert.Equal("bob", result.PersonalVfs.FilesUsed.Single().Item.Owner);
            // The cube is used by both documents: one item, counted twice.
            var cube = result.AllVfs.SourceDataUsed.Single(s => s.Item.DataType == SourceDataType.Cube);
            Assert.Equal(2, cube.Count);
        }
    }
}
