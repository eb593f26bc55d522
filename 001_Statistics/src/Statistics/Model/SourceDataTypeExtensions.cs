/*
 * Builds display names for SourceDataType values, lowercased on request.
 */
using System;

namespace Statistics.Model
{
	public static class SourceDataTypeExtensions
	{
		/// <summary>
		/// MemberProperty gets a name with a space, and other values use their enum name.
		/// </summary>
		public static string Caption(this SourceDataType value, bool lowerCase = false)
		{
			string result;
			if (value == SourceDataType.MemberProperty)
				result = "Member property";
			else
				result = value.ToString();
			if (lowerCase)
				return result.ToLower();
			return result;
		}

		/// <summary>
		/// Adds s except for the two irregular plurals, so Cube gives Cubes, or cubes when
		/// lowercased.
		/// </summary>
		public static string PluralCaption(this SourceDataType value, bool lowerCase = false)
		{
			string result;
			switch (value)
			{
				case SourceDataType.Hierarchy:
					result = "Hierarchies";
					break;
				case SourceDataType.MemberProperty:
					result = "Member properties";
					break;
				default:
					result = value.ToString() + "s";
					break;
			}
			if (lowerCase)
				return result.ToLower();
			return result;
		}
	}
}
