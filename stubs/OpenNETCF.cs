// Stand-in for the OpenNETCF helpers, handing on to the framework.
using System;

namespace OpenNETCF
{
	public static class Enum2
	{
		public static string[] GetNames( Type enumType )
		{
			return Enum.GetNames( enumType );
		}
	}

	//=========================================================================

	public static class StringEx
	{
		public static bool IsNullOrWhiteSpace( string value )
		{
			return String.IsNullOrWhiteSpace( value );
		}
	}
}
