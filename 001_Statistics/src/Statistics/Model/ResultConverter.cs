/*
 * Builds a StatisticsResultSummary from a StatisticsResult. Scalar counts and version fields are
 * copied as they are, then the all, personal and global VFS totals are each reduced to a document
 * count plus per-type tallies of the source data used.
 */
using StatisticsCommon.Model;
using System;
using System.Linq;

namespace Statistics.Model
{
	public static class ResultConverter
	{
		public static StatisticsResultSummary Convert(StatisticsResult s)
		{
			var dst = new StatisticsResultSummary
			{
				VersionInfo = s.VersionInfo,
				Timestamp = s.Timestamp,
				BuildNumber = s.BuildNumber,
				DatabaseCount = s.DatabaseCount,
				CubeCount = s.CubeCount,
				DimensionCount = s.DimensionCount,
				HierarchyCount = s.HierarchyCount,
				LevelCount = s.LevelCount,
				MemberPropertyCount = s.MemberPropertyCount,
				MeasureCount = s.MeasureCount,
				KpiCount = s.KpiCount,
				VfsFileCount = s.VfsFileCount,
				NumberOfDays = s.NumberOfDays
			};
			ConvertCounts(s.AllVfs, dst.AllVfs);
			ConvertCounts(s.PersonalVfs, dst.PersonalVfs);
			ConvertCounts(s.GlobalVfs, dst.GlobalVfs);


			return dst;
		}

		/// <summary>
		/// Groups items by DataType and adds each group's size to the matching counter, so values
		/// already in d are added to rather than replaced. Types without a case, such as None, are
		/// ignored. Example: two Cube items and one Measure add 2 to Cubes and 1 to Measures.
		/// </summary>
		private static void ConvertCounts(VfsTotals s, StatisticsResultSummary.RecentCounts d)
		{
			d.Documents = s.FilesUsed.Count;

			foreach (var item in s.SourceDataUsed.GroupBy(item => item.Item.DataType).Select(groupedItems => new
			{
				DataType = groupedItems.Key,
				Count = groupedItems.Count()
			}))
			{
				switch (item.DataType)
				{
					case SourceDataType.Database:
						d.Databases += item.Count;
						break;
					case SourceDataType.Cube:
						d.Cubes += item.Count;
						break;
					case SourceDataType.Dimension:
						d.Dimensions += item.Count;
						break;
					case SourceDataType.Hierarchy:
						d.Hierarchies += item.Count;
						break;
					case SourceDataType.Level:
						d.Levels += item.Count;
						break;
					case SourceDataType.MemberProperty:
						d.MemberProperties += item.Count;
						break;
					case SourceDataType.Measure:
						d.Measures += item.Count;
						break;
				}
			}
		}
	}
}
