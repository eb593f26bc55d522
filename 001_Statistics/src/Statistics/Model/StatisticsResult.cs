/*
 * Carries the collected figures: a format version, the collection time in UTC, the server build,
 * metadata counts, the VFS file count and look-back days, plus three VfsTotals views of recent
 * documents. The constructor creates the three VfsTotals, and their setters are private, so
 * Collect fills these same instances by adding to their lists. ToString turns everything into a
 * readable text report.
 */
using Statistics.Tools;
using StatisticsCommon.Tools;
using System;
using System.Linq;
using System.Text;

namespace Statistics.Model
{
    public class StatisticsResult
    {
        public StatisticsResult()
        {
            VersionInfo = new Version(1, 0);
            // Stored in UTC; ToString converts it to local time for display.
            Timestamp = DateTime.UtcNow;
            AllVfs = new VfsTotals();
            PersonalVfs = new VfsTotals();
            GlobalVfs = new VfsTotals();
        }

        public Version VersionInfo { get; set; }
        public DateTime Timestamp { get; set; }
        public int BuildNumber { get; set; }

        /// <summary>
        /// Metadata counts set by CountMetadata, summed across all databases and cubes of the
        /// server.
        /// </summary>
        public int DatabaseCount { get; set; }
        public int CubeCount { get; set; }
        public int DimensionCount { get; set; }
        public int HierarchyCount { get; set; }
        public int LevelCount { get; set; }
        public int MemberPropertyCount { get; set; }
        public int MeasureCount { get; set; }
        public int KpiCount { get; set; }

        /// <summary>
        /// Files under both the global and personal VFS trees, counted regardless of age.
        /// </summary>
        public int VfsFileCount { get; set; }
        public int NumberOfDays { get; set; }

        /// <summary>
        /// AllVfs holds every recent document; PersonalVfs and GlobalVfs hold the subsets whose
        /// IsGlobal is false and true.
        /// </summary>
        public VfsTotals AllVfs { get; private set; }
        public VfsTotals PersonalVfs { get; private set; }
        public VfsTotals GlobalVfs { get; private set; }

        /// <summary>
        /// to string, for debug
        /// </summary>
        public override string ToString()
        {
            var result = new StringBuilder();
            result.AppendLine(string.Format("Statistics collected at {0}", Timestamp.ToLocalTime()));
            result.AppendLine(string.Format("BI Suite build number: {0}", BuildNumber));
            result.AppendLine(string.Format("DBs: {0}, cubes: {1}, dimensions: {2}, hierarchies: {3}, levels: {4}, memberproperties: {5}, measures: {6}, kpis: {7}",
                DatabaseCount, CubeCount, DimensionCount,
                HierarchyCount, LevelCount, MemberPropertyCount,
                MeasureCount, KpiCount));
            result.AppendLine(string.Format("Number of documents in VFS: {0}", VfsFileCount));
            result.AppendLine();
            result.AppendLine(string.Format("Statistics for all recent documents used in the last {0} days:", NumberOfDays));
            // Each VfsTotals report goes under its own heading, in the order all, personal,
            // global.
            result.Append(AllVfs.ToString().Indent());
            result.AppendLine();
            result.AppendLine(string.Format("Statistics for recent personal documents used in the last {0} days:", NumberOfDays));
            result.Append(PersonalVfs.ToString().Indent());
            result.AppendLine();
            result.AppendLine(string.Format("Statistics for recent global documents used in the last {0} days:", NumberOfDays));
            result.Append(GlobalVfs.ToString().Indent());
            return result.ToString();
        }
    }
}
