// Stand-in for the online OID registry, which can't be had here: it listens on 127.0.0.1 on the
// port it is given and answers GET …/get/<oid> with a page built from oids.tsv beside it, sent
// with chunked transfer encoding. An OID the table lacks gets a page titled "Sorry...".
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OidRegistry
{
	static class Program
	{
		static void Main( string[] args )
		{
			var descriptions = File.ReadAllLines( Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "oids.tsv" ) )
				.Select( line => line.Split( '\t' ) )
				.ToDictionary( fields => fields[0], fields => fields[1] );

			var listener = new TcpListener( IPAddress.Loopback, Int32.Parse( args[0] ) );
			listener.Start();
			while ( true )
			{
				using ( var client = listener.AcceptTcpClient() )
				{
					var stream = client.GetStream();
					var reader = new StreamReader( stream, Encoding.ASCII );
					var request = reader.ReadLine();
					while ( !String.IsNullOrEmpty( reader.ReadLine() ) )
					{
					}

					if ( request == null )
						continue;

					var oid = request.Split( ' ' )[1];
					oid = oid.Substring( oid.LastIndexOf( '/' ) + 1 );
					string description;
					// The page's lines end in LF alone, and its description text in two more
					// characters, a line end and a tab.
					var body = Encoding.UTF8.GetBytes( descriptions.TryGetValue( oid, out description )
						? $"<html>\n<head><title>OID {oid}</title></head>\n<body>\n<table>\n<tr><td><b>Description</b></td><td>{description}\n\t</td></tr>\n</table>\n</body>\n</html>\n"
						: $"<html>\n<head><title>Sorry...</title></head>\n<body>\n<p>{oid} is not in the registry.</p>\n</body>\n</html>\n" );
					var head = Encoding.ASCII.GetBytes( $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nTransfer-Encoding: chunked\r\nConnection: close\r\n\r\n{body.Length:x}\r\n" );
					var tail = Encoding.ASCII.GetBytes( "\r\n0\r\n\r\n" );
					stream.Write( head, 0, head.Length );
					stream.Write( body, 0, body.Length );
					stream.Write( tail, 0, tail.Length );
				}
			}
		}
	}
}
