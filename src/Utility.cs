/*
 * Runs a console command that lists, views, adds and removes X.509 certificates in named
 * certificate stores. The entry method splits a raw command line into arguments, and DoUtility
 * turns them into options and dispatches on the first positional word. Each branch opens a store,
 * selects or imports a certificate, and writes its results as console responses. DisplayCertInfo
 * prints one certificate and decodes selected extensions; it resolves extension OIDs that have no
 * friendly name through FindOidDescription. That method fetches a web page, rewrites its HTML into
 * parseable XML, and caches answers in a static dictionary shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;		
using Crestron.SimplSharp.CrestronXmlLinq;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Reflection;
using OpenNETCF;
using SSMono.IO;
using SSMono.Security.Cryptography.X509Certificates;

namespace SSMono.X509Certificates.Utility
{
	public static class Utility
	{
		public static void SSMonoX509CertificatesUtilityMain( string commandLine )
		{
			// The \G anchor makes each match start where the previous one ended, so tokens must be
			// contiguous and a leading space yields no tokens at all. Each token is either a
			// double-quoted run, with "" standing for a literal quote, or a run of non-spaces;
			// trailing spaces are consumed with it.
			var matches = Regex.Matches( commandLine, @"\G(""((""""|[^""])+)""|(\S+)) *" );
			// Group 2 holds the inside of a quoted token and group 4 holds a bare one. Doubled
			// quotes then collapse to one, so list My "a ""b"" c" gives the three arguments list,
			// My and a "b" c.
			var args = matches.Cast<Match>().Select( m => Regex.Replace( m.Groups[2].Success ? m.Groups[2].Value : m.Groups[4].Value, @"""""", @"""" ) ).ToArray();

			DoUtility( args );
		}

		//=========================================================================

		static void DoUtility( string[] args )
		{
			// Parse errors are reported before anything else, and help follows them. The later
			// checks run in this order: no arguments, the help flag, the version flag, and then a
			// missing command word.
			var options = new CommandLineOptions( args );
			if ( options.ErrorMessages.Count != 0 )
			{
				foreach ( var message in options.ErrorMessages )
					CrestronConsole.ConsoleCommandResponse( "Command error: {0}", message );

				CrestronConsole.ConsoleCommandResponse( "\r\n" );
				ShowHelp( options );
				return;
			}
			if ( args.Length == 0 )
			{
				ShowHelp( options );
				return;
			}
			if ( options.ShowHelp )
			{
				ShowHelp( options );
				return;
			}
			if ( options.ShowVersion )
			{
				ShowVersion();
				return;
			}
			if ( options.PositionalArguments.Count == 0 )
			{
				ShowHelp( options );
				return;
			}

			// The command word is lowered with the invariant culture, so LIST, List and list all
			// pick the same branch.
			var cmd = options.PositionalArguments[0].ToLowerInvariant();

			switch ( cmd )
			{
				case "list":
					{
						if ( options.PositionalArguments.Count < 2 ) // too few command line params
						{
							ShowHelp( options );
							return;
						}
						// A store name that fails to parse comes back as the enum default. By then
						// GetStoreName has already printed the error and help, so the branch only
						// returns.
						var storeName = GetStoreName( options.PositionalArguments[1], options );
						// GetStoreName returns the default value when it fails.
						if ( storeName == default( StoreName ) ) // Unknown store name
							return;

						// The location defaults to CurrentUser. GetStoreLocation is only reached
						// with a non-null string here, so its required flag has no effect.
						var storeLocation = options.StoreLocation != null ? GetStoreLocation( options.StoreLocation, false, options ) : StoreLocation.CurrentUser;
						if ( storeLocation == default( StoreLocation ) ) // Unknown store location
							return;

						X509Store store;
						try
						{
							// If opening fails, store stays null. The header below is still
							// printed, followed by an empty table.
							store = new X509Store( storeName, storeLocation );
							store.Open( OpenFlags.OpenExistingOnly );
						}
						catch
						{
							store = null;
						}

						CrestronConsole.ConsoleCommandResponse( "Store: {0} [{1}]\r\n\r\n", storeName, storeLocation );
						CrestronConsole.ConsoleCommandResponse( "Name                                                         | Serial Number                          | End Date     | Crestron |\r\n-------------------------------------------------------------+----------------------------------------+--------------+----------+\r\n" );
						if ( store != null )
						{
							// Foreach certificate within the selected store, display a one line summary of each certificate
							foreach ( var cert in store.Certificates )
							{
								// The column widths of 60, 38, 12 and 8 match the dashes in the
								// header row. The date is formatted as day, abbreviated month and
								// year.
								CrestronConsole.ConsoleCommandResponse( "{0,-60} | {1,-38} | {2,-12:dd MMM, yyyy} | {3,-8} |\r\n", cert.GetNameInfo( X509NameType.SimpleName, true ), cert.SerialNumber, cert.NotAfter, store.IsCrestronCertificate( cert ) ? "Yes" : "" );
							}
							store.Close();
						}
					}
					break;
				case "view":
					{
						if ( options.PositionalArguments.Count < 3 ) // too few command line params
						{
							CrestronConsole.ConsoleCommandResponse( "Error: Missing argument.\r\n" );
							ShowHelp( options );
							return;
						}

						var storeName = GetStoreName( options.PositionalArguments[1], options );
						if ( storeName == default( StoreName ) ) // Unknown store name
							return;

						var storeLocation = options.StoreLocation != null ? GetStoreLocation( options.StoreLocation, false, options ) : StoreLocation.CurrentUser;
						if ( storeLocation == default( StoreLocation ) ) // Unknown store location
							return;

						// The third argument is matched against the issuer name, not the friendly
						// name, and validOnly is false, so expired certificates are included.
						var friendlyName = options.PositionalArguments[2];

						// The optional serial number only narrows the search when more than one
						// certificate matched. With exactly one match it is ignored.
						var serialNumber = options.PositionalArguments.Count < 4 ? null : options.PositionalArguments[3];

						X509Store store;
						try
						{
							store = new X509Store( storeName, storeLocation );
							store.Open( OpenFlags.OpenExistingOnly );
						}
						catch
						{
							// OpenExistingOnly makes the open fail when the store does not exist,
							// and that failure is reported as an empty store.
							CrestronConsole.ConsoleCommandResponse( "X509Store is empty.\r\n" );
							return;
						}

						var certs = store.Certificates.Find( X509FindType.FindByIssuerName, friendlyName, false );
						if ( certs.Count > 1 && serialNumber != null )
							certs = certs.Find( X509FindType.FindBySerialNumber, serialNumber, false );

						// If we dont have one unique certificate
						if ( certs.Count != 1 )
						{
							// Zero matches, several matches with no serial, and a serial that
							// filters everything out all end here.
							CrestronConsole.ConsoleCommandResponse( "X509Certificate2 not found.\r\n" );
							store.Close();
							return;
						}

						var cert = certs[0];

						try
						{
							DisplayCertInfo( cert, store, options );
						}
						finally
						{
							store.Close();
						}
					}
					break;

				case "add":
					{
						if ( options.PositionalArguments.Count < 3 ) // too few command line params
						{
							CrestronConsole.ConsoleCommandResponse( "Error: Missing argument.\r\n" );
							ShowHelp( options );
							return;
						}
						var storeName = GetStoreName( options.PositionalArguments[1], options );
						if ( storeName == default( StoreName ) ) // Unknown store name
							return;

						var storeLocation = options.StoreLocation != null ? GetStoreLocation( options.StoreLocation, false, options ) : StoreLocation.CurrentUser;
						if ( storeLocation == default( StoreLocation ) ) // Unknown store location
							return;

						var filename = options.PositionalArguments[2];

						Credentials credentials = null;
						// Credentials are built only for a user name that is not blank. Domain and
						// password are passed as they are, even if null.
						if ( !StringEx.IsNullOrWhiteSpace( options.User ) )
						{
							credentials = new Credentials( options.Domain, options.User, options.Password );
						}

						byte[] data;
						try
						{
							data = File.ReadAllBytes( filename, credentials );
						}
						catch ( Exception ex )
						{
							CrestronConsole.ConsoleCommandResponse( "Could not access or read '{0}': {1}.\r\n", filename, ex.Message );
							return;
						}

						var cert = new X509Certificate2();
						try
						{
							// Import failure ends the command before any store is opened, so
							// nothing needs closing on this path.
							cert.Import( data );
						}
						catch ( Exception ex )
						{
							CrestronConsole.ConsoleCommandResponse( "Could not extract valid X509Certificate from contents of '{0}': {1}.\r\n", filename, ex.Message );
							return;
						}

						X509Store store;
						try
						{
							store = new X509Store( storeName, storeLocation );
							// This open uses ReadWrite without OpenExistingOnly, so it is not
							// limited to a store that already exists, unlike view and rem.
							store.Open( OpenFlags.ReadWrite );
						}
						catch ( Exception ex )
						{
							CrestronConsole.ConsoleCommandResponse( "Could not access X509Store: {0}.\r\n", ex.Message );
							return;
						}

						// An identical certificate already in the store stops the command and adds
						// no duplicate. FriendlyName may be empty for a certificate imported from
						// raw bytes.
						if ( store.Certificates.Contains( cert ) )
						{
							CrestronConsole.ConsoleCommandResponse( "X509Certificate '{0}' already in X509Store.\r\n", cert.FriendlyName );
							store.Close();
							return;
						}

						try
						{
							store.Add( cert );
						}
						catch ( Exception ex )
						{
							CrestronConsole.ConsoleCommandResponse( "Could not add X509Certificate to X509Store: {0}.\r\n", ex.Message );
							store.Close();
							return;
						}

						try
						{
							// On success the added certificate is shown in full. The finally block
							// closes the store even if display throws.
							DisplayCertInfo( cert, store, options );
						}
						finally
						{
							store.Close();
						}
					}
					break;

				case "rem":
					{
						if ( options.PositionalArguments.Count < 3 ) // too few command line params
						{
							CrestronConsole.ConsoleCommandResponse( "Error: Missing argument.\r\n" );
							ShowHelp( options );
							return;
						}
						var storeName = GetStoreName( options.PositionalArguments[1], options );
						if ( storeName == default( StoreName ) ) // Unknown store name
							return;

						var storeLocation = options.StoreLocation != null ? GetStoreLocation( options.StoreLocation, false, options ) : StoreLocation.CurrentUser;
						if ( storeLocation == default( StoreLocation ) ) // Unknown store location
							return;

						var friendlyName = options.PositionalArguments[2];

						var serialNumber = options.PositionalArguments.Count < 4 ? null : options.PositionalArguments[3];

						X509Store store;
						try
						{
							store = new X509Store( storeName, storeLocation );
							store.Open( OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly );
						}
						catch
						{
							CrestronConsole.ConsoleCommandResponse( "X509Store is empty.\r\n" );
							return;
						}

						// Selection follows the same issuer-name and serial rules as view. The
						// store is opened for writing so Remove can run.
						var certs = store.Certificates.Find( X509FindType.FindByIssuerName, friendlyName, false );
						if ( certs.Count > 1 && serialNumber != null )
							certs = certs.Find( X509FindType.FindBySerialNumber, serialNumber, false );

						if ( certs.Count != 1 )
						{
							CrestronConsole.ConsoleCommandResponse( "X509Certificate2 '{0}' not found.\r\n", friendlyName );
							store.Close();
							return;
						}

						var cert = certs[0];

						try
						{
							store.Remove( cert );
						}
						catch ( Exception ex )
						{
							CrestronConsole.ConsoleCommandResponse( "X509Certificate2 '{0}' not removed: {1}.\r\n", friendlyName, ex.Message );
							store.Close();
							return;
						}

						// A successful removal prints nothing; only failures produce output.
						store.Close();
					}
					break;

				default:
					ShowHelp( options );
					break;
			}

		}

		//=========================================================================

		static void DisplayCertInfo( X509Certificate2 cert, X509Store store, CommandLineOptions options )
		{
			// Certificate fields go out in one formatted response, and each extension follows on
			// its own line. Placeholder {3}, the signature hash algorithm, is always filled with
			// an empty string.
			var extensions = cert.Extensions;

			// Issuer and subject are decoded in reversed order with semicolons and no quotes.
			// Verbose mode puts each RDN on its own line indented eight spaces. Compact mode keeps
			// only the text after each '=', so "CN=Root; O=Acme" prints as "Root; Acme".
			CrestronConsole.ConsoleCommandResponse(
				"\r\nVersion: V{0}\r\n" +
				"Serial number: {1}\r\n" +
				"Signature algorithm: {2}\r\n" +
				"Signature hash algorithm: {3}\r\n" +
				"Issuer: {4}\r\n" +
				"Valid from: {5:F}\r\n" +
				"Valid to: {6:F}\r\n" +
				"Subject: {7}\r\n" +
				"Public key: {8} ({9} Bits)\r\n" +
				"Public key parameters: {10}\r\n" +
				"Thumbprint algorithm: sha1\r\n" +
				"Thumbprint: {11}\r\n" +
				"Friendly name: {12}\r\n" +
				"Crestron certificate: {13}\r\n",
				cert.Version,
				cert.SerialNumber,
				cert.SignatureAlgorithm.FriendlyName,
				"",
				options.Verbose
				? String.Concat( "\r\n        ",
					( cert.IssuerName.Decode( X500DistinguishedNameFlags.Reversed | X500DistinguishedNameFlags.UseSemicolons | X500DistinguishedNameFlags.DoNotUseQuotes ) ).Replace( "; ", "\r\n        " ) )
				: string.Join( "; ",
					( cert.IssuerName.Decode( X500DistinguishedNameFlags.Reversed | X500DistinguishedNameFlags.UseSemicolons | X500DistinguishedNameFlags.DoNotUseQuotes ) ).Split( ';' ).Select( e => e.Split( '=' )[1].Trim() ).ToArray() ),
				cert.NotBefore,
				cert.NotAfter,
				options.Verbose
				? String.Concat( "\r\n        ",
					( cert.SubjectName.Decode( X500DistinguishedNameFlags.Reversed | X500DistinguishedNameFlags.UseSemicolons | X500DistinguishedNameFlags.DoNotUseQuotes ) ).Replace( "; ", "\r\n        " ) )
				: string.Join( "; ",
					( cert.SubjectName.Decode( X500DistinguishedNameFlags.Reversed | X500DistinguishedNameFlags.UseSemicolons | X500DistinguishedNameFlags.DoNotUseQuotes ) ).Split( ';' ).Select( e => e.Split( '=' )[1].Trim() ).ToArray() ),
				cert.PublicKey.Oid.FriendlyName,
				cert.PublicKey.Key.KeySize,
				cert.GetKeyAlgorithmParametersString(),
				cert.Thumbprint,
				cert.FriendlyName,
				store.IsCrestronCertificate( cert ) ? "Yes" : "No"
							  );

			if ( extensions.Count != 0 )
			{
				CrestronConsole.ConsoleCommandResponse( "Extensions:\r\n" );

				foreach ( X509Extension extension in extensions )
				{
					var split = true;

					var line = new StringBuilder();
					var oidFriendlyName = extension.Oid.FriendlyName;
					// Oid.FriendlyName equals the dotted value when the runtime knows no name for
					// it. Only then is a lookup tried, and a null result keeps the dotted form.
					if ( oidFriendlyName == extension.Oid.Value )
					{
						var realFriendlyName = FindOidDescription( extension.Oid.Value );
						if ( realFriendlyName != null )
							oidFriendlyName = realFriendlyName;
					}
					line.AppendFormat( "    {0}: ", oidFriendlyName );
					switch ( extension.Oid.Value )
					{
						case "2.5.29.35":
							// DecodeAuthKeyExtension
							line.Append( DecodeAuthKeyExtension( extension ) );
							break;

						case "2.5.29.14":
							// SubjectKeyIdentifier
							line.Append( ( (X509SubjectKeyIdentifierExtension)extension ).SubjectKeyIdentifier );
							break;

						case "2.5.29.15":  // KeyUsage
							line.Append( extension.Format( false ) );
							break;

						case "2.5.29.37":  // EnhancedKeyUsage
						case "2.5.29.19":  // BasicConstraints
							if ( options.Verbose )
								line.Append( "\r\n        " );

							// Each newline in verbose text gets an eight-space indent. The
							// Substring then removes the last eight characters, which assumes the
							// formatted text ends with a newline and that the indent added after
							// it is what gets cut.
							var value = extension.Format( options.Verbose );
							if ( options.Verbose )
							{
								value = value.Replace( "\n", "\n        " );
								value = value.Substring( 0, value.Length - 8 );
							}
							line.Append( value );

							// verbose output already get a newline
							split = !options.Verbose;
							break;
						case "1.3.6.1.4.1.311.20.2":  // MS Certificate Template Name
							var xtn = new Mono.Security.ASN1( extension.RawData );
							// Only a BMPString, tag 0x1E, is decoded, as big-endian UTF-16. Any
							// other tag falls back to the generic rendering of the raw bytes.
							if ( xtn.Tag != 0x1E ) // BMPSTRING
								goto default;
							line.Append( Encoding.BigEndianUnicode.GetString( xtn.Value ) );
							break;
						case "1.3.6.1.4.1.311.21.1":
							var ktrans = new Mono.Security.ASN1( extension.RawData );
							// The value is printed as a number only when the outer element is an
							// INTEGER. Otherwise the raw bytes are rendered.
							if ( ktrans.Tag != 0x02 ) // INTEGER
								goto default;
							line.Append( Mono.Security.ASN1Convert.ToInt32( ktrans ) );
							break;

						case "2.5.29.31": // CRL Distribution List
							var crl = new Mono.Security.ASN1( extension.RawData );
							// A SEQUENCE prints nothing after the extension name; only a
							// non-SEQUENCE falls through to the raw-byte rendering.
							if ( crl.Tag != 0x30 )
								goto default;
							break;

						case "2.5.29.32":
							// Certificate Policy
							break;

						default:
							// FormatUnkownData renders the raw extension bytes for every OID not
							// handled above and for the goto fallbacks.
							line.Append( extension.FormatUnkownData( extension.RawData ) );
							break;
					}

					// normal output don't have separation between more than one line
					if ( split )
						line.Append( "\r\n" );

					CrestronConsole.ConsoleCommandResponse( line.ToString() );
				}
			}

			// a lot of CA certificate uses PolicyConstraints with no constraints - which is not useful at all to display
			var extended = from ex in extensions.Cast<X509Extension>()
						   where ex.Oid.Value == "2.5.29.32"
						   where extendedValidationOids.Any( e => ( ex.Format( true ) ).Contains( e ) )
						   select ex;

			var array = extended.ToArray();
		}

		//=========================================================================

		static string DecodeAuthKeyExtension( X509Extension ext )
		{
			// Anything shorter than three bytes, or not starting with the SEQUENCE tag 0x30,
			// yields an empty string rather than a partial decode.
			if ( ext == null || ext.RawData.Length < 3 || ext.RawData[0] != 0x30 )
				return String.Empty;

			var sb = new StringBuilder();

			var asn = new Mono.Security.ASN1( ext.RawData );
			// The children are read in order as three optional fields with context tags. The index
			// advances only when a field is consumed, so a missing field lets the next test see
			// the same element. The null checks cover running past the end of the sequence.
			var index = 0;

			var a = asn[index++];
			if ( a != null && a.Tag == 0x80 )
			{
				sb.AppendFormat( "KeyID={0}", ext.FormatUnkownData( a.Value ) );
				a = asn[index++];
			}

			if ( a != null && a.Tag == 0xA1 )
			{
				// The issuer part always starts with a comma. With no key ID, the result therefore
				// begins with ", Certificate Issuer: ".
				sb.Append( ", Certificate Issuer: " );

				for ( var i = 0; i < a.Count; i++ )
				{
					if ( i != 0 )
						sb.Append( ", " );

					var name = a[i];
					// Only directory names, tag 0xA4, are printed. Any other general-name kind
					// adds just its separator.
					switch ( name.Tag )
					{
						case 0xA4: // DN
							sb.Append( "Directory Address: " );
							sb.Append( Mono.Security.X509.X501.ToString( name[0], true, ", ", true ) );
							break;
					}
				}
				a = asn[index++];
			}

			if ( a != null && a.Tag == 0x82 )
				sb.AppendFormat( ", Certificate Serial Number={0}", ext.FormatUnkownData( a.Value ) );

			return sb.ToString();
		}

		//=========================================================================

		private static readonly string[] extendedValidationOids =
		{
			"1.3.6.1.4.1.34697.2.1",
			"1.3.6.1.4.1.34697.2.2",
			"1.3.6.1.4.1.34697.2.1",
			"1.3.6.1.4.1.34697.2.3",
			"1.3.6.1.4.1.34697.2.4",
			"1.2.40.0.17.1.22",
			"2.16.578.1.26.1.3.3",
			"1.3.6.1.4.1.17326.10.14.2.1.2",
			"1.3.6.1.4.1.17326.10.8.12.1.2",
			"1.3.6.1.4.1.6449.1.2.1.5.1",
			"2.16.840.1.114412.2.1",
			"2.16.528.1.1001.1.1.1.12.6.1.1.1",
			"2.16.840.1.114028.10.1.2",
			"1.3.6.1.4.1.14370.1.6",
			"1.3.6.1.4.1.4146.1.1",
			"2.16.840.1.114413.1.7.23.3",
			"1.3.6.1.4.1.14777.6.1.1",
			"1.3.6.1.4.1.14777.6.1.2",
			"1.3.6.1.4.1.22234.2.5.2.3.1",
			"1.3.6.1.4.1.782.1.2.1.8.1",
			"1.3.6.1.4.1.8024.0.2.100.1.2",
			"1.2.392.200091.100.721.1",
			"2.16.840.1.114414.1.7.23.3",
			"1.3.6.1.4.1.23223.2",
			"1.3.6.1.4.1.23223.1.1.1",
			"1.3.6.1.5.5.7.1.1",
			"2.16.756.1.89.1.2.1.1",
			"2.16.840.1.113733.1.7.48.1",
			"2.16.840.1.114404.1.1.2.4.1",
			"2.16.840.1.113733.1.7.23.6",
			"1.3.6.1.4.1.6334.1.100.1"
		};

		//=========================================================================

		private static readonly Dictionary<string, string> dictOid = new Dictionary<string, string>();

		/// <summary>
		/// Pulls the payload out of chunked transfer framing, which is a hex length line followed
		/// by the data up to the next CRLF. A body without that framing reduces to little or
		/// nothing, and the missing html tag then makes the lookup return null.
		/// </summary>
		private static readonly Regex regexChunked = new Regex( @"[0-9A-Fa-f]+?\r\n(.*?)\r\n", RegexOptions.Singleline );
		private static readonly Regex regexComment = new Regex( @"\<!--.*?--\>", RegexOptions.Singleline );
		/// <summary>
		/// Rewrites void elements such as &lt;meta charset="utf-8"&gt; as &lt;meta
		/// charset="utf-8"/&gt; so the XML parser accepts them. The match requires a space after
		/// the tag name, and '.' does not cross lines, so tags split over lines are left alone.
		/// </summary>
		private static readonly Regex regexNoClosing = new Regex( @"\<(link|meta|img|area|base|col|command|embed|hr|input|param|source) .*?[^/]\>", RegexOptions.Multiline );
		/// <summary>
		/// Finds bare boolean attributes, meaning the listed names not followed by '='. Each one is
		/// captured with its leading whitespace so the replacement can give it a value.
		/// </summary>
		private static readonly Regex regexBooleanAttribute = new Regex( @"\<[a-z][a-z0-9]*?(?=\s)(.*?(?<attribute>\s(checked|selected|disabled|readonly|multiple|ismap|defer|declare|noresize|nowrap|noshade|compact)(?=\s*?[^=])))+?.*?/?\>", RegexOptions.Multiline | RegexOptions.ExplicitCapture );
		/// <summary>
		/// Captures each unquoted attribute value together with its '=' so that the value can be
		/// wrapped in double quotes.
		/// </summary>
		private static readonly Regex regexUnquotedAttribute = new Regex( @"\<[a-zA-Z][a-zA-Z0-9]*?(?=\s)(.*?(\s[a-zA-Z][a-zA-Z0-9\-]*\s*(?<value>=\s*[^\s""'`=\<\>]+)(?=\s|/?\>)))+?.*?/?\>", RegexOptions.Multiline | RegexOptions.ExplicitCapture );

		//=========================================================================

		static string FindOidDescription( string oid )
		{
			string desc;
			if ( dictOid.TryGetValue( oid, out desc ) )
				return desc;

			// Each cache miss makes one blocking request with keep-alive off. The caller waits for
			// the response or for the request to fail.
			var client = new HttpClient { KeepAlive = false, Accept = "text/html" };
			HttpClientResponse response;
			try
			{
				response = client.GetResponse( "http://www.oid-info.com/get/" + oid );
			}
			catch ( Exception )
			{
				// Without network access the extension keeps its dotted name.
				return null;
			}
			if ( response == null || response.Code != 200 )
				return null;
			
			XElement root;
			using ( var stream = new StreamReader( response.ContentStream, response.Encoding ) )
			{
				var html = stream.ReadToEnd();
				var chunkMatches = regexChunked.Matches( html );
				html = string.Join( "", chunkMatches.Cast<Match>().Select( m => m.Groups[1].Value ).ToArray() );
				html = regexComment.Replace( html, "" );
				html = regexNoClosing.Replace( html, m => m.Value.Replace( ">", "/>" ) );
				html = regexBooleanAttribute.Replace( html, m =>
				{
					var attributes = m.Groups["attribute"].Captures;
					var output = m.Value;
					foreach ( Capture cap in attributes )
					{
						var value = cap.Value;
						var attribute = value.TrimStart();
						// The capture " checked" becomes " checked=\"checked\"", keeping its
						// original whitespace character in front.
						output = output.Replace( value, String.Format( "{1}{0}=\"{0}\"", attribute, value[0] ) );
					}
					return output;
				} );
				html = regexUnquotedAttribute.Replace( html, m =>
				{
					var attributes = m.Groups["value"].Captures;
					var output = m.Value;
					foreach ( Capture cap in attributes )
					{
						var value = cap.Value;
						// The capture "=5" becomes = "5", so <td width=5> turns into <td width=
						// "5">.
						var newValue = value.Substring( 1 ).TrimStart();
						output = output.Replace( value, String.Format( "= \"{0}\"", newValue ) );
					}
					return output;
				} );
				html = html.Replace( "<br>", "<br/>" );
				// Everything before "<html>" is cut off. A page without the tag names nothing.
				var start = html.IndexOf( "<html>", StringComparison.InvariantCultureIgnoreCase );
				if ( start < 0 )
					return null;
				html = html.Substring( start );
				// "&nbsp;" is dropped before the remaining '&' are escaped. In that order the "&"
				// of "&nbsp;" is never turned into "&amp;nbsp;".
				html = html.Replace( "&nbsp;", "" ).Replace( "&", "&amp;" );
				try
				{
					root = XElement.Parse( html );
				}
				catch ( Exception )
				{
					return null;
				}
			}
			var topTitle = root.Descendants( "title" ).FirstOrDefault();
			// A title containing "Sorry..." marks a page for an unknown OID, and that result is
			// cached as null.
			if ( topTitle.Value.Contains( "Sorry..." ) )
			{
				dictOid[oid] = null;
				return null;
			}
			// Selects table rows whose first cell holds a bold "Description" label. From the cells
			// after it, the first text node that sits directly inside a cell is taken.
			var rows = (from tr in root.Descendants( "tr" ) where tr.Element( "td" ) != null && tr.Element( "td" ).Element( "b" ) != null && tr.Element( "td" ).Element( "b" ).Value == "Description" select (from td in tr.Elements( "td" ).Skip( 1 ).Nodes().OfType<XText>() select td.Value).First()).ToArray();
			if ( rows.Length == 0 )
			{
				dictOid[oid] = null;
				return null;
			}
			// The last two characters of that text are dropped before the description is cached
			// and returned.
			desc = rows[0].Substring( 0, rows[0].Length - 2 );
			dictOid[oid] = desc;

			return desc;
		}

		//=========================================================================

		static StoreName GetStoreName( string arg, CommandLineOptions options )
		{
			try
			{
				// The match is case-insensitive, so "my" and "My" name the same store. On failure
				// the enum default is the sentinel that callers compare against.
				return (StoreName)Enum.Parse( typeof( StoreName ), arg, true );
			}
			catch ( ArgumentException )
			{
				CrestronConsole.ConsoleCommandResponse( "Error: Invalid store name.\r\n" );
				ShowHelp( options );
				return default( StoreName );
			}
		}

		//=========================================================================

		static StoreLocation GetStoreLocation( string arg, bool required, CommandLineOptions options )
		{
			// A null location gives the default silently unless it is required, in which case an
			// error and help are printed first.
			if ( arg == null )
			{
				if ( required )
				{
					CrestronConsole.ConsoleCommandResponse( "Error: Missing store location.\r\n" );
					ShowHelp( options );
				}
				return default( StoreLocation );
			}
			try
			{
				return (StoreLocation)Enum.Parse( typeof( StoreLocation ), arg, true );
			}
			catch ( ArgumentException )
			{
				CrestronConsole.ConsoleCommandResponse( "Error: Invalid store location.\r\n" );
				ShowHelp( options );
				return default( StoreLocation );
			}
		}

		//=========================================================================

		static void ShowVersion()
		{
			// The version comes from the assembly that contains this class, read through the
			// Crestron reflection wrapper.
			Version version = typeof( Utility ).GetCType().Assembly.GetName().Version;
			CrestronConsole.ConsoleCommandResponse( "X509CertificateUtility Version: {0}\r\n", version );
		}

		//=========================================================================

		static void ShowHelp( CommandLineOptions options )
		{
			string optionDesc;
			using ( var sw = new StringWriter() )
			{
				// Option descriptions are written to a StringWriter first so they can be placed
				// into the usage text as placeholder {2}.
				options.WriteOptionDescriptions( sw );
				optionDesc = sw.ToString();
			}

			// Doubled braces print as literal braces. The store list shows every StoreName member
			// except Disallowed, and the location list shows all StoreLocation members.
			CrestronConsole.ConsoleCommandResponse(
				"\r\nX509:<slot> Cmd Certificate_Store {{Certificate_Name}} {{Certificate_Serial_Number}} {{Password}} {{Options}}\r\n" +
				"      Where Cmd = [ADD|REM|LIST|VIEW]\r\n" +
				"      Where Certificate_Store = [{0}]\r\n" +
				"      Where Store_Location = [{1}]\r\n" +
				"      ADD  Certificate_Store -                                                Add Certificate(from known location) To Specified Certificate Store (LocalMachine store requires password)\r\n" +
				"      REM  Certificate_Store Certificate_Name {{Certificate_SerialNumber}} -  Remove Specified Certificate From Specified Certificate Store\r\n" +
				"      LIST Certificate_Store -                                                List All Certificates In Specified Certificate Store and optional location.\r\n" +
				"      VIEW Certificate_Store Certificate_Name {{Certificate_SerialNumber}} -  View Details Of Specified Certificate In Specified Certificate Store\r\n" +
				"      No parameter -                                                          Lists Usage\r\n" +
				"\r\n" +
				"      Options:\r\n" +
				"{2}",
				string.Join( "|", Enum2.GetNames( typeof( StoreName ) ).Where( name => name != "Disallowed" ).ToArray() ),
				string.Join( "|", Enum2.GetNames( typeof( StoreLocation ) ) ),
				optionDesc );
		}

		//========================================================================
	}
}
