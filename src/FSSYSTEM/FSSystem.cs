using System;
using System.Drawing;
using System.Globalization;
using System.Threading;

namespace FSSYSTEM
{
	/// <summary>
	/// Shared helpers and the spy (monitor) window that every part of the program reports to.
	/// </summary>
	public static class FSSystem
	{
		public static readonly CultureInfo GB_Culture = CultureInfo.GetCultureInfo( "en-GB" );

		// Spy window state; Load_PUP and Save_PUP read and write these settings
		public static bool			Monitoring			= false;
		public static MonitorDlg	Spy					= null;
		public static int			Spy_Client_Width	= 640;
		public static int			Spy_Client_Height	= 320;
		public static int			Spy_Form_Xpos		= 100;
		public static int			Spy_Form_Ypos		= 100;
		public static byte			Spy_Opacity			= 100;	// percent
		public static bool			Spy_Topmost			= false;
		public static bool			Spy_Hide_Data		= false;
		public static bool			Spy_Hide_Detail		= false;
		public static Font			Spy_Font			= new Font( FontFamily.GenericMonospace, 9f );

		public static UInt16 ConvertToUshort( string text, UInt16 fallback )
		{
			UInt16 value;
			return( UInt16.TryParse( text, out value ) ? value : fallback );
		}

		public static void Sleep( int ms )
		{
			Thread.Sleep( ms );
		}

		/// <summary>
		/// True once the given number of seconds has passed since the time tag.
		/// </summary>
		public static bool Secout( DateTime since, double seconds )
		{
			return( ( DateTime.Now - since ).TotalSeconds >= seconds );
		}

		/// <summary>
		/// Position of sub in s, or -1 when it is absent.
		/// </summary>
		public static int FindSubString( string sub, string s )
		{
			return( s.IndexOf( sub, StringComparison.Ordinal ) );
		}

		/// <summary>
		/// The last folder name of a path, e.g. "C:\A\B\" and "A/B" both give "B".
		/// </summary>
		public static string Get_Folder_Name( string path )
		{
			path = path.TrimEnd( '\\', '/' );
			return( path.Substring( path.LastIndexOfAny( new char[] { '\\', '/' } ) + 1 ) );
		}

		public static void Toggle_Spy()
		{
			if ( Spy == null ) {
				Spy = new MonitorDlg();
				Monitoring = true;
				Spy.Show();
			}
			else {
				Spy.Close();
			}
		}

		public static void Show_Spy_Msg( MonitorDlg.Type type, string msg )
		{
			Show_Spy_Msg( type, msg, "", "" );
		}

		public static void Show_Spy_Msg( MonitorDlg.Type type, string msg, string detail1, string detail2 )
		{
			if ( Spy != null ) Spy.Display_Msg( type, msg, detail1, detail2 );
		}
	}
}
