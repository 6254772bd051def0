// Stand-in for the SSMono.IO library: the framework's readers and writers, and a file read
// that takes a local path or downloads an http, https or ftp URL.
global using StreamReader = System.IO.StreamReader;
global using StringWriter = System.IO.StringWriter;
using System;
using System.Net;

namespace SSMono.IO
{
	public class Credentials
	{
		public string Domain { get; }
		public string User { get; }
		public string Password { get; }

		public Credentials( string domain, string user, string password )
		{
			Domain = domain;
			User = user;
			Password = password;
		}
	}

	//=========================================================================

	public static class File
	{
		public static byte[] ReadAllBytes( string path, Credentials credentials )
		{
			Uri uri;
			if ( !Uri.TryCreate( path, UriKind.Absolute, out uri ) || uri.IsFile )
				return System.IO.File.ReadAllBytes( path );

			using ( var client = new WebClient() )
			{
				if ( credentials != null )
					client.Credentials = new NetworkCredential( credentials.User, credentials.Password, credentials.Domain );
				return client.DownloadData( uri );
			}
		}
	}
}
