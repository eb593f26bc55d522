/*
 * Checks the two text forms of a StatisticsResult. Its own ToString lists every used document and
 * metadata item, while the summary from ResultConverter.Convert gives only counts per scope.
 * Result builds one fixed result whose entries are added out of order, so both reports show how
 * they sort and count.
 */
using System;
using Statistics.Model;
using Xunit;

namespace Statistics.Tests
{
    public class ReportTests
    {
        private static StatisticsResult Result()
        {
            var result = new StatisticsResult { BuildNumber = 5, DatabaseCount = 1, KpiCount = 2, VfsFileCount = 9, NumberOfDays = 7 };
            // Files are added as c, b, a. The report lists b(x):3 first and then a before c, so it
            // sorts by count, highest first, and then by URL.
            foreach (var (url, owner, count) in new[] { ("vfs://c", "", 1), ("vfs://b", "x", 3), ("vfs://a", "", 1) })
                result.AllVfs.FilesUsed.Add(new VfsTotals.VfsCount { Item = new VfsItem { Url = url, Owner = owner }, Count = count });
            // Items are added with their types out of order and d2 before d1. The report groups
            // them as Database, Hierarchy, Member property and puts d1:4 ahead of d2:1.
            foreach (var (type, name, count) in new[] { (SourceDataType.MemberProperty, "m", 2), (SourceDataType.Hierarchy, "h", 1),
                (SourceDataType.Database, "d2", 1), (SourceDataType.Database, "d1", 4) })
                result.AllVfs.SourceDataUsed.Add(new VfsTotals.SourceDataCount { Item = new SourceDataItem { DataType = type, Name = name }, Count = count });
            return result;
        }

        private static string Lines(string text) => text.Replace("\r\n", "\n");

        [Fact]
        public void TheResultReportsEachDocumentAndItemInOrder()
        {
            var report = Lines(Result().ToString());

            Assert.StartsWith("Statistics collected at ", report);
            // Headline counts not set in Result stay 0. Each type block ends with its number of
            // distinct items, and "Number of metadata items: 4" is 2 databases plus 1 hierarchy
            // plus 1 member property. An empty scope still prints its heading and "Number of
            // documents: 0".
            Assert.Contains("\nBI Suite build number: 5\nDBs: 1, cubes: 0, dimensions: 0, hierarchies: 0, levels: 0, memberproperties: 0, measures: 0, kpis: 2\n" +
                "Number of documents in VFS: 9\n\nStatistics for all recent documents used in the last 7 days:\n" +
                "  Used documents:\n  vfs://b(x): 3\n  vfs://a: 1\n  vfs://c: 1\n  Number of documents: 3\n  \n" +
                "  Used metadata:\n  Database\n  d1: 4\n  d2: 1\n  Number of databases: 2\n  \n" +
                "  Hierarchy\n  h: 1\n  Number of hierarchies: 1\n  \n" +
                "  Member property\n  m: 2\n  Number of member properties: 1\n  \n  Number of metadata items: 4\n\n" +
                "Statistics for recent personal documents used in the last 7 days:\n  Used documents:\n  Number of documents: 0\n", report);
        }

        [Fact]
        public void TheSummaryReportsTheCountsOfEachScope()
        {
            // The summary counts distinct items, not uses: Databases is 2 for d1 and d2, although
            // they were used 4 and 1 times. A scope with nothing in it, such as the global one
            // that ends the text, still lists every type with 0.
            var summary = ResultConverter.Convert(Result());
            var report = Lines(summary.ToString());

            Assert.Contains("\nBI Suite build number: 5\nDBs: 1, cubes: 0, dimensions: 0, hierarchies: 0, levels: 0, memberproperties: 0, measures: 0, kpis: 2\n" +
                "Number of documents in VFS: 9\n\nStatistics for all recent documents used in the last 7 days:\n" +
                "  Documents used: 3\n  \n  Metadata used:\n  Databases: 2\n  Cubes: 0\n  Dimensions: 0\n  Hierarchies: 1\n  Levels: 0\n" +
                "  Member properties: 1\n  Measures: 0\n\nStatistics for recent personal documents used in the last 7 days:\n  Documents used: 0\n", report);
            Assert.EndsWith("Statistics for recent global documents used in the last 7 days:\n  Documents used: 0\n  \n  Metadata used:\n  Databases: 0\n" +
                "  Cubes: 0\n  Dimensions: 0\n  Hierarchies: 0\n  Levels: 0\n  Member properties: 0\n  Measures: 0\n", report);
        }
    }
}
