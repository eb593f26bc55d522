/*
 * Identifies a source by data type and name, sorting by the type's numeric value and then by name,
 * with comparison, equality and hashing all ignoring the name's letter case.
 */
namespace Statistics.Model {
  public struct SourceDataItem : System.IComparable<SourceDataItem>, System.IEquatable<SourceDataItem>
  {
    public SourceDataType DataType { get; set; }
    public string Name { get; set; }

    public int CompareTo(SourceDataItem other) {
      // A negative difference puts this item first, so items sort by type before name.
      var res = (int)DataType - (int)other.DataType;
      if (res == 0)
        res = string.Compare(Name, other.Name, System.StringComparison.InvariantCultureIgnoreCase);
      return res;
    }
    public bool Equals(SourceDataItem other) {
      return (DataType == other.DataType) && (string.Equals(Name, other.Name, System.StringComparison.InvariantCultureIgnoreCase));
    }
    public override bool Equals(object obj) {
      // Null or any other type is never equal.
      if (!(obj is SourceDataItem))
        return false;
      return Equals((SourceDataItem)obj);
    }
    public static bool operator ==(SourceDataItem a, SourceDataItem b) {
      return a.Equals(b);
    }
    public static bool operator !=(SourceDataItem a, SourceDataItem b) {
      return !a.Equals(b);
    }
    public override int GetHashCode() {
      // Uppercasing makes "Total" and "TOTAL" hash alike, matching case-insensitive Equals; a null
      // name hashes as empty.
      return DataType.GetHashCode() ^ (Name ?? string.Empty).ToUpperInvariant().GetHashCode();
    }
    public override string ToString() {
      return string.Format("{0}: {1}", DataType, Name);
    }
  }
}
