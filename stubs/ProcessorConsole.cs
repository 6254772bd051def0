// Stand-in for the control processor's console: each line read from standard input is handed
// on as the text typed after its X509 command.
using System;
using SSMono.X509Certificates.Utility;

namespace Crestron.SimplSharp
{
	static class ProcessorConsole
	{
		static void Main()
		{
			string line;
			while ( ( line = Console.ReadLine() ) != null )
				Utility.SSMonoX509CertificatesUtilityMain( line );
		}
	}
}
