/*
 * A window that lists timestamped lines passed on by FSSystem.Show_Spy_Msg. When it is built it
 * takes its size, opacity, font, topmost flag and saved position from FSSystem's spy fields. While
 * it is moved or resized in the normal state it writes its position and client size back to those
 * fields. On close it clears FSSystem.Spy and Monitoring, so later messages are dropped until
 * Toggle_Spy opens a new window.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace FSSYSTEM
{
	/// <summary>
	/// The spy (monitor) window: a list of the lines the program reports while it is open.
	/// </summary>
	public class MonitorDlg : Form
	{
		public enum Type { INFO, CONFIG, IPC, DATA, CONNECT, ERROR }
		public enum Mode { DEBUG }

		private ListBox lines = new ListBox();

		public MonitorDlg()
		{
			Text = "Opus SimLink Monitor";
			StartPosition = FormStartPosition.Manual;
			ClientSize = new System.Drawing.Size( FSSystem.Spy_Client_Width, FSSystem.Spy_Client_Height );
			Opacity = FSSystem.Spy_Opacity / 100.0;
			TopMost = FSSystem.Spy_Topmost;
			lines.Dock = DockStyle.Fill;
			lines.Font = FSSystem.Spy_Font;
			lines.HorizontalScrollbar = true;
			Controls.Add( lines );
			OPUS.OpusUtil.PositionForm( this, ref FSSystem.Spy_Form_Xpos, ref FSSystem.Spy_Form_Ypos );
		}

		public void Display_Msg( Type type, string msg, string detail1, string detail2 )
		{
			// DATA lines are dropped completely when Spy_Hide_Data is set; other types still show.
			if ( type == Type.DATA && FSSystem.Spy_Hide_Data ) return;
			// The type name is padded to eight characters so the messages line up, e.g. "12:00:01
			// INFO    Connected".
			string line = DateTime.Now.ToString( "HH:mm:ss" ) + " " + type.ToString().PadRight( 8 ) + msg;
			if ( !FSSystem.Spy_Hide_Detail ) {
				if ( detail1.Length > 0 ) line += " : " + detail1;
				if ( detail2.Length > 0 ) line += " : " + detail2;
			}
			Add_Line( line );
		}

		/// <summary>
		/// The first length bytes of a message that was sent, as hex.
		/// </summary>
		public void Display_Msg( Mode mode, UInt16 length, byte[] data, string detail1, string detail2 )
		{
			// Unlike the other overload, Spy_Hide_Detail suppresses the whole hex line, not just
			// the details. The length given must not exceed data.Length.
			if ( FSSystem.Spy_Hide_Detail ) return;
			StringBuilder line = new StringBuilder( DateTime.Now.ToString( "HH:mm:ss" ) + " " + mode.ToString().PadRight( 8 ) );
			// Each byte is written as two uppercase hex digits and a space, so bytes 0x7E and 0x00
			// give "7E 00 ".
			for ( int i = 0; i < length; i++ ) line.Append( data[ i ].ToString( "X2" ) ).Append( ' ' );
			Add_Line( line.ToString() + detail1 + detail2 );
		}

		private void Add_Line( string line )
		{
			lines.Items.Add( line );
			// Scrolls so the newest line stays in view.
			lines.TopIndex = lines.Items.Count - 1;
		}

		protected override void OnMove( EventArgs e )
		{
			base.OnMove( e );
			// Only the normal state is recorded, so the coordinates of a minimised or maximised
			// window do not overwrite the saved ones.
			if ( WindowState == FormWindowState.Normal ) {
				FSSystem.Spy_Form_Xpos = Location.X;
				FSSystem.Spy_Form_Ypos = Location.Y;
			}
		}

		protected override void OnResize( EventArgs e )
		{
			base.OnResize( e );
			if ( WindowState == FormWindowState.Normal ) {
				FSSystem.Spy_Client_Width = ClientSize.Width;
				FSSystem.Spy_Client_Height = ClientSize.Height;
			}
		}

		protected override void OnFormClosed( FormClosedEventArgs e )
		{
			// Clearing Spy lets Toggle_Spy create a fresh window next time, and makes Show_Spy_Msg
			// stop forwarding.
			FSSystem.Monitoring = false;
			FSSystem.Spy = null;
			base.OnFormClosed( e );
		}
	}
}
