using System.IO;
using System.Text;
namespace StatisticsCommon.Tools
{
public static class StringExtensions
{
/// <summary>
/// Indents each line of the given string with the given prefix.
/// </summary>
static public string Indent(this string input, string indentWith) {
StringBuilder result = new StringBuilder();
StringReader rdr = new StringReader(input);
// ReadLine splits on \n, \r or \r\n and returns null at the end, so an empty input yields an empty
// result and every line, including the last, ends with a newline.
string line = rdr.ReadLine();
while (line != null) {
result.Append(indentWith);
result.AppendLine(line);
line = rdr.ReadLine();
}
return result.ToString();
}
/// <summary>
/// Indents the given string with two spaces.
/// </summary>
static public string Indent(this string input) {
return Indent(input, "  ");
}
}
}
