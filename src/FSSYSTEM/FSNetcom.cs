using System;

namespace FSSYSTEM
{
	public enum LinkType { Datalink_Mode }
	public enum LinkMode { Client_Mode }

	/// <summary>
	/// A TCP data link to Server_Name:PortNo, carried by an FSInetcom.
	/// </summary>
	public class FSNetcom
	{
		public UInt16	PortNo		= 0;
		public string	Server_Name	= "";

		private FSInetcom	inetcom		= null;

		public void Initialise( object owner, FSInetcom inetcom, LinkType type, LinkMode mode )
		{
			this.inetcom = inetcom;
		}

		public bool OpenPort()
		{
			return( inetcom.Connect( Server_Name, PortNo ) );
		}

		/// <summary>
		/// Sends the first length bytes; a failed write is reported to the spy window.
		/// </summary>
		public void WritePort( UInt16 length, byte[] buffer )
		{
			try {
				inetcom.Send( buffer, length );
			}
			catch ( Exception e ) {
				if ( FSSystem.Monitoring ) {
					FSSystem.Show_Spy_Msg( MonitorDlg.Type.ERROR, "Netcom Write Error: " + e.Message );
				}
			}
		}

		public void DisconnectPort()
		{
			inetcom.Inetcom_Abort();
		}

		public void ClosePort()
		{
			inetcom.Inetcom_Abort();
		}
	}
}
