/*
 * Gathers usage statistics into a StatisticsResult. Collect first counts server metadata over a
 * TCP client, then counts files under the global and personal VFS folders, then reads each user's
 * recent-document list and tallies documents and the source data they use. The personal-folder
 * walk fills userList with each user's root, and FindMostRecentFiles reads from that list, so
 * ReadPersonal must run before it. Recent documents are counted per distinct item, then split into
 * all, global and personal views, each stored in its own VfsTotals together with source data usage
 * looked up through DocumentsIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Security;
using MELMETIX.Comm;
using static MELMETIX.Comm.Client;
using System.Xml;
using MELMETIX.Delphi.Types;
using System.Threading.Tasks;
using System.IO;
using System.Threading;
using Statistics.Tools;

namespace Statistics.Model
{
    public class StatisticsCollector
    {
        #region Private methods

        /// <summary>
        /// Counts every kpi element at any depth by recursing into each KPI's own kpi children and
        /// adding one per element to counter; for example, two top-level KPIs where one holds a
        /// nested KPI yield counter 3.
        /// </summary>
        private void ReadKpis(IEnumerable<XElement> kpiEnum, ref int counter)
        {
            foreach (var kpi in kpiEnum)
            {
                counter++;
                ReadKpis(kpi.Elements("kpi"), ref counter);
            }
        }

        /// <summary>
        /// Selects which recent documents a pass in Collect keeps: global only (Yes), personal only
        /// (No), or all of them.
        /// </summary>
        private enum GlobalEnum
        {
            Yes,
            No,
            All
        }

        #endregion Private methods

        #region Count Metadata

        /// <summary>
        /// Count metadata in given data source
        /// </summary>
        private async Task CountMetadata(SecureString password, SettingsData settings, StatisticsResult result)
        {
            // The client is disposed when counting finishes or when any step throws, including the
            // answer-type check below.
            using (var client = TcpClient.Create(settings.ServerName, settings.UseSsl))
            {
                client.LoginInfo.Application = TFeatureAppID.fiAppWindows;
                client.LoginInfo.Version = new TMelmetixVersionInformation(1, 0, 0, 0);
                // Connect the client.
                await client.ConnectAsync();

                // Try to login to the server with windows secure sign in or with username/password.
                if (settings.WindowsAuth)
                    await client.LoginSSPIAsync();
                else
                {
                    // The password is only sent on this path; with WindowsAuth set it is not used.
                    client.LoginInfo.UserName = settings.UserName;
                    await client.LoginAsync(password);
                }
                // Read only after the login step has completed.
                result.BuildNumber = client.LoginResult.ServerVersion.Build;
                // Dream up a simple xml request.
                var request = new XmlDocument();
                // Builds a root element named request with type dbstructure and command get,
                // asking the server for its database structure.
                var req = request.CreateElement("request");
                req.SetAttribute("type", "dbstructure");
                req.SetAttribute("command", "get");
                request.AppendChild(req);

                // Send the xml request and receive a response.
                RequestAnswer answer = await client.RequestXmlAsync(request, CancellationToken.None);
                // Any answer other than server XML aborts the collection, so none of the metadata
                // counts are written.
                if (answer.AnswerType != MessageType.ServerXML)
                    throw new Exception(string.Format("Unexpected answer type: {0}", answer.AnswerType));
                XDocument xdoc = XDocument.Load(new XmlNodeReader(answer.AnswerXml));
                // Counts are zeroed first and then only increased, so the totals sum over all
                // databases rather than per database.
                result.DatabaseCount = result.CubeCount = result.DimensionCount =
                result.HierarchyCount = result.LevelCount = result.MemberPropertyCount = 
                result.MeasureCount = result.KpiCount = 0;
                // Expects the root to hold a dbstructure element. Each level of nesting counts
                // both defined elements and their ref variants, so a dimension listed under a cube
                // as dimensionref counts the same as a dimension.
                foreach (var dbElement in xdoc.Root.Element("dbstructure").Elements("database"))
                {
                    result.DatabaseCount++;
                    foreach (var cubeElement in dbElement.Elements("cube"))
                    {
                        result.CubeCount++;
                        foreach (var dimElement in cubeElement.Elements("dimension").Concat(cubeElement.Elements("dimensionref")))
                        {
                            result.DimensionCount++;
                            foreach (var hierElement in dimElement.Elements("hierarchy").Concat(dimElement.Elements("hierarchyref")))
                            {
                                result.HierarchyCount++;
                                foreach (var levelElement in hierElement.Elements("level").Concat(hierElement.Elements("levelref")))
                                {
                                    result.LevelCount++;
                                    // Member properties are summed per level rather than walked,
                                    // e.g. a level with 2 memberproperty and 1 memberpropertyref
                                    // elements adds 3.
                                    result.MemberPropertyCount += levelElement.Elements("memberproperty").Count() + levelElement.Elements("memberpropertyref").Count();
                                }
                            }
                        }
                        // Only measure elements directly under the cube are counted; no ref
                        // variant is included here.
                        result.MeasureCount += cubeElement.Elements("measure").Count();
                        // The counter restarts for each cube, so only that cube's KPIs, nested
                        // ones included, are added.
                        int counter = 0;
                        ReadKpis(cubeElement.Elements("kpi"), ref counter); 
                        result.KpiCount += counter;
                    }
                }
            }
        }

        #endregion Count Metadata

        #region Read Vfs

        /// <summary>
        /// Personal root folder of one user, found by DoPersonalDir, and the owner name derived
        /// from its path.
        /// </summary>
        struct UserInfo
        {
            public string PersonalRoot;
            public string UserName;
        }

        /// <summary>
        /// Filled by DoPersonalDir and read by FindMostRecentFiles to locate each user's
        /// recent-documents file.
        /// </summary>
        private readonly List<UserInfo> userList = new List<UserInfo>();

        /// <summary>
        /// Adds the number of files directly in path, then recurses into every subfolder, so count
        /// ends up as the file total of the whole tree.
        /// </summary>
        private void DoDir(string path, string vfsPath, string owner, ref int count)
        {
            var dir = new DirectoryInfo(path);
            count += dir.EnumerateFiles().Count();
            foreach (var dirInf in dir.EnumerateDirectories())
                if (dirInf.Name != "." && dirInf.Name != "..")
                    DoDir(Path.Combine(path, dirInf.Name), vfsPath + dirInf.Name + "/", owner, ref count);
        }

        /// <summary>
        /// Counts every file under the global folder tree into count.
        /// </summary>
        private void ReadGlobal(string path, ref int count)
        {
            DoDir(path, "vfs://global/", "", ref count);
        }

        /// <summary>
        /// A folder with a Settings subfolder, matched case-insensitively, is taken as a user root:
        /// it is recorded, only its Favorites folder is counted, and its other subfolders are not
        /// searched. Otherwise each subfolder is searched with its name added to owner via
        /// Path.Combine, so personal/team/alice gives owner team and alice joined by the platform
        /// separator.
        /// </summary>
        private void DoPersonalDir(string path, string owner, ref int count)
        {
            var dir = new DirectoryInfo(path);
            if (dir.EnumerateDirectories().Any(d => d.Name.Equals("Settings", StringComparison.InvariantCultureIgnoreCase)))
            {
                userList.Add(new UserInfo { UserName = owner, PersonalRoot = path });
                path = Path.Combine(path, "Favorites");
                // A user root without a Favorites folder adds nothing to count but stays in
                // userList.
                if (Directory.Exists(path))
                    DoDir(path, "vfs://personal/", owner, ref count);
            }
            else
                foreach (var dirInf in dir.EnumerateDirectories())
                    if (dirInf.Name != "." && dirInf.Name != "..")
                        DoPersonalDir(Path.Combine(path, dirInf.Name),
                            Path.Combine(owner, dirInf.Name), ref count);
        }

        private void ReadPersonal(string path, ref int count)
        {
            DoPersonalDir(path, "", ref count);
        }

        private IEnumerable<VfsItem> FindMostRecentFiles(DateTime oldestDateUtc)
        {
            // for all users .. read the recent documents file ...
            return userList.Select(
                userInfo => new
                {
                    userInfo,
                    fileName = Path.Combine(userInfo.PersonalRoot, @"Settings\Recent\Document.xml")
                })
                .Where(a => File.Exists(a.fileName))
                .Select(a => new
                {
                    a.userInfo,
                    recentDocument = XDocument.Load(a.fileName)
                })
                .SelectMany(a => a.recentDocument.Root.Elements("item"), (a, itemElement) => new { recent = a, itemElement })
                .Where(a => a.itemElement.GetUtc("timestamputc") >= oldestDateUtc)
                .Select(a => new
                {
                    a.recent,
                    documentElement = a.itemElement.Element("document")
                })
                .Where(a => a.documentElement != null)
                .Select(a => new
                {
                    a.recent,
                    vfsAttr = a.documentElement.Attribute("vfs")
                })
                .Where(a => a.vfsAttr != null)
                .Select(a => new
                {
                    a.recent,
                    url = a.vfsAttr.Value
                })
                .Where(a => !string.IsNullOrEmpty(a.url))
                .Select(a => new VfsItem
                {
                    Url = a.url,
                    Owner = a.url.StartsWith("vfs://personal/", StringComparison.InvariantCultureIgnoreCase) ? a.recent.userInfo.UserName : ""
                });
        }

        #endregion Read Vfs
        public async Task<StatisticsResult>
            Collect(System.Security.SecureString password, SettingsData settings)
        {
            // count metadata
            var result = new StatisticsResult();
            // Stored for the report headings; it also sets the look-back window below.
            result.NumberOfDays = settings.NumberOfDays;
            // Metadata is counted before any file work, so a connection or login failure ends
            // Collect before the VFS folders are read.
            await CountMetadata(password, settings, result);

            // One counter spans both trees, so VfsFileCount is global plus personal files.
            int count = 0;
            ReadGlobal(Path.Combine(settings.VFSDir, "global"), ref count);
            // Must run before FindMostRecentFiles, because it fills userList.
            ReadPersonal(Path.Combine(settings.VFSDir, "personal"), ref count);
            result.VfsFileCount = count;
            var di = new DocumentsIndex(settings.SettingsDir);
            // The cutoff is UTC midnight today minus NumberOfDays, e.g. 7 gives the start of the
            // day a week ago. Repeated recent entries are grouped by the VfsItem's own equality,
            // and each group keeps its first entry with Count set to the number of entries, so a
            // document opened three times in the window becomes one entry with Count 3.
            var mostRecentFiles = FindMostRecentFiles(DateTime.UtcNow.Date.AddDays(-settings.NumberOfDays))
                .GroupBy(g => g)
                .Select(s => new VfsTotals.VfsCount { Item = s.First(), Count = s.Count() })
                .ToList();
            // One pass per GlobalEnum value; the switch routes Yes to GlobalVfs, No to PersonalVfs
            // and any other value to AllVfs.
            foreach (GlobalEnum global in EnumUtil.GetValues<GlobalEnum>())
            {
                // all, global, or personal
                var filesFiltered = mostRecentFiles.Where(file => 
                    global == GlobalEnum.All || file.Item.IsGlobal == (global == GlobalEnum.Yes));
                VfsTotals dest;
                switch (global)
                {
                    case GlobalEnum.Yes: dest = result.GlobalVfs; break;
                    case GlobalEnum.No: dest = result.PersonalVfs; break;
                    default: dest = result.AllVfs; break;
                }
                // copy files in origonal order, to mantain last date
                dest.FilesUsed.AddRange(filesFiltered);
                // get source data used in documents, grouped and counted
                var sourceDataFiltered = filesFiltered
                    .SelectMany(file => di.GetUsage(file.Item), (file, sourceData) => new { file, sourceData })
                    .GroupBy(a => a.sourceData, a => a.sourceData)
                    .Select(dataGrouped => new VfsTotals.SourceDataCount { Item = dataGrouped.Key, Count = dataGrouped.Count() });
                // add unique source data used and count references
                dest.SourceDataUsed.AddRange(sourceDataFiltered);
            }
            return result;
        }
    }
}
