/*
 * Holds one view of recent document usage. FilesUsed lists documents with how often they were
 * opened, and SourceDataUsed lists source data items with how often documents reference them. Both
 * lists start empty and are filled by the caller; ToString sorts them and prints them with
 * subtotals.
 */
using Statistics.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Statistics.Model
{
    public class VfsTotals
    {
        public VfsTotals()
        {
            FilesUsed = new List<VfsCount>();
            SourceDataUsed = new List<SourceDataCount>();
        }
        public List<VfsCount> FilesUsed { get; private set; }
        public List<SourceDataCount> SourceDataUsed { get; private set; }
        /// <summary>
        /// Count is the number of references to Item across the documents of this view.
        /// </summary>
        public class SourceDataCount
        {
            public SourceDataItem Item { get; set; }
            public int Count { get; set; }
        }
        /// <summary>
        /// Count is how many recent entries in the window named Item.
        /// </summary>
        public class VfsCount
        {
            public int Count;
            public VfsItem Item;
        }

        public override string ToString()
        {
            var result = new StringBuilder();
            // Most-used documents come first; ties fall back to Item's default ordering.
            var usedFiles = FilesUsed.OrderByDescending(file => file.Count).ThenBy(file => file.Item);
            int filesCount = 0;
            result.AppendLine("Used documents:");
            foreach (var file in usedFiles)
            {
                result.AppendLine(string.Format("{0}: {1}", file.Item, file.Count));
                filesCount++;
            }
            // filesCount equals the number of FilesUsed entries, not the sum of their Counts.
            result.AppendLine(string.Format("Number of documents: {0}", filesCount));
            result.AppendLine();
            result.AppendLine("Used metadata:");
            // Sorting before GroupBy matters: groups come out in DataType order and keep the inner
            // order, so each group lists its items by Count descending, then by Name.
            var usedData = SourceDataUsed
                .OrderBy(item => item.Item.DataType).ThenByDescending(item => item.Count).ThenBy(item => item.Item.Name)
                .GroupBy(item => item.Item.DataType);
            int itemsCount = 0;
            foreach (var dataGrouped in usedData)
            {
                int subItemCount = 0;
                result.AppendLine(dataGrouped.Key.Caption(false));
                foreach (var source in dataGrouped)
                {
                    result.AppendLine(string.Format("{0}: {1}", source.Item.Name, source.Count));
                    subItemCount++;
                }
                result.AppendLine(string.Format("Number of {0}: {1}",
                    dataGrouped.Key.PluralCaption(true), subItemCount));
                result.AppendLine();
                // The final total sums the per-type item counts, e.g. 3 cubes and 5 dimensions
                // give 8.
                itemsCount += subItemCount;
            }
            result.AppendLine(string.Format("Number of metadata items: {0}", itemsCount));
            return result.ToString();
        }
    }
}
