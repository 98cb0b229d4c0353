using System;
using System.Net.Sockets;

namespace FSSYSTEM
{
	/// <summary>
	/// The network layer that FSNetcom connects and writes through.
	/// </summary>
	public class FSInetcom
	{
		private TcpClient client = null;

		public void Inetcom_Init()
		{
			client = null;
		}

		/// <summary>
		/// Closes whatever connection is still open.
		/// </summary>
		public void Inetcom_Abort()
		{
			if ( client != null ) client.Close();
			client = null;
		}

		/// <summary>
		/// True once a TCP connection to server:port stands, false when nothing listens there.
		/// </summary>
		public bool Connect( string server, int port )
		{
			Inetcom_Abort();
			try {
				client = new TcpClient( server, port );
				return( true );
			}
			catch ( SocketException ) {
				return( false );
			}
		}

		public void Send( byte[] buffer, int length )
		{
			if ( client == null ) throw new InvalidOperationException( "Not connected" );
			client.GetStream().Write( buffer, 0, length );
		}
	}
}
