// Stand-in for the control processor's Crestron.SimplSharp library, which can't be had here:
// the console writes to standard output, reflection and XML are the framework's.
global using System.Xml.Linq;
using System;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void ConsoleCommandResponse( string text, params object[] args )
		{
			Console.Write( args.Length == 0 ? text : String.Format( text, args ) );
		}
	}
}

namespace Crestron.SimplSharp.Reflection
{
	public static class TypeExtensions
	{
		public static Type GetCType( this Type type )
		{
			return type;
		}
	}
}

namespace Crestron.SimplSharp.CrestronXmlLinq
{
}
