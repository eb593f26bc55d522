/*
 * Maps documents to the database objects they reference, using a read-only SQLite search index
 * under the settings directory. The constructor loads the index's document table into a lookup
 * from URL and owner to row id. It reads either a layout with owner and url columns or an older
 * one with a single document path, which SplitLegacyDocument splits. GetUsage resolves a VfsItem
 * to its row id and turns that document's path entries into SourceDataItem values. The connection
 * stays open until Dispose and is shared by these calls.
 */
using SQLite;
using StatisticsCommon.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Statistics.Model
{
	public class DocumentsIndex : IDisposable
	{
		SQLiteConnection conn;

		public static void SplitLegacyDocument(string document, out string owner, out string path)
		{
			if (!document.StartsWith(@"personal\", StringComparison.InvariantCultureIgnoreCase))
			{
				owner = null;
				path = string.Format("vfs://{0}", document.Replace('\\', '/'));
			}
			else
			{
				int favPos = document.IndexOf(@"\favorites\", StringComparison.InvariantCultureIgnoreCase);
				if (favPos < 0)
				{
					owner = null;
					path = string.Format("vfs://{0}", document.Replace('\\', '/'));
				}
				else
				{
					// 9 is the length of personal\ and 11 the length of \favorites\, so the owner
					// and the remaining path leave out both markers.
					owner = document.Substring(9, favPos - 9);
					path = string.Format("vfs://personal/{0}", document.Substring(favPos + 11).Replace('\\', '/'));
				}
			}
		}
		/// <summary>
		/// Keys are (url, owner) pairs compared case-insensitively, and values are rowids used as
		/// documentid in the documentsindex table.
		/// </summary>
		Dictionary<Tuple<string, string>, int> documentIdHash;

		public DocumentsIndex(string settingsDir)
		{
			conn = new SQLiteConnection(System.IO.Path.Combine(settingsDir, @"Search\Index.sqlite"), SQLiteOpenFlags.ReadOnly, false);
			try
			{
				var table = conn.GetTableInfo("documentsindexstate");
				// The table's columns decide how rows are read: an owner column means the url and
				// owner layout, otherwise each row holds one legacy document path.
				if (table == null || table.Any(i => string.Equals(i.Name, "owner", StringComparison.InvariantCultureIgnoreCase)))
				{
					documentIdHash = conn.DeferredQuery<DocumentsIndexState>("select owner, url, rowid from documentsindexstate").ToDictionary(d => Tuple.Create(d.Url, d.Owner), d => d.rowid, new KeyComparer());
				}
				else
				{
					documentIdHash = conn.DeferredQuery<DocumentsIndexStateOld>("select document, rowid from documentsindexstate").ToDictionary(d =>
					{
						string owner, path;
						SplitLegacyDocument(d.Document, out owner, out path);
						// Legacy paths without an owner get an empty string, so the owner part of
						// these keys is never null.
						return Tuple.Create(path, owner ?? "");
					}, d => d.rowid, new KeyComparer());
				}
			}
			catch
			{
				// The connection is closed when the dictionary can't be built.
				conn.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			conn.Dispose();
		}

		/// <summary>
		/// Codes stored in the infotype column; GetUsage queries only the path codes, 16–22 and
		/// 32–36.
		/// </summary>
		const int InfoTypeTimeStamp = 1;
		const int InfoTypeDocumentType = 2;
		const int InfoTypeOwner = 3;
		const int InfoTypeDBPath = 16;
		const int InfoTypeCubePath = 17;
		const int InfoTypeDimPath = 18;
		const int InfoTypeHierPath = 19;
		const int InfoTypeLevelPath = 20;
		const int InfoTypeMbrPropPath = 21;
		const int InfoTypeMeasPath = 22;
		const int InfoTypeCritDBPath = 32;
		const int InfoTypeCritCubePath = 33;
		const int InfoTypeCritDimPath = 34;
		const int InfoTypeCritHierPath = 35;
		const int InfoTypeCritLevelPath = 36;
		const int InfoTypeDiscoverDBPath = 48;
		const int InfoTypeDiscoverCubePath = 49;
		const int InfoTypeName = 1024;
		const int InfoTypeNameUntranslated = 1025;
		const int InfoTypeDescription = 1026;
		const int InfoTypeDocTitle = 1027;
		const int InfoTypeMeasure = 1028;
		const int InfoTypeHierarchy = 1029;
		const int InfoTypeDimension = 1030;
		const int InfoTypeLevel = 1031;
		const int InfoTypeMbrProp = 1032;
		const int InfoTypeCube = 1033;
		const int InfoTypeDatabase = 1034;
		const int InfoTypeFolder = 1035;
		const int InfoTypeObjTitle = 1036;
		const int InfoTypeObjExplanation = 1037;
		const int InfoTypeModifiedBy = 1038;
		const int InfoTypeCritHierarchy = 1039;
		const int InfoTypeCritDimension = 1040;
		const int InfoTypeCritCube = 1041;
		const int InfoTypeCritDatabase = 1042;
		const int InfoTypeSubDocument = 1043;
		const int InfoTypeSubDocumentUntranslated = 1044;
		const int InfoTypeSubDocumentDescription = 1045;


		/// <summary>
		/// Counts the dot-separated parts of a name, skipping dots inside [...] brackets, where ]]
		/// is an escaped bracket that does not close it. Example: [Db].[A.B] has 2 parts, and null
		/// or empty gives 0.
		/// </summary>
		private static int CountParts(string Name)
		{
			if (string.IsNullOrEmpty(Name))
				return 0;

			int nParts = 1;
			for (int i = 0; i < Name.Length; i++)
			{
				if (Name[i] == '.')
					nParts++;
				else if (Name[i] == '[')
				{
					i++;
					for (; i < Name.Length; i++)
					{
						// Steps past the escaped pair so its second ] is not read as the closing
						// bracket.
						if (i + 1 < Name.Length && Name.Substring(i, 2) == "]]")
						{
							i++;
							continue;
						}

						if (Name[i] == ']')
							break;
					}
				}
			}

			return nParts;
		}

		private class DocumentsIndexState
		{
			public string Owner { get; set; }

			public string Url { get; set; }

			public int rowid { get; set; }
		}

		/// <summary>
		/// Returns an empty sequence for items not in the index. The rows are read lazily from the
		/// open connection, so the result must be enumerated before Dispose. Entry types without a
		/// mapping become None and are filtered out.
		/// </summary>
		public IEnumerable<SourceDataItem> GetUsage(VfsItem item)
		{
			int documentId;
			if (!documentIdHash.TryGetValue(Tuple.Create(item.Url, item.Owner), out documentId))
				return Enumerable.Empty<SourceDataItem>();
			return conn.DeferredQuery<InfoQryRec>("select distinct infotype, w1 from documentsindex where documentid=? and ((infotype>=16 and infotype<=22) or (infotype>=32 and infotype<=36))", documentId)
				.Select(i =>
				{
					SourceDataItem dataItem = new SourceDataItem();
					dataItem.Name = i.w1;

					switch (i.InfoType)
					{
						case InfoTypeDBPath:
						case InfoTypeCritDBPath:
							dataItem.DataType = SourceDataType.Database;
							break;
						case InfoTypeCubePath:
						case InfoTypeCritCubePath:
							dataItem.DataType = SourceDataType.Cube;
							break;
						case InfoTypeDimPath:
							dataItem.DataType = SourceDataType.Dimension;
							break;
						case InfoTypeCritDimPath:
							// A criteria dimension path with exactly three parts counts as a
							// dimension, and any other part count as a hierarchy.
							if (CountParts(dataItem.Name) == 3)
								dataItem.DataType = SourceDataType.Dimension;
							else
								dataItem.DataType = SourceDataType.Hierarchy;
							break;
						case InfoTypeHierPath:
						case InfoTypeCritHierPath:
							dataItem.DataType = SourceDataType.Hierarchy;
							break;
						case InfoTypeLevelPath:
						case InfoTypeCritLevelPath:
							dataItem.DataType = SourceDataType.Level;
							break;
						case InfoTypeMbrPropPath:
							dataItem.DataType = SourceDataType.MemberProperty;
							break;
						case InfoTypeMeasPath:
							dataItem.DataType = SourceDataType.Measure;
							break;
						default:
							dataItem.DataType = SourceDataType.None;
							break;
					}


					return dataItem;
				}).Where(i => i.DataType != SourceDataType.None).Distinct();
		}

		private class InfoQryRec
		{
			public int InfoType { get; set; }

			public string w1 { get; set; }
		}

		private class DocumentsIndexStateOld
		{
			public string Document { get; set; }

			public int rowid { get; set; }
		}

		/// <summary>
		/// Compares both tuple items with invariant-culture, case-insensitive rules, and XORs their
		/// hashes so keys that compare equal hash alike.
		/// </summary>
		private class KeyComparer : IEqualityComparer<Tuple<string, string>>
		{
			IEqualityComparer<string> _comparer;

			public KeyComparer()
			{
				_comparer = StringComparer.InvariantCultureIgnoreCase;
			}


			public bool Equals(Tuple<string, string> x, Tuple<string, string> y)
			{
				return _comparer.Equals(x.Item1, y.Item1) &&
						_comparer.Equals(x.Item2, y.Item2);
			}

			public int GetHashCode(Tuple<string, string> obj)
			{
				return _comparer.GetHashCode(obj.Item1) ^ _comparer.GetHashCode(obj.Item2);
			}
		}
	}
}
