/*
 * Combinable bit flags; AllImplicit (3) is ImplicitPK (1) plus ImplicitIndex (2).
 */
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
namespace SQLite
{
	[Flags]
	public enum CreateFlags
	{
		None = 0x000,
		ImplicitPK = 0x001,
		ImplicitIndex = 0x002,
		AllImplicit = 0x003,
		AutoIncPK = 0x004,
	}
}
