/*
 * Parses the utility's command line with Mono.Options: the constructor registers each flag and
 * valued option with a setter, then parses the arguments at once, so every property is filled when
 * construction ends. Words no option claims come back as positional arguments, and a parse failure
 * is kept as an error message rather than thrown.
 */
using System.Collections.Generic;
using Mono.Options;

namespace SSMono.X509Certificates.Utility
{
	public class CommandLineOptions : OptionSet
	{
		public List<string> ErrorMessages { get; } = new List<string>();
		public List<string> PositionalArguments { get; }
		public bool ShowHelp { get; private set; }
		public bool ShowVersion { get; private set; }
		public bool Verbose { get; private set; }
		public string StoreLocation { get; private set; }
		public string User { get; private set; }
		public string Domain { get; private set; }
		public string Password { get; private set; }

		//=========================================================================

		public CommandLineOptions( string[] args )
		{
			// Mono.Options passes the option name for a plain flag and null for its "-h-" form, so
			// the comparison turns the flag on or off.
			Add( "?|h|help", "Show this usage.", v => ShowHelp = v != null );
			Add( "version", "Show the version.", v => ShowVersion = v != null );
			Add( "v|verbose", "Show every field of a certificate on lines of its own.", v => Verbose = v != null );
			Add( "l|location=", "The store {LOCATION}: CurrentUser (default) or LocalMachine.", v => StoreLocation = v );
			Add( "u|user=", "The {USER} name that reads the certificate file.", v => User = v );
			Add( "d|domain=", "The {DOMAIN} of the user.", v => Domain = v );
			Add( "p|password=", "The {PASSWORD} of the user.", v => Password = v );

			try
			{
				PositionalArguments = Parse( args );
			}
			catch ( OptionException ex )
			{
				ErrorMessages.Add( ex.Message );
				// An empty list after a failed parse lets callers count arguments without a null
				// check.
				PositionalArguments = new List<string>();
			}
		}
	}
}
