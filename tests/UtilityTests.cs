/*
 * Drives the utility end to end through its console entry point, capturing what it writes to
 * standard output and checking that text. The static constructor points the certificate stores at
 * a fresh temporary folder and sends registry lookups to a dead local port. Dispose empties those
 * stores and the utility's cached OID names after each test. Parallel runs are off because the
 * tests share process-wide state: Console.Out, environment variables, the store folder and that
 * static cache. Two tests stand up a local registry, one as a separate Mono process and one as a
 * thread with canned answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace SSMono.X509Certificates.Utility.Tests
{
	public class UtilityTests : IDisposable
	{
		/// <summary>
		/// The GUID gives each run its own folder, so stores left by another run can't change
		/// results.
		/// </summary>
		static readonly string stores = Path.Combine( Path.GetTempPath(), "x509-stores-" + Guid.NewGuid() );
		static readonly string ca = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "ca.der" );
		static readonly string device = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "device.der" );

		static UtilityTests()
		{
			// The framework's CurrentUser stores follow this setting, so certificates the tests
			// add land in the temporary folder and not in the user's own stores.
			Environment.SetEnvironmentVariable( "XDG_CONFIG_HOME", stores );
			// Nothing listens there: the OID registry is never asked past this machine.
			Environment.SetEnvironmentVariable( "http_proxy", "http://127.0.0.1:1" );
		}

		/// <summary>
		/// xUnit makes a new instance for each test and disposes it afterwards, so every test
		/// starts with empty stores.
		/// </summary>
		public void Dispose()
		{
			// Each test asks the OID registry afresh.
			( (System.Collections.IDictionary)typeof( Utility ).GetField( "dictOid", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static ).GetValue( null ) ).Clear();
			// A test that adds nothing may never create the folder.
			if ( Directory.Exists( stores ) )
				Directory.Delete( stores, true );
		}

		//=========================================================================

		static string Run( string commandLine )
		{
			// Console.Out is restored in finally, so a command that throws can't leave later
			// output going to this writer; the exception still reaches the test.
			var console = Console.Out;
			var output = new StringWriter();
			Console.SetOut( output );
			try
			{
				Utility.SSMonoX509CertificatesUtilityMain( commandLine );
			}
			finally
			{
				Console.SetOut( console );
			}
			return output.ToString();
		}

		//=========================================================================

		static void AddTheTestCertificates()
		{
			// Both files are issued by "Crestron Test CA", with serials 1001 and 2002, so a lookup
			// by that name alone matches both.
			Run( $"add Root \"{ca}\"" );
			Run( $"add Root \"{device}\"" );
		}

		//=========================================================================

		[Fact]
		public void HelpShowsTheUsageAndTheOptions()
		{
			// An empty command line shows the usage just as the help flags do.
			foreach ( var commandLine in new[] { "", "-?", "--help" } )
			{
				var output = Run( commandLine );
				Assert.Contains( "Where Cmd = [ADD|REM|LIST|VIEW]", output );
				Assert.Contains( "Where Certificate_Store = [AddressBook|AuthRoot|CertificateAuthority|My|Root|TrustedPeople|TrustedPublisher]", output );
				Assert.Contains( "--location=LOCATION", output );
			}
		}

		[Fact]
		public void VersionShowsTheAssemblyVersion()
		{
			Assert.Equal( "X509CertificateUtility Version: 1.0.0.0\r\n", Run( "--version" ) );
		}

		[Fact]
		public void AddPutsTheCertificateInTheStoreOnce()
		{
			var output = Run( $"add Root \"{ca}\"" );
			Assert.Contains( "Serial number: 1001\r\n", output );
			Assert.Contains( "Subject: Crestron Test CA; Crestron Electronics; US\r\n", output );
			// The quotes are empty because a certificate read from a DER file carries no friendly
			// name.
			Assert.Contains( "X509Certificate '' already in X509Store.", Run( $"add Root \"{ca}\"" ) );
		}

		[Fact]
		public void ListShowsARowForEachCertificate()
		{
			AddTheTestCertificates();
			var output = Run( "list Root" );
			Assert.Contains( "Store: Root [CurrentUser]", output );
			Assert.Matches( @"Crestron Test CA +\| 1001 +\| 19 Nov, 2126 \| Yes      \|", output );
			Assert.Matches( @"Crestron Test CA +\| 2002 +\| 19 Nov, 2126 \| Yes      \|", output );
		}

		[Fact]
		public void ViewDecodesTheExtensions()
		{
			AddTheTestCertificates();

			var output = Run( "view Root \"Crestron Test CA\" 2002" );
			Assert.Contains( "Subject: test-device; Test Devices; US\r\n", output );
			Assert.Contains( "Crestron certificate: Yes\r\n", output );
			Assert.Contains( ": KeyID=fa 03 96 0a 31 91 41 eb ad 75 eb fa f9 f3 9f 77 3c 3d 8f 40, Certificate Issuer: Directory Address: CN=Crestron Test CA, O=Crestron Electronics, C=US, Certificate Serial Number=10 01\r\n", output );
			Assert.Contains( ": DeviceTemplate\r\n", output );
			Assert.Contains( ": 65537\r\n", output );
			// With the registry unreachable, the private extension keeps its dotted OID and its
			// raw bytes as hex.
			Assert.Contains( "    1.3.6.1.4.1.55555.1.1: 0c 07 70 72 69 76 61 74 65\r\n", output );
			Assert.Contains( "    Basic Constraints: Subject Type=End Entity, Path Length Constraint=None\r\n", output );

			output = Run( "view Root \"Crestron Test CA\" 2002 --verbose" );
			Assert.Contains( "Issuer: \r\n        CN=Crestron Test CA\r\n        O=Crestron Electronics\r\n        C=US\r\n", output );
			// Verbose output ends the heading line with CRLF but separates the fields with LF
			// alone; the test pins that mix.
			Assert.Contains( "    Basic Constraints: \r\n        Subject Type=End Entity\n        Path Length Constraint=None\n    Subject Key Identifier:", output );
		}

		[Fact]
		public void RemRemovesOnlyTheOneCertificateThatMatches()
		{
			AddTheTestCertificates();

			// The name alone matches two certificates, and the command removes neither, reporting
			// "not found" just as for a name that matches nothing.
			Assert.Equal( "X509Certificate2 'Crestron Test CA' not found.\r\n", Run( "rem Root \"Crestron Test CA\"" ) );
			Assert.Equal( "X509Certificate2 'Nobody' not found.\r\n", Run( "rem Root Nobody" ) );
			var output = Run( "list Root" );
			Assert.Contains( "| 1001 ", output );
			Assert.Contains( "| 2002 ", output );

			// Adding the serial leaves one match; a successful removal prints nothing.
			Assert.Equal( "", Run( "rem Root \"Crestron Test CA\" 2002" ) );
			output = Run( "list Root" );
			Assert.Contains( "| 1001 ", output );
			Assert.DoesNotContain( "| 2002 ", output );

			// With 2002 gone, the name alone now matches only 1001 and removes it.
			Assert.Equal( "", Run( "rem Root \"Crestron Test CA\"" ) );
			Assert.DoesNotContain( "| 1001 ", Run( "list Root" ) );
		}

		[Fact]
		public void CommandErrorsEndAfterTheUsage()
		{
			var usage = Run( "--help" );
			// Every command error is followed by the whole usage text, compared byte for byte with
			// the help output.
			Assert.Equal( "Error: Invalid store name.\r\n" + usage, Run( "list Nowhere" ) );
			Assert.Equal( "Error: Invalid store name.\r\n" + usage, Run( "view Nowhere \"Crestron Test CA\"" ) );
			Assert.Equal( "Error: Invalid store location.\r\n" + usage, Run( "list Root -l Moon" ) );
			Assert.Equal( "Error: Missing argument.\r\n" + usage, Run( "view Root" ) );

			// "--user" needs a value, so the option parser's message is reported as a command
			// error.
			var output = Run( $"add Root \"{ca}\" --user" );
			Assert.StartsWith( "Command error: ", output );
			Assert.Contains( "--user", output );
			Assert.EndsWith( "\r\n" + usage, output );
		}

		[Fact]
		public void AddEndsAtAFileThatHoldsNoCertificate()
		{
			Assert.Matches( @"^Could not access or read '/nowhere/ca\.der': [^\n]+\.\r\n$", Run( "add Root /nowhere/ca.der" ) );

			// The file goes under the store folder so that Dispose deletes it.
			var text = Path.Combine( stores, "text.der" );
			Directory.CreateDirectory( stores );
			File.WriteAllText( text, "not a certificate" );
			Assert.Matches( @"^Could not extract valid X509Certificate from contents of '.*text\.der': [^\n]+\.\r\n$", Run( $"add Root \"{text}\"" ) );
		}

		[Fact]
		public void ViewNamesExtensionsThroughTheOidRegistry()
		{
			// Port 0 asks the system for a free port, which is then released and handed to the
			// registry process.
			var free = new TcpListener( IPAddress.Loopback, 0 );
			free.Start();
			var port = ( (IPEndPoint)free.LocalEndpoint ).Port;
			free.Stop();

			var registry = Process.Start( "mono", $"\"{Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "OidRegistry.exe" )}\" {port}" );
			try
			{
				// Waits up to about ten seconds (100 tries × 100 ms) for the registry to accept
				// connections.
				for ( var tries = 0; tries < 100 && !Listens( port ); tries++ )
					Thread.Sleep( 100 );

				// The HTTP client reads http_proxy on each request, so this takes effect at once.
				Environment.SetEnvironmentVariable( "http_proxy", $"http://127.0.0.1:{port}" );
				AddTheTestCertificates();
				var output = Run( "view Root \"Crestron Test CA\" 2002" );
				Assert.Contains( "    Authority Key Identifier: KeyID=fa 03 96", output );
				Assert.Contains( "    Certificate Template Name: DeviceTemplate\r\n", output );
				// This OID stays dotted even with the registry running.
				Assert.Contains( "    1.3.6.1.4.1.55555.1.1: 0c 07", output );
			}
			finally
			{
				// Later tests must not reach the killed registry's port.
				Environment.SetEnvironmentVariable( "http_proxy", "http://127.0.0.1:1" );
				registry.Kill();
			}
		}

		/// <summary>
		/// Neither page yields a description: the first has no description table, the second is
		/// chunked and stops after "&lt;html&gt;".
		/// </summary>
		[Theory]
		[InlineData( "Content-Length: 29\r\n\r\n<html><title>x</title></html>" )]
		[InlineData( "Transfer-Encoding: chunked\r\n\r\n6\r\n<html>\r\n0\r\n\r\n" )]
		public void ViewKeepsTheDottedNameWhenTheRegistryPageCantBeRead( string page )
		{
			var server = new TcpListener( IPAddress.Loopback, 0 );
			server.Start();
			new Thread( () =>
			{
				// server.Stop in the finally makes AcceptTcpClient throw, which ends this thread
				// through the empty catch.
				try
				{
					while ( true )
						using ( var client = server.AcceptTcpClient() )
						{
							var stream = client.GetStream();
							// The request is read once and not parsed; every connection gets the
							// same page.
							stream.Read( new byte[4096], 0, 4096 );
							var answer = System.Text.Encoding.ASCII.GetBytes( "HTTP/1.1 200 OK\r\n" + page );
							stream.Write( answer, 0, answer.Length );
						}
				}
				catch ( Exception )
				{
				}
			} ).Start();
			try
			{
				Environment.SetEnvironmentVariable( "http_proxy", $"http://127.0.0.1:{( (IPEndPoint)server.LocalEndpoint ).Port}" );
				AddTheTestCertificates();
				var output = Run( "view Root \"Crestron Test CA\" 2002" );
				Assert.Contains( "    1.3.6.1.4.1.55555.1.1: 0c 07 70 72 69 76 61 74 65\r\n", output );
			}
			finally
			{
				Environment.SetEnvironmentVariable( "http_proxy", "http://127.0.0.1:1" );
				server.Stop();
			}
		}

		static bool Listens( int port )
		{
			try
			{
				// A refused connection throws SocketException; one that opens means the registry
				// is up.
				new TcpClient( "127.0.0.1", port ).Close();
				return true;
			}
			catch ( SocketException )
			{
				return false;
			}
		}
	}
}
