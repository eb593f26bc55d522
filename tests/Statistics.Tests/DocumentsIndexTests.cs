/*
 * Checks DocumentsIndex against an index that TestData writes into its settings directory, in
 * either the current or the legacy schema. It also checks the static split of legacy personal
 * paths into an owner and a VFS URL. Both schemas must give the same usage lists, so one theory
 * runs over both.
 */
using System.Linq;
using Statistics.Model;
using Xunit;

namespace Statistics.Tests
{
    public class DocumentsIndexTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BothSchemasGiveTheSourceDataOfADocument(bool legacy)
        {
            using (var data = new TestData())
            {
                data.CreateIndex(legacy);
                using (var index = new DocumentsIndex(data.SettingsDir))
                {
                    // The URL is written partly in upper case and still matches, and a global
                    // document has an empty owner. Sorting the items gives the order database,
                    // cube, measure.
                    var global = index.GetUsage(new VfsItem { Url = "VFS://global/A.analysis", Owner = "" }).OrderBy(i => i).Select(i => i.ToString());
                    Assert.Equal(new[] { "Database: [Sales]", "Cube: [Sales].[Orders]", "Measure: [Sales].[Orders].[Amount]" }, global);

                    // A three-part criteria dimension path is a dimension, any other a hierarchy.
                    var personal = index.GetUsage(new VfsItem { Url = "vfs://personal/c.analysis", Owner = "bob" }).OrderBy(i => i).Select(i => i.ToString());
                    // A ']' inside a name shows doubled, and a dot inside brackets does not split
                    // the path. So [Ti.me]]] stays the third part of a three-part path.
                    Assert.Equal(new[] { "Cube: [Sales].[Orders]", "Dimension: [Sales].[Orders].[Ti.me]]]", "Dimension: [Sales].[Orders].[Time]",
                        "Hierarchy: [Sales].[Orders].[Time].[Calendar]" }, personal);

                    // The same URL with an empty owner finds nothing, because personal documents
                    // are matched on owner as well as URL.
                    Assert.Empty(index.GetUsage(new VfsItem { Url = "vfs://personal/c.analysis", Owner = "" }));
                }
            }
        }

        [Fact]
        public void ALegacyDocumentIsSplitIntoOwnerAndUrl()
        {
            string owner, path;
            DocumentsIndex.SplitLegacyDocument(@"Personal\dom\bob\Favorites\x\y.analysis", out owner, out path);
            Assert.Equal(@"dom\bob", owner);
            Assert.Equal("vfs://personal/x/y.analysis", path);

            // Without a Favorites segment no owner is taken, and everything after the lower-case
            // personal prefix stays in the path.
            DocumentsIndex.SplitLegacyDocument(@"personal\bob\Settings\z.xml", out owner, out path);
            Assert.Null(owner);
            Assert.Equal("vfs://personal/bob/Settings/z.xml", path);
        }
    }
}
