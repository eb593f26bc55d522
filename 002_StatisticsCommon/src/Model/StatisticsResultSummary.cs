/*
 * Holds a snapshot of metadata object counts and recent document-usage counts, and renders them as
 * a multi-line text report. The constructor records the current UTC time and a 1.0 version, and
 * creates three empty RecentCounts objects so ToString can use them right away. Each RecentCounts
 * renders its own block. The outer ToString indents each block and places it under a heading for
 * all, personal or global documents.
 */
using System;
using System.Text;
using StatisticsCommon.Tools;

namespace StatisticsCommon.Model
{
    public class StatisticsResultSummary
    {
        public StatisticsResultSummary()
        {
            VersionInfo = new Version(1, 0);
            // Stored in UTC, while ToString converts it with ToLocalTime, so the printed time
            // follows the zone of the machine that renders the report.
            Timestamp = DateTime.UtcNow;
            AllVfs = new RecentCounts();
            PersonalVfs = new RecentCounts();
            GlobalVfs = new RecentCounts();
        }

        public Version VersionInfo { get; set; }
        public DateTime Timestamp { get; set; }
        public int BuildNumber { get; set; }

        public int DatabaseCount { get; set; }
        public int CubeCount { get; set; }
        public int DimensionCount { get; set; }
        public int HierarchyCount { get; set; }
        public int LevelCount { get; set; }
        public int MemberPropertyCount { get; set; }
        public int MeasureCount { get; set; }
        public int KpiCount { get; set; }


        public int VfsFileCount { get; set; }
        /// <summary>
        /// Only used as text in the three section headings; nothing here filters by it.
        /// </summary>
        public int NumberOfDays { get; set; }

        public class RecentCounts
        {
            public int Documents { get; set; }

            public int Databases { get; set; }
            public int Cubes { get; set; }
            public int Dimensions { get; set; }
            public int Hierarchies { get; set; }
            public int Levels { get; set; }
            public int MemberProperties { get; set; }
            public int Measures { get; set; }

            /// <summary>
            /// The blank line after Documents sets the document count apart from the metadata
            /// counts that follow.
            /// </summary>
            public override string ToString()
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine($"Documents used: {Documents}");
                sb.AppendLine();
                sb.AppendLine($"Metadata used:");
                sb.AppendLine($"Databases: {Databases}");
                sb.AppendLine($"Cubes: {Cubes}");
                sb.AppendLine($"Dimensions: {Dimensions}");
                sb.AppendLine($"Hierarchies: {Hierarchies}");
                sb.AppendLine($"Levels: {Levels}");
                sb.AppendLine($"Member properties: {MemberProperties}");
                sb.AppendLine($"Measures: {Measures}");

                return sb.ToString();
            }
        }

        /// <summary>
        /// The setters are private, so the three instances made in the constructor stay in place;
        /// callers fill them by setting their count properties.
        /// </summary>
        public RecentCounts AllVfs { get; private set; }
        public RecentCounts PersonalVfs { get; private set; }
        public RecentCounts GlobalVfs { get; private set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"Statistics collected at {Timestamp.ToLocalTime()}");
            sb.AppendLine($"BI Suite build number: {BuildNumber}");
            sb.AppendLine($"DBs: {DatabaseCount}, cubes: {CubeCount}, dimensions: {DimensionCount}, " +
                $"hierarchies: {HierarchyCount}, levels: {LevelCount}, memberproperties: {MemberPropertyCount}, " +
                $"measures: {MeasureCount}, kpis: {KpiCount}");
            sb.AppendLine($"Number of documents in VFS: {VfsFileCount}");
            sb.AppendLine();
            sb.AppendLine($"Statistics for all recent documents used in the last {NumberOfDays} days:");
            // Indent adds two spaces to each line and ends every line with a newline, so the
            // AppendLine that follows leaves one blank line before the next heading.
            sb.Append(AllVfs.ToString().Indent());
            sb.AppendLine();
            sb.AppendLine($"Statistics for recent personal documents used in the last {NumberOfDays} days:");
            sb.Append(PersonalVfs.ToString().Indent());
            sb.AppendLine();
            sb.AppendLine($"Statistics for recent global documents used in the last {NumberOfDays} days:");
            // The global block is last, so no blank line is added after it.
            sb.Append(GlobalVfs.ToString().Indent());

            return sb.ToString();
        }
    }
}
