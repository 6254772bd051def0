// Stand-in for the SSMono X.509 library of the control processor: its certificate, collection
// and store hand on to the framework's, whose X509Certificate2.Import can't run on Mono.
// The processor's own certificates can't be had here: a certificate counts as Crestron's
// when its issuer's organisation names Crestron.
global using StoreName = System.Security.Cryptography.X509Certificates.StoreName;
global using StoreLocation = System.Security.Cryptography.X509Certificates.StoreLocation;
global using OpenFlags = System.Security.Cryptography.X509Certificates.OpenFlags;
global using X509FindType = System.Security.Cryptography.X509Certificates.X509FindType;
global using X509NameType = System.Security.Cryptography.X509Certificates.X509NameType;
global using X500DistinguishedNameFlags = System.Security.Cryptography.X509Certificates.X500DistinguishedNameFlags;
global using X509Extension = System.Security.Cryptography.X509Certificates.X509Extension;
global using X509SubjectKeyIdentifierExtension = System.Security.Cryptography.X509Certificates.X509SubjectKeyIdentifierExtension;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Framework = System.Security.Cryptography.X509Certificates;

namespace SSMono.Security.Cryptography.X509Certificates
{
	public class X509Certificate2
	{
		internal Framework.X509Certificate2 Certificate { get; private set; }

		public X509Certificate2()
		{
		}

		internal X509Certificate2( Framework.X509Certificate2 certificate )
		{
			Certificate = certificate;
		}

		public void Import( byte[] rawData )
		{
			Certificate = new Framework.X509Certificate2( rawData );
		}

		public int Version => Certificate.Version;
		public string SerialNumber => Certificate.SerialNumber;
		public Oid SignatureAlgorithm => Certificate.SignatureAlgorithm;
		public Framework.X500DistinguishedName IssuerName => Certificate.IssuerName;
		public Framework.X500DistinguishedName SubjectName => Certificate.SubjectName;
		public DateTime NotBefore => Certificate.NotBefore;
		public DateTime NotAfter => Certificate.NotAfter;
		public Framework.PublicKey PublicKey => Certificate.PublicKey;
		public string Thumbprint => Certificate.Thumbprint;
		public string FriendlyName => Certificate.FriendlyName;

		public string GetKeyAlgorithmParametersString() => Certificate.GetKeyAlgorithmParametersString();

		public string GetNameInfo( X509NameType nameType, bool forIssuer ) => Certificate.GetNameInfo( nameType, forIssuer );

		// An extension whose OID the framework has no name for carries its dotted value as its
		// friendly name.
		public Framework.X509ExtensionCollection Extensions
		{
			get
			{
				var extensions = new Framework.X509ExtensionCollection();
				foreach ( var extension in Certificate.Extensions )
				{
					extensions.Add( String.IsNullOrEmpty( extension.Oid.FriendlyName )
						? new X509Extension( new Oid( extension.Oid.Value, extension.Oid.Value ), extension.RawData, extension.Critical )
						: extension );
				}
				return extensions;
			}
		}
	}

	//=========================================================================

	public class X509Certificate2Collection : IEnumerable<X509Certificate2>
	{
		readonly Framework.X509Certificate2Collection certificates;

		internal X509Certificate2Collection( Framework.X509Certificate2Collection certificates )
		{
			this.certificates = certificates;
		}

		public int Count => certificates.Count;

		/// <summary>
		/// Each read wraps anew, so two reads of one index are never the same object; the library's
		/// collection hands back the stored certificate.
		/// </summary>
		public X509Certificate2 this[int index] => new X509Certificate2( certificates[index] );

		public bool Contains( X509Certificate2 certificate ) => certificates.Contains( certificate.Certificate );

		public X509Certificate2Collection Find( X509FindType findType, object findValue, bool validOnly )
		{
			return new X509Certificate2Collection( certificates.Find( findType, findValue, validOnly ) );
		}

		public IEnumerator<X509Certificate2> GetEnumerator()
		{
			return certificates.Cast<Framework.X509Certificate2>().Select( certificate => new X509Certificate2( certificate ) ).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	//=========================================================================

	public class X509Store
	{
		readonly Framework.X509Store store;

		public X509Store( StoreName storeName, StoreLocation storeLocation )
		{
			store = new Framework.X509Store( storeName, storeLocation );
		}

		public X509Certificate2Collection Certificates => new X509Certificate2Collection( store.Certificates );

		public void Open( OpenFlags flags ) => store.Open( flags );

		public void Close() => store.Close();

		public void Add( X509Certificate2 certificate ) => store.Add( certificate.Certificate );

		public void Remove( X509Certificate2 certificate ) => store.Remove( certificate.Certificate );

		public bool IsCrestronCertificate( X509Certificate2 certificate )
		{
			return certificate.IssuerName.Decode( X500DistinguishedNameFlags.UseNewLines ).Split( '\n' )
				.Any( rdn => rdn.Trim().StartsWith( "O=" ) && rdn.Contains( "Crestron" ) );
		}
	}

	//=========================================================================

	public static class X509ExtensionExtensions
	{
		public static string FormatUnkownData( this X509Extension extension, byte[] data )
		{
			return String.Join( " ", data.Select( b => b.ToString( "x2" ) ) );
		}
	}
}
