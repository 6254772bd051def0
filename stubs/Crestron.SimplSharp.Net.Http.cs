// Stand-in for the control processor's HTTP client: a plain HTTP/1.1 GET over TCP, through
// the proxy that the environment setting http_proxy names, if any. The body is handed back
// as it came on the wire, its transfer encoding not decoded.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Crestron.SimplSharp.Net.Http
{
	public class HttpClient
	{
		public bool KeepAlive { get; set; }
		public string Accept { get; set; }

		//=========================================================================

		public HttpClientResponse GetResponse( string url )
		{
			var uri = new Uri( url );
			var proxy = Environment.GetEnvironmentVariable( "http_proxy" );
			var viaProxy = !String.IsNullOrEmpty( proxy );
			var server = viaProxy ? new Uri( proxy ) : uri;

			var wire = new MemoryStream();
			// Like the processor's client, a server that can't be reached throws.
			using ( var connection = new TcpClient( server.Host, server.Port ) )
			{
				var stream = connection.GetStream();
				// One request a connection: the response ends when the server closes it.
				var request = Encoding.ASCII.GetBytes( String.Format( "GET {0} HTTP/1.1\r\nHost: {1}\r\nAccept: {2}\r\nConnection: close\r\n\r\n",
					viaProxy ? uri.AbsoluteUri : uri.PathAndQuery, uri.Authority, Accept ) );
				stream.Write( request, 0, request.Length );
				stream.CopyTo( wire );
			}

			var data = wire.ToArray();
			var text = Encoding.ASCII.GetString( data );
			var headerEnd = text.IndexOf( "\r\n\r\n", StringComparison.Ordinal );
			var header = headerEnd < 0 ? text : text.Substring( 0, headerEnd );
			var bodyStart = headerEnd < 0 ? data.Length : headerEnd + 4;
			var charset = Regex.Match( header, @"^Content-Type:.*charset=""?([\w\-]+)", RegexOptions.Multiline | RegexOptions.IgnoreCase );

			return new HttpClientResponse
			{
				Code = Int32.Parse( header.Split( ' ' ).ElementAtOrDefault( 1 ) ?? "0" ),
				Encoding = charset.Success ? Encoding.GetEncoding( charset.Groups[1].Value ) : Encoding.UTF8,
				ContentStream = new MemoryStream( data, bodyStart, data.Length - bodyStart )
			};
		}
	}

	//=========================================================================

	public class HttpClientResponse
	{
		public int Code { get; set; }
		public Stream ContentStream { get; set; }
		public Encoding Encoding { get; set; }
	}
}
