/*
 * Connects to a server by host name and port over a socket, optionally wrapping the network stream
 * in an SslStream that authenticates the server under that host name. Create takes the port from
 * the text after the last colon, else 7070. The sync and async connects do the same steps in the
 * same order. TransportStream gives out the current stream, which is null before a connect and
 * after Disconnect. hostName and useSsl come from the base class constructor.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace MELMETIX.Comm
{
	/// <summary>
	/// A client that talks to the server over a TCP connection, optionally wrapped in SSL.
	/// </summary>
	public class TcpClient : Client
	{
		public const int DefaultPort = 7070;

		private readonly int port;
		private System.Net.Sockets.TcpClient socketClient;
		private Stream transportStream;

		protected TcpClient (string hostName, int port, bool useSsl) : base (hostName, useSsl)
		{
			this.port = port;
		}

		/// <summary>
		/// Creates a client for a server name of the form host or host:port.
		/// </summary>
		public static TcpClient Create (string serverName, bool useSsl = false)
		{
			int port = DefaultPort;
			// For "db1:8000" this gives host "db1" and port 8000; "db1" alone keeps 7070.
			int colonPos = serverName.LastIndexOf (':');
			if (colonPos >= 0) {
				port = int.Parse (serverName.Substring (colonPos + 1));
				serverName = serverName.Substring (0, colonPos);
			}
			return new TcpClient (serverName, port, useSsl);
		}

		protected override Stream TransportStream {
			get { return transportStream; }
		}

		protected override bool GetConnected ()
		{
			return socketClient != null && socketClient.Connected;
		}

		protected override void InternalConnect ()
		{
			socketClient = new System.Net.Sockets.TcpClient ();
			socketClient.Connect (hostName, port);
			transportStream = socketClient.GetStream ();
			if (useSsl) {
				var sslStream = new SslStream (transportStream);
				// The field is set before the handshake, so if authentication throws, Disconnect
				// still disposes the SslStream and, with it, the network stream it owns.
				transportStream = sslStream;
				sslStream.AuthenticateAsClient (hostName);
			}
		}

		protected override async Task InternalConnectAsync (CancellationToken cancellationToken)
		{
			socketClient = new System.Net.Sockets.TcpClient ();
			await socketClient.ConnectAsync (hostName, port, cancellationToken).ConfigureAwait (false);
			transportStream = socketClient.GetStream ();
			if (useSsl) {
				var sslStream = new SslStream (transportStream);
				transportStream = sslStream;
				await sslStream.AuthenticateAsClientAsync (new SslClientAuthenticationOptions { TargetHost = hostName }, cancellationToken).ConfigureAwait (false);
			}
		}

		public override void Disconnect ()
		{
			if (transportStream != null)
				transportStream.Dispose ();
			if (socketClient != null)
				socketClient.Dispose ();
			// Clearing both makes GetConnected false and lets Disconnect be called again without
			// effect.
			transportStream = null;
			socketClient = null;
		}
	}
}
