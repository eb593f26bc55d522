/*
 * Builds a throwaway fixture for the statistics tests in a temp root. The root holds a fake VFS of
 * analysis documents, one user's recent-documents log, a SQLite search index, and a written
 * dbstructure XML file. A stub analysis server is started with that file and port 0, and Settings
 * reads the actual port back from Server.Port. CreateIndex can be called again to rebuild the
 * index in the other schema. Dispose stops the server and deletes the whole root.
 * RecordingUIService captures the UI calls a view model makes and completes a task when Ready is
 * reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using AnalysisServerStub;
using SQLite;
using Statistics.Model;
using Statistics.Service;

namespace Statistics.Tests
{
    /// <summary>
    /// A temp folder with a VFS, a server settings folder with the search index, the dbstructure
    /// answer, and the stand-in server serving them.
    /// </summary>
    public sealed class TestData : IDisposable
    {
        public const string Password = "right password";
        public const int Build = 4242;

        /// <summary>
        /// The folder is created during field initialization, before the constructor body runs, so
        /// every path built below lies under it.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("statistics").FullName;
        public readonly AnalysisServer Server;

        public TestData()
        {
            var structureFile = Path.Combine(Root, "dbstructure.xml");
            // One cube holds a dimension tree, a matching tree of references, two measures and
            // kpis nested inside kpis, followed by a second, empty database.
            File.WriteAllText(structureFile,
                "<response><dbstructure><database><cube>" +
                "<dimension><hierarchy><level><memberproperty/></level><level/></hierarchy></dimension>" +
                "<dimensionref><hierarchyref><levelref><memberpropertyref/></levelref></hierarchyref></dimensionref>" +
                "<measure/><measure/><kpi><kpi/><kpi><kpi/></kpi></kpi>" +
                "</cube></database><database/></dbstructure></response>");
            Server = new AnalysisServer(0, Password, Build, structureFile);
            Server.Start();

            // Two global documents and one in bob's favorites; bob is a user since he has Settings.
            WriteFile(Path.Combine(VFSDir, "global", "a.analysis"));
            WriteFile(Path.Combine(VFSDir, "global", "sub", "b.analysis"));
            WriteFile(Path.Combine(VFSDir, "personal", "bob", "Favorites", "c.analysis"));
            Directory.CreateDirectory(Path.Combine(VFSDir, "personal", "bob", "Settings"));
            // Timestamps are relative to the current UTC time. a.analysis (twice) and c.analysis
            // fall within the 31 days Settings asks for, while b.analysis, 40 days back, falls
            // outside that window.
            var now = DateTime.UtcNow;
            File.WriteAllText(Path.Combine(VFSDir, "personal", "bob", @"Settings\Recent\Document.xml"),
                "<recent>" +
                Recent(now.AddDays(-1), "vfs://global/a.analysis") +
                Recent(now.AddDays(-2), "vfs://global/a.analysis") +
                Recent(now.AddDays(-3), "vfs://personal/c.analysis") +
                Recent(now.AddDays(-40), "vfs://global/sub/b.analysis") +
                "</recent>");

            CreateIndex(false);
        }

        public string VFSDir => Path.Combine(Root, "VFS");

        public string SettingsDir => Path.Combine(Root, "Settings");

        /// <summary>
        /// A port of 0 means the stub server's own port, so any other value points the settings at
        /// a different port.
        /// </summary>
        public SettingsData Settings(bool windowsAuth = true, string userName = null, bool useSsl = false, int port = 0)
        {
            return new SettingsData
            {
                ServerName = "localhost:" + (port == 0 ? Server.Port : port),
                WindowsAuth = windowsAuth,
                UserName = userName,
                UseSsl = useSsl,
                NumberOfDays = 31,
                SettingsDir = SettingsDir,
                VFSDir = VFSDir
            };
        }

        /// <summary>
        /// The index knows a.analysis (global) and c.analysis (bob's), in the schema with owner and
        /// url columns, or in the legacy one with a single document column.
        /// </summary>
        public void CreateIndex(bool legacy)
        {
            Directory.CreateDirectory(SettingsDir);
            var file = Path.Combine(SettingsDir, @"Search\Index.sqlite");
            // File.Delete does not throw when the file is missing, so this works on the first call
            // and also replaces an index built by an earlier call.
            File.Delete(file);
            using (var conn = new SQLiteConnection(file))
            {
                if (legacy)
                {
                    // The legacy schema stores backslash paths relative to the VFS. The other
                    // schema stores an owner and a vfs URL, with an empty owner for global
                    // documents.
                    conn.Execute("create table documentsindexstate (document text)");
                    conn.Execute("insert into documentsindexstate (document) values (?), (?)",
                        @"global\a.analysis", @"personal\bob\Favorites\c.analysis");
                }
                else
                {
                    conn.Execute("create table documentsindexstate (owner text, url text)");
                    conn.Execute("insert into documentsindexstate (owner, url) values ('', ?), ('bob', ?)",
                        "vfs://global/a.analysis", "vfs://personal/c.analysis");
                }
                conn.Execute("create table documentsindex (documentid integer, infotype integer, w1 text)");
                // The array holds flat triples of documentid, infotype and w1, giving four rows
                // for each of documents 1 and 2. The last name part contains a dot and a doubled
                // closing bracket.
                var rows = new object[]
                {
                    1, 16, "[Sales]", 1, 17, "[Sales].[Orders]", 1, 22, "[Sales].[Orders].[Amount]",
                    1, 1024, "A title",
                    2, 33, "[Sales].[Orders]", 2, 34, "[Sales].[Orders].[Time]", 2, 34, "[Sales].[Orders].[Time].[Calendar]",
                    2, 34, "[Sales].[Orders].[Ti.me]]]"
                };
                // Each step consumes one triple, so the array length must stay a multiple of
                // three.
                for (int i = 0; i < rows.Length; i += 3)
                    conn.Execute("insert into documentsindex values (?, ?, ?)", rows[i], rows[i + 1], rows[i + 2]);
            }
        }

        private static string Recent(DateTime timestamp, string url)
        {
            // With Utc mode, XmlConvert writes the time as UTC, ending in Z.
            return string.Format("<item timestamputc=\"{0}\"><document vfs=\"{1}\"/></item>",
                XmlConvert.ToString(timestamp, XmlDateTimeSerializationMode.Utc), url);
        }

        private static void WriteFile(string path)
        {
            // This creates intermediate folders such as global\sub before the file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "document");
        }

        public void Dispose()
        {
            // The server is stopped first, and then the recursive delete removes everything the
            // constructor and CreateIndex wrote.
            Server.Dispose();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// Records what the view model shows; Finished completes when it is Ready again.
    /// </summary>
    public class RecordingUIService : IUIService
    {
        /// <summary>
        /// Method names are appended in call order, so tests can check the sequence, for example
        /// Busy before Ready.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        public string Message;
        public Exception Exception;
        public System.Threading.Tasks.TaskCompletionSource<bool> Finished = new System.Threading.Tasks.TaskCompletionSource<bool>();

        public void ShowErrorMessage(string Caption, string Message) => Calls.Add("ShowErrorMessage");
        public void ShowMessage(string Caption, string Message)
        {
            Calls.Add("ShowMessage");
            this.Message = Message;
        }
        /// <summary>
        /// Both overloads end in one ShowException entry that stores the exception.
        /// </summary>
        public void ShowException(Exception e) => ShowException("Error", e);
        public void ShowException(string Caption, Exception e)
        {
            Calls.Add("ShowException");
            Exception = e;
        }
        /// <summary>
        /// Dialogs are not recorded and always answer None.
        /// </summary>
        public DialogResult ShowDialog(string Caption, string Message, DialogButton Button, DialogIcon Icon) => DialogResult.None;
        public void RefreshCommands() => Calls.Add("RefreshCommands");
        public void Busy() => Calls.Add("Busy");
        public void Ready()
        {
            Calls.Add("Ready");
            // SetResult throws if the task is already completed, so a second Ready on the same
            // instance fails.
            Finished.SetResult(true);
        }
    }
}
