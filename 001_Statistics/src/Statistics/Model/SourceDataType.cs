/*
 * Kinds of source data with fixed numeric values, where None is 0, the default for an unset field.
 */
using MELMETIX.Delphi.Types;

namespace Statistics.Model
{
    public enum SourceDataType
    {
        None = 0,
        Database = 1,
        Cube = 2,
        Dimension = 3,
        Hierarchy = 4,
        Level = 5,
        MemberProperty = 6,
        Measure = 7
    }
}
