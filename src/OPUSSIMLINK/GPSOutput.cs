////////////////////////////////////////////////////////////////////////////
//
//			OPUS SimLink GPS Output Module
//
////////////////////////////////////////////////////////////////////////////

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FSSYSTEM;
using GeoidHeightsDotNet;

////////////////////////////////////////////////////////////////////////////

namespace OPUSSIMLINK 
{
	////////////////////////////////////////////////////////////////////////

	public class GPSOutput
	{
		/// <summary>
		/// Selects the protocol used by the connect methods, Send_GPS_Update and Send_Message. With
		/// None, Scan returns at once, so nothing is initialised or sent.
		/// </summary>
		public enum GPSMode : uint {
			None = 0,
			BASIC_SIM_GPS = 1,
			GDL90_DEVICE = 2,
			NMEA_GPS = 3
		}

		/// <summary>
		/// Saved address and ports for each mode, kept apart so that switching mode does not lose
		/// the other modes' settings. Save_Mode copies the working values into these and
		/// Restore_Mode copies them back; Load_Data and Save_Data handle them after the working
		/// values.
		/// </summary>
		private static string basic_ip_address		= "192.168.0.209";
		private static UInt16 basic_portno_in		= 49001;
		private static UInt16 basic_portno_out		= 49002;
		private static string gdl90_ip_address		= "192.168.0.209";
		private static UInt16 gdl90_portno_in		= 63093;
		private static UInt16 gdl90_portno_out		= 4000;
		private static string nmea_ip_address		= "192.168.0.209";
		private static UInt16 nmea_portno_in		= 0;
		private static UInt16 nmea_portno_out		= 23;

		/// <summary>
		/// Working settings for the active mode. The connect methods read only the address and
		/// gps_portno_out.
		/// </summary>
		public static GPSMode	gps_mode			= GPSMode.None;
		public static string	gps_ip_address		= "192.168.0.209";
		public static UInt16	gps_portno_in		= 0;
		public static UInt16	gps_portno_out		= 0;

		/// <summary>
		/// initialised is set by Initialise and cleared by Terminate. port_open is set only when a
		/// connect method succeeds, and it gates every send in Scan.
		/// </summary>
		public static bool		initialised			= false;
		public static bool		port_open			= false;
		/// <summary>
		/// Last detail-hiding state seen by Check_Comms_State. 0xFF matches neither 0 nor 1, so the
		/// first check with monitoring on always announces the state.
		/// </summary>
		private static byte		hide_comms			= 0xFF;
	
		private static FSInetcom	inetcom			= null;
		private static FSNetcom		netcom			= null;

		/// <summary>
		/// udpServer serves GDL90 mode and udpClient serves basic mode. Both send to udpIPOut,
		/// which is built from gps_ip_address and gps_portno_out.
		/// </summary>
		private static Socket			udpServer	= null;
		private static UdpClient		udpClient	= null;
		private static IPAddress		udpIPAddr	= null;
		private static IPEndPoint		udpIPOut	= null;

		private const byte GDL90_HEARTBEAT_MSGID		= 0x00;
		private const byte GDL90_OWNERSHIP_MSGID	= 0x0A;
		private const byte GDL90_OWNERSHIP_GEOALT_MSGID	= 0x0B;
		private const byte GDL90_TRAFFIC_MSGID		= 0x14;
		/// <summary>
		/// Size of tx_data and msg_data. Build_GDL90_Message stops encoding before a frame runs
		/// past it.
		/// </summary>
		private const UInt16 MAX_DATA_LENGTH		= 1024;

		private static byte[]	tx_buffer;
		private static byte[]	rx_buffer;
		private static UInt16	tx_len;
		/// <summary>
		/// tx_msg, tx_data and tx_len are shared by every Build_ method, and Send_Message reads
		/// tx_data and tx_len. Each build must therefore be followed by its send before the next
		/// build starts.
		/// </summary>
		private static string	tx_msg;
		private static byte[]	tx_data;
		private static byte[]	rx_data;

		/// <summary>
		/// msg_data and msg_len hold one unframed GDL90 message. msg_timetag is the time of the
		/// last connect attempt or send cycle, and it also supplies the NMEA time fields.
		/// </summary>
		private static UInt16 msg_len;
		private static byte[] msg_data;
		private static UInt16[] msg_crc_table;
		private static DateTime	msg_timetag;

		 ///////////////////////////////////////////////////////////////////

		public GPSOutput()
		{ }
 
		////////////////////////////////////////////////////////////////////
		// Initialisation

		public static void Initialise()
		{
			// Objects and buffers are created only on the first call after start or after
			// Terminate. Later calls only set the flag and recheck the display state.
			if (!initialised) {
				netcom = new FSNetcom();
				inetcom = new FSInetcom();
				inetcom.Inetcom_Init();
				// netcom receives inetcom only after Inetcom_Init has run on it.
				netcom.Initialise( null, inetcom, LinkType.Datalink_Mode, LinkMode.Client_Mode );
				tx_data = new byte[ MAX_DATA_LENGTH ];
				rx_data = new byte[ MAX_DATA_LENGTH ];
				tx_buffer = new byte[ 16384 ];
				rx_buffer = new byte[ 16384 ];

				// Initialise GDL90 message decode array. Note that we have to
				// byte swap the CRC values in the GDL90 CRC specification because 
				// we are running on Intel.

				msg_crc_table = new UInt16[ 256 ];
				msg_data = new byte[ MAX_DATA_LENGTH ];
				// Builds the lookup table for a CRC-16 with polynomial 0x1021, processed most
				// significant bit first. Entry i is i moved into the high byte and run through
				// eight shift-and-XOR steps; for example, entry 1 comes out as 0x1021.
				for ( UInt16 i = 0; i < 256; i++ ) {
					UInt16 c = (UInt16) (i << 8);
					for ( UInt16 j = 0; j < 8; j++) {
						c = (UInt16) ((c << 1) ^ (((c & 0x8000) != 0) ? 0x1021 : 0));
					}
					msg_crc_table[ i ] = c;
				}

				// Set traffic timer

				msg_timetag = DateTime.Now;

				// and announce

				if (FSSystem.Monitoring) {

					FSSystem.Show_Spy_Msg( MonitorDlg.Type.CONNECT, "Opus SimLink Program : GPS Ouput Initialised" );
				}
			}

			// Set even when already initialised, so repeated calls are harmless.
			initialised = true;
			Check_Comms_State();
		}

		////////////////////////////////////////////////////////////////////
		// Termination

		public static void Terminate()
		{
			// Port closing and the monitor message happen only if Initialise ran. The flags are
			// cleared and inetcom is aborted in every case.
			if (initialised) {

				// Shutdown port

				if (port_open) {
					try {
						// Closes whatever the current mode opened. Any mode other than basic and
						// GDL90, None included, goes to netcom. Errors are ignored, so shutdown
						// always finishes.
						if ( gps_mode == GPSMode.BASIC_SIM_GPS ) {
							udpClient.Close();
						}
						else if ( gps_mode == GPSMode.GDL90_DEVICE ) {
							udpServer.Close();
						}
						else {
							netcom.DisconnectPort();
							netcom.ClosePort();
						}
					}
					catch {
					}
				}
				if (FSSystem.Monitoring) {
					FSSystem.Show_Spy_Msg( MonitorDlg.Type.CONNECT, "Opus SimLink Program : GPS Ouput Terminated" );
				}
			}
			port_open = false;
			initialised = false;

			// Stop communications module

			if (inetcom != null) {
				// inetcom stays non-null, but the next Initialise creates a new one because
				// initialised is now false.
				inetcom.Inetcom_Abort();
			}

			Check_Comms_State();
		}

		public static bool Is_Active()
		{
			// Reports only whether Initialise has run, not whether a port is open.
			return( initialised );
		}

		//////////////////////////////////////////////////////////////////////////
		// Load/save data

		public static void Load_Data( BinaryReader br )
		{
			// Default
			Set_Defaults();

			// Attempt to read data
			try {
				// Current mode
				gps_mode = (GPSMode)br.ReadByte();
				// Fields are read in exactly the order Save_Data writes them, after Set_Defaults
				// has run with the mode held before the read. A read failure, such as a shorter
				// stream, is swallowed: fields read before it keep their new values, and the rest
				// keep their earlier values.
				gps_ip_address = br.ReadString();
				gps_portno_in = br.ReadUInt16();
				gps_portno_out = br.ReadUInt16();

				// Individual values
                basic_ip_address = br.ReadString();
                basic_portno_in = br.ReadUInt16();
                basic_portno_out = br.ReadUInt16();

                gdl90_ip_address = br.ReadString();
                gdl90_portno_in = br.ReadUInt16();
                gdl90_portno_out = br.ReadUInt16();

                nmea_ip_address = br.ReadString();
                nmea_portno_in = br.ReadUInt16();
                nmea_portno_out = br.ReadUInt16();
			}
			catch {
			}
		}

		/// <summary>
		/// Save_Mode runs first so that the slot for the current mode matches the working values
		/// being written. Write errors are swallowed, which can leave a partial record.
		/// </summary>
		public static void Save_Data( BinaryWriter bw )
		{
			// Save current values
			Save_Mode();
			
			// Attempt to write data
			try {
				// Current mode
				bw.Write( (byte)gps_mode );
				bw.Write( gps_ip_address );
				bw.Write( gps_portno_in );
				bw.Write( gps_portno_out );

				// Individual values
                bw.Write(basic_ip_address);
                bw.Write(basic_portno_in);
                bw.Write(basic_portno_out);

                bw.Write(gdl90_ip_address);
                bw.Write(gdl90_portno_in);
                bw.Write(gdl90_portno_out);

                bw.Write(nmea_ip_address);
                bw.Write(nmea_portno_in);
                bw.Write(nmea_portno_out);
			}
			catch {
			}
		}

		////////////////////////////////////////////////////////////////////////
		// Operational

		public static void Set_Defaults()
		{
			// Resets the address for every mode but resets the ports only for the three real
			// modes; with None, the ports keep their values.
			gps_ip_address = "192.168.0.209";
			if (gps_mode == GPSMode.BASIC_SIM_GPS) {
				gps_portno_in = 49001;
				gps_portno_out = 49002;
			}
			else if (gps_mode == GPSMode.GDL90_DEVICE) {
				gps_portno_in = 63093;
				gps_portno_out = 4000;
			}
			else if (gps_mode == GPSMode.NMEA_GPS) {
				gps_portno_in = 0;
				gps_portno_out = 23;
			}
        }

		/// <summary>
		/// Copies the working values into the slot of the current gps_mode; None copies nothing.
		/// </summary>
		public static void Save_Mode()
		{
			if (gps_mode == GPSMode.BASIC_SIM_GPS) {
				basic_ip_address = gps_ip_address;
				basic_portno_in = gps_portno_in;
				basic_portno_out = gps_portno_out;
			}
			else if (gps_mode == GPSMode.GDL90_DEVICE) {
				gdl90_ip_address = gps_ip_address;
				gdl90_portno_in = gps_portno_in;
				gdl90_portno_out = gps_portno_out;
			}
			else if (gps_mode == GPSMode.NMEA_GPS) {
				nmea_ip_address = gps_ip_address;
				nmea_portno_in = gps_portno_in;
				nmea_portno_out = gps_portno_out;
			}
		}

		/// <summary>
		/// Reverse of Save_Mode: loads the current mode's slot into the working values. None
		/// changes nothing.
		/// </summary>
		public static void Restore_Mode()
		{
			if (gps_mode == GPSMode.BASIC_SIM_GPS) {
				gps_ip_address = basic_ip_address;
				gps_portno_in = basic_portno_in;
				gps_portno_out = basic_portno_out;
			}
			else if (gps_mode == GPSMode.GDL90_DEVICE) {
				gps_ip_address = gdl90_ip_address;
				gps_portno_in = gdl90_portno_in;
				gps_portno_out = gdl90_portno_out;
			}
			else if (gps_mode == GPSMode.NMEA_GPS) {
				gps_ip_address = nmea_ip_address;
				gps_portno_in = nmea_portno_in;
				gps_portno_out = nmea_portno_out;
			}
		}

		////////////////////////////////////////////////////////////////////////
		// Regular processing 

		public static void Scan()
		{
			// Check if output required

			if (gps_mode == GPSMode.None)
				return;
			
			// Check if not initialised but required

			if (!initialised) {
				// The first Scan only initialises. msg_timetag was just reset, so the first
				// connect attempt comes at least 4 s later.
				Initialise();
			}
			else {

				// Attempt to open port if port not open

				if ( !port_open ) {
					// Connect attempts are spaced by 4 s of msg_timetag. A failed attempt leaves
					// port_open false and resets the timer, so retries continue every 4 s.
					if ( FSSystem.Secout( msg_timetag, 4.0d ) ) {
						if ( gps_mode == GPSMode.BASIC_SIM_GPS ) {
							Connect_UDP_Client();
						}
						else if ( gps_mode == GPSMode.GDL90_DEVICE ) {
							Connect_UDP_Server();
						}
						else if ( gps_mode == GPSMode.NMEA_GPS ) {
							Connect_TCPIP_Client();
						}
						msg_timetag = DateTime.Now;
					}
				}
			}

			// Checked again because Initialise may have just run. With the port open, a send cycle
			// runs at most once per second.
			if (initialised) {

				// Check port open + timer expired, and send traffic message

				if ( port_open ) {
					if ( FSSystem.Secout( msg_timetag, 1.0d ) ) {
						// The timer resets even when the simulator is not connected, so the
						// one-second spacing holds whether or not anything is sent.
						msg_timetag = DateTime.Now;
						if ( OpusForm.sim_connected ) {
							// Own position goes first, then one message per traffic entry.
							Send_GPS_Update();
							Send_Traffic_Update();
						}
					}
				}
			}
		}

		private static void Connect_UDP_Server()
		{
			// Attempt to open port

			try {
				// The socket is left unbound and each message is addressed with SendTo, so only
				// the output port matters. A bad address throws here and port_open stays false.
				udpIPAddr = IPAddress.Parse( gps_ip_address );
				udpIPOut = new IPEndPoint( udpIPAddr, gps_portno_out );

				udpServer = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
				port_open = true;
			}
			catch ( Exception e ) {
				if ( FSSystem.Monitoring && FSSystem.Spy != null ) {
					FSSystem.Spy.Display_Msg(	MonitorDlg.Type.ERROR,
						"GPS UDP Connect Error: " + e.Message,
						"", "" );
				}
			}
		}

		private static void Connect_UDP_Client()
		{
			// Attempt to open port

			try {
				udpIPAddr = IPAddress.Parse( gps_ip_address );
				udpIPOut = new IPEndPoint( udpIPAddr, gps_portno_out );

				// Connect sets the default destination so that Send_Message can call Send without
				// an endpoint.
				udpClient = new UdpClient();
				udpClient.Connect( udpIPOut );
				port_open = true;
			}
			catch ( Exception e ) {
				if ( FSSystem.Monitoring && FSSystem.Spy != null ) {
					FSSystem.Spy.Display_Msg(	MonitorDlg.Type.ERROR,
						"GPS UDP Connect Error: " + e.Message,
						"", "" );
				}
			}
		}

		private static void Connect_TCPIP_Server()
		{
			// Attempt to open port

			try {
				netcom.PortNo = gps_portno_out;
				netcom.Server_Name = gps_ip_address;
				port_open = netcom.OpenPort();
			}
			catch ( Exception e ) {
				port_open = false;
				if ( FSSystem.Monitoring && FSSystem.Spy != null ) {
					FSSystem.Spy.Display_Msg(	MonitorDlg.Type.ERROR,
						"GPS TCP/IP Server Open Error: " + e.Message,
						"", "" );
				}
			}
		}

		private static void Connect_TCPIP_Client()
		{
			// Attempt to open port

			try {
				netcom.PortNo = gps_portno_out;
				netcom.Server_Name = gps_ip_address;
				// port_open takes the result of OpenPort, so Scan retries a false return the same
				// way it retries after an exception.
				port_open = netcom.OpenPort();
			}
			catch ( Exception e ) {
				port_open = false;
				if ( FSSystem.Monitoring && FSSystem.Spy != null ) {
					FSSystem.Spy.Display_Msg(	MonitorDlg.Type.ERROR,
						"GPS TCP/IP Client Open Error: " + e.Message,
						"", "" );
				}
			}
		}
		
		////////////////////////////////////////////////////////////////////
		// GPS position output method

		private static void Send_GPS_Update()
		{
			// Protect

			try {
				// GDL90 sends the heartbeat, ownship and geometric altitude as three separate
				// frames in this order. An exception in any of them skips the rest for this cycle.
				if ( gps_mode == GPSMode.GDL90_DEVICE ) {
					Send_GDL90_Heartbeat();
					Send_GDL90_Ownership_Message();
					Send_GDL90_Ownership_GeoAlt_Message();
				}
				else {
					string data;

					if ( gps_mode == GPSMode.BASIC_SIM_GPS ) {
						// Format: XGPSFSI,<longitude>,<latitude>,<altitude_in_m>,<track_in_true>,<groundspeed_in_ms>
						data = "XGPSFSI,";
						data = data + OpusForm.sim_longitude.ToString( "F6", FSSystem.GB_Culture ) + ",";
						data = data + OpusForm.sim_latitude.ToString( "F6", FSSystem.GB_Culture ) + ",";
						// Altitude is multiplied by 0.3048 (feet to metres) and ground speed by
						// 0.514444 (knots to metres per second), so 100 kt is sent as 51.4.
						data = data + ( 0.3048 * OpusForm.sim_altitude ).ToString( "F1", FSSystem.GB_Culture ) + ",";
						data = data + OpusForm.sim_heading.ToString( "F3", FSSystem.GB_Culture ) + ",";
						data = data + ( 0.514444 * OpusForm.sim_ground_speed ).ToString( "F1", FSSystem.GB_Culture );

						Build_TXT_Message( data );
						Send_Message();
					}

					else if ( gps_mode == GPSMode.NMEA_GPS ) {
						// $GPGGA,212340,3723.3292,N,12202.6811,W,1,08,1.2,175.9,M,-25.4,M, , *43
						// $GPGSA,A,3,01,02,03,04,05,06,07,08,,,,,1.0,1.0,1.0*31
						// $GPRMC,212340,A,3723.3292,N,12202.6811,W,234.7,095.4,210119,000.0,E*76

						int deg = (int)OpusForm.sim_latitude;
						// Splits the value into degrees and decimal minutes as NMEA expects:
						// 37.38882 gives 37 and 23.329, written 3723.329. For negative values the
						// cast truncates toward zero, so both parts are negative; Math.Abs drops
						// the sign, which the N/S letter carries instead.
						float min = (float)( 60.0d * ( OpusForm.sim_latitude - deg ) ) ;
						string lat = Math.Abs( deg ).ToString( "D2" ) + Math.Abs( min ).ToString( "00.000", FSSystem.GB_Culture );
						if (OpusForm.sim_latitude >= 0.0d) {
							lat += ",N,";
						}
						else {
							lat += ",S,";
						}

						deg = (int)OpusForm.sim_longitude;
						min = (float)( 60.0d * ( OpusForm.sim_longitude - deg ) ) ;
						// Longitude uses three degree digits, so -122.0447 becomes 12202.682,W,.
						string lon = Math.Abs( deg ).ToString( "D3" ) + Math.Abs( min ).ToString( "00.000", FSSystem.GB_Culture );
						if (OpusForm.sim_longitude >= 0.0d) {
							lon += ",E,";
						}
						else {
							lon += ",W,";
						}

						// NMEA time and date are UTC.
						DateTime utc_timetag = msg_timetag.ToUniversalTime();
						// The GGA fields after the position are fix quality 1, eight satellites,
						// dilution 1.0, altitude in metres and a zero geoid separation.
						data = "GPGGA," + utc_timetag.Hour.ToString( "00" ) + utc_timetag.Minute.ToString( "00" ) + utc_timetag.Second.ToString( "00" ) + ",";
						data = data + lat  + lon;
						data = data + "1,08,1.0," + ( 0.3048 * OpusForm.sim_altitude ).ToString( "F1", FSSystem.GB_Culture ) + ",M,0.0,M, , ";
						Build_NMEA_Message( data );
						Send_Message();
						// A fixed GSA sentence reporting a 3D fix with satellites 01 to 08.
						Build_NMEA_Message( "GPGSA,A,3,01,02,03,04,05,06,07,08,,,,,1.0,1.0,1.0" );
						Send_Message();

						data = "GPRMC," + utc_timetag.Hour.ToString( "00" ) + utc_timetag.Minute.ToString( "00" ) + utc_timetag.Second.ToString( "00" ) + ",A," + lat + lon;
						// Ground speed is written in the simulator's unit without conversion, and
						// the heading goes into the course field.
						data = data + OpusForm.sim_ground_speed.ToString( "000.0", FSSystem.GB_Culture ) + ",";
						data = data + OpusForm.sim_heading.ToString( "000.0", FSSystem.GB_Culture ) + ",";
						// The date is written as ddmmyy, with year % 1000 supplying the year
						// digits (2024 gives 24). The trailing fields give a zero magnetic
						// variation.
						data = data + utc_timetag.Day.ToString( "00" ) + utc_timetag.Month.ToString( "00" ) + ( utc_timetag.Year % 1000 ).ToString( "00" ) + ",000.0,E";
						Build_NMEA_Message( data );
						Send_Message();
					}
				}
			}
			catch ( Exception e ) {
				if ( FSSystem.Monitoring && FSSystem.Spy != null ) {
					FSSystem.Spy.Display_Msg(	MonitorDlg.Type.ERROR,
						"Send_GPS_Update Error: " + e.Message,
						"", "" );
				}
			}
		}

		////////////////////////////////////////////////////////////////////
		// Traffic output method

		private static void Send_Traffic_Update()
		{
			// Abort if we are disabling traffic

			if ( OpusForm.disable_sim_traffic == true )
				return;

			// Output traffic messages

			for ( int i = 0; i < FSTrafficData.nTraffic; i++ ) {
				// Each traffic entry is sent inside Scan's one-second cycle; in NMEA mode
				// Send_Traffic_Message builds nothing.
				Send_Traffic_Message( FSTrafficData.Traffic_List[ i ] );
			}
		}

		private static void Send_Traffic_Message( FSTrafficData.TrafficData td )
		{
			if ( gps_mode == GPSMode.GDL90_DEVICE ) {
				Send_GDL90_Traffic_Message( td );
			}
			else  {
				string data;

				if ( gps_mode == GPSMode.BASIC_SIM_GPS ) {
					// Format: XTRAFFICFSI,<id>,<latitude>,<longitude>,<altitude>,<climb_rate>,<airborne>,<true_heading>,<groundspeed>,<id_string>

					data = "XTRAFFICFSI,";
					data = data + td.ID.ToString() + ",";
					data = data + td.latitude.ToString( "F8", FSSystem.GB_Culture ) + ",";
					data = data + td.longitude.ToString( "F8", FSSystem.GB_Culture ) + ",";
					data = data + td.altitude.ToString( "F1", FSSystem.GB_Culture ) + ",";
					data = data + td.vspeed.ToString( "F1", FSSystem.GB_Culture ) + ",";
					// The airborne field is 0 when elevation is zero or below, and 1 otherwise.
					if (td.elevation <= 0.0d) {
						data += "0,";		// on ground
					}
					else {
						data += "1,";		// in flight
					}
					data = data + td.heading.ToString( "F1", FSSystem.GB_Culture ) + ",";
					data = data + td.gspeed.ToString( "F1", FSSystem.GB_Culture ) + ",";
					// atc_id ends the line exactly as stored.
					data += td.atc_id;
					Build_TXT_Message( data );
					Send_Message();
				}
			}
		}

		////////////////////////////////////////////////////////////////////
		// GPS GDL90 messages

		private static void Send_GDL90_Heartbeat()
		{ 
			// Add data

			TimeSpan sec = DateTime.UtcNow.TimeOfDay ;
			// Seconds since midnight UTC, up to 86399. This needs 17 bits, so bit 16 goes into
			// bit 7 of byte 2 and bits 15-0 go into bytes 3 and 4, low byte first.
			UInt32 t = (UInt32)sec.TotalSeconds;

			msg_data[0] = GDL90_HEARTBEAT_MSGID;		// heartbeat
			msg_data[1] = 0x81;
			if ( ( t & 0x10000 ) == 0 ) {
				msg_data[2] = 0;
			}
			else {
				msg_data[2] = 0x80; // UTC time > 64K
			}
			// For example, 70000 s sets bit 16 and leaves 4464 = 0x1170 in the low bits, which is
			// sent as 0x70 then 0x11.
			msg_data[3] = (byte) ( t & 0x00FF );
			msg_data[4] = (byte)( ( t & 0xFF00 ) >> 8 );
			msg_data[5] = 0;
			msg_data[6] = 0;
			// A byte count without framing; Build_GDL90_Message adds the flags, escaping and CRC.
			msg_len = 7;

			// Encode and send

			Build_GDL90_Message();
			Send_Message();
		}

		private static void Send_GDL90_Ownership_Message()
		{ 
			// Add data

			msg_data[0] = GDL90_OWNERSHIP_MSGID;		// ownership report

			msg_data[1] = 0;							// alert & unalerted address type (ADS-B with ICAO address)
			msg_data[2] = 0x40;							// 24 bit address
			msg_data[3] = 0x44;
			msg_data[4] = 0x17;

			// Latitude is sent as a 24-bit two's complement fraction of 180 degrees, using 2^23 =
			// 8388608 steps. 45.0 gives 0x200000, sent as 0x20 0x00 0x00, and -45.0 gives 0xE00000
			// after the masks.
			int ilat = (int)( OpusForm.sim_latitude * 8388608.0 / 180.0 );
			msg_data[5] = (byte)( ( ilat & 0x00FF0000 ) >> 16 );
			msg_data[6] = (byte)( ( ilat & 0x0000FF00 ) >> 8 );
			msg_data[7] = (byte)( ilat & 0x000000FF );
			
			// Longitude uses the same scale and byte order.
			int ilon = (int)( OpusForm.sim_longitude * 8388608.0 / 180.0 );
			msg_data[8] = (byte)( ( ilon & 0x00FF0000 ) >> 16 );
			msg_data[9] = (byte)( ( ilon & 0x0000FF00 ) >> 8 );
			msg_data[10] = (byte)( ilon & 0x000000FF );

			int alt;
			// Pressure altitude in 25 ft steps from -1000 ft: (alt + 1000) / 25 equals 4094 * (alt
			// + 1000) / 102350. 0 ft gives 40 and 5000 ft gives 240. Values above 4094 are sent as
			// 4095.
			double lvl = ( 4094.0 * ( ( OpusForm.sim_altitude + 1000.0 ) / 102350.0 ) );
			if (lvl < 0.0) {
				alt = 0;
			}
			else if (lvl > 4094) {
				alt = 4095;
			}
			else {
				alt = (int) lvl;
			}
			// The airborne value shares byte 12 with the low altitude nibble: 1 on the ground, 9
			// otherwise. For example, alt 40 (0x028) while airborne gives 0x02 then 0x89.
			byte airborne = (byte)( OpusForm.sim_on_ground ? 1 : 9 );
			msg_data[11] = (byte)( ( alt & 0x0FF0 ) >> 4 );
			msg_data[12] = (byte)( ( ( alt & 0x000F ) << 4 ) + airborne ); 

			msg_data[13] = 0x88;
			int spd;
			// Ground speed is sent as a 12-bit whole number, capped at 4095.
			if ( (int)OpusForm.sim_ground_speed > 4094 )
				spd = 4095;
			else
				spd = (int)OpusForm.sim_ground_speed;
			// Vertical speed is multiplied by 60, divided by 64 and truncated, so 10 gives 9. A
			// negative result ends up as 12-bit two's complement through the masks below; for
			// example, -9 gives 0xFF7.
			int vs = (int)( ( 60.0f * OpusForm.sim_vertical_speed ) / 64.0f );
			// Bytes 14 to 16 pack 12 bits of speed followed by 12 bits of vertical speed. Speed
			// 120 (0x078) with vs 9 gives 0x07, 0x80, 0x09.
			msg_data[14] = (byte)( ( spd & 0x0FF0 ) >> 4 );
			msg_data[15] = (byte)( ( ( spd & 0x000F ) << 4 ) + ( ( vs & 0x0F00 ) >> 8 ) );
			msg_data[16] = (byte)(vs & 0x0FF);

			// Track is sent in 256 steps of 1.40625 degrees. 90 gives 64, and 360 gives 256, which
			// the mask turns into 0.
			int trk = (int)( OpusForm.sim_heading / 1.40625 );
			msg_data[17] = (byte)(trk & 0xFF);

			msg_data[18] = 1;			// emitter type: light (< 15500 lbs)
			// Bytes 19 to 26 hold the callsign, here five fixed letters followed by zero bytes;
			// byte 27 is zero.
			msg_data[19] = (byte)'G';
			msg_data[20] = (byte)'O';
			msg_data[21] = (byte)'S';
			msg_data[22] = (byte)'L';
			msg_data[23] = (byte)'D';
			msg_data[24] = 0;
			msg_data[25] = 0;
			msg_data[26] = 0;
			msg_data[27] = 0;

			// Same 28-byte length as the traffic report.
			msg_len = 28;

			// Encode and send

			Build_GDL90_Message();
			Send_Message();
		}

		private static void Send_GDL90_Ownership_GeoAlt_Message()
		{ 
			// Add data

			msg_data[0] = GDL90_OWNERSHIP_GEOALT_MSGID;	// ownership report with geometric altitude

			// The geoid undulation is converted from metres to feet, added to the simulator
			// altitude and sent in 5 ft steps. For example, 1000 ft plus 100 ft gives 220 =
			// 0x00DC.
			double alt_geo = 3.28084d * GeoidHeights.undulation( OpusForm.sim_latitude, OpusForm.sim_longitude );
			int alt = (int)( ( OpusForm.sim_altitude + alt_geo ) / 5.0d );
			msg_data[1] = (byte)( ( alt & 0xFF00 ) >> 8 );
			msg_data[2] = (byte)( alt & 0x00FF );
			
			msg_data[3] = 0;			// vertical warning, metrics
			msg_data[4] = 19;			// vertical metrics

			msg_len = 5;

			// Encode and send

			Build_GDL90_Message();
			Send_Message();
		}

		private static void Send_GDL90_Traffic_Message( FSTrafficData.TrafficData td )
		{ 
			// Add data

			msg_data[0] = GDL90_TRAFFIC_MSGID;	// traffic report with ownship

			msg_data[1] = 0;		// alert & address type

			// The traffic ID supplies the address field, cut to its low 24 bits.
			int idx = (int)td.ID & 0x00FFFFFF;
			msg_data[2] =  (byte)( ( idx & 0x00FF0000 ) >> 16 );
			msg_data[2] =  0x40;
			msg_data[3] =  (byte)( ( idx & 0x0000FF00 ) >> 8 );
			msg_data[4] =  (byte)( idx & 0x000000FF );
			
			// Position, altitude, speed, vertical speed and track use the same encodings as the
			// ownship report.
			int ilat = (int)( td.latitude * 8388608.0 / 180.0 );
			msg_data[5] = (byte)( ( ilat & 0x00FF0000 ) >> 16 );
			msg_data[6] = (byte)( ( ilat & 0x0000FF00 ) >> 8 );
			msg_data[7] = (byte)( ilat & 0x000000FF );
			
			int ilon = (int)( td.longitude * 8388608.0 / 180.0 );
			msg_data[8] = (byte)( ( ilon & 0x00FF0000 ) >> 16 );
			msg_data[9] = (byte)( ( ilon & 0x0000FF00 ) >> 8 );
			msg_data[10] = (byte)( ilon & 0x000000FF );

			int alt;
			double lvl = ( 4094.0 * ( ( td.altitude + 1000.0 ) / 102350.0 ) );
			if (lvl < 0.0) {
				alt = 0;
			}
			else if (lvl > 4094) {
				alt = 4095;
			}
			else {
				alt = (int) lvl;
			}
			// Elevation below 80 gives the on-ground value 1; otherwise the value is 9.
			byte airborne = (byte)( td.elevation < 80.0 ? 1 : 9 );
			msg_data[11] = (byte)( ( alt & 0x0FF0 ) >> 4 );
			msg_data[12] = (byte)( ( ( alt & 0x000F ) << 4 ) + airborne ); 

			msg_data[13] = 0x88;
			int spd;
			if ( (int)td.gspeed > 4094 )
				spd = 4095;
			else
				spd = (int)td.gspeed;
			int vs = (int)( ( 60.0f * td.vspeed ) / 64.0f );
			msg_data[14] = (byte)( ( spd & 0x0FF0 ) >> 4 );
			msg_data[15] = (byte)( ( ( spd & 0x000F ) << 4 ) + ( ( vs & 0x0F00 ) >> 8 ) );
			msg_data[16] = (byte)( vs & 0x0FF);

			int trk = (int)( td.heading / 1.40625 );
			msg_data[17] = (byte)(trk & 0xFF);

			msg_data[18] = 1;			// emitter type: light

			// Copies up to eight callsign characters, skipping a '-' found at the current
			// position, and pads with spaces. "G-ABCD" becomes "GABCD" followed by three spaces.
			int namelen = td.atc_id.Length;
			int src = 0;
			for (int i = 0; i < 8; i++) {
				if ( src < namelen && td.atc_id[ src ] == '-' ) {
					src++;
				}
				if ( src < namelen ) {
					msg_data[ 19 + i ] = (byte)td.atc_id[ src++ ];
				}
				else {
					msg_data[ 19 + i ] = 0x20;
				}
			}

			msg_data[ 27 ] = 0;			// emergency

			msg_len = 28;

			// Encode and send

			Build_GDL90_Message();
			Send_Message();
		}

		/// <summary>
		/// Frames msg_data: the CRC is taken over the raw bytes, then the frame is an opening 0x7E
		/// flag, the escaped bytes, the escaped CRC with its low byte first, and a closing flag.
		/// </summary>
		private static void Build_GDL90_Message()
		{ 
			// Build GDL90 message. Message is in msg_data + msg_len

			// Calculate checksum
			UInt16 crc = 0;
			for (int i = 0; i < msg_len; i++) {
				// Table-driven CRC update: the high byte of the running value picks a table entry.
				// That entry is XORed with the value shifted left eight bits, then with the next
				// data byte.
				crc = (UInt16) ( ( msg_crc_table[ ( crc >> 8 ) & 0xFF ] ^ ( crc << 8 ) ) ^ msg_data[i] );
			}

			// Encode message

			if ( tx_data.Length != MAX_DATA_LENGTH ) {
				// Build_TXT_Message and Build_NMEA_Message replace tx_data with arrays sized to
				// their text, so the full buffer is recreated before framing.
				tx_data = new byte[ MAX_DATA_LENGTH ];
			}

			tx_len = 1;
			tx_data[ 0 ] = 0x7E;
			for ( int i = 0; i < msg_len; i++ ) {
				// Stops adding bytes near the end of tx_data, because an escaped byte takes two
				// slots and the CRC and closing flag still need room.
				if ( tx_len < MAX_DATA_LENGTH - 3 ) {
					Append_GDL90_Byte( msg_data[ i ] );
				}
			}

			// Failure occurred if length is exceeded
			if ( tx_len >= MAX_DATA_LENGTH - 3 ) {
				// A frame that reaches the limit is dropped by setting tx_len to 0, which
				// Send_Message treats as nothing to send. A 28-byte message needs at most 62
				// bytes.
				tx_len = 0;
			}
			else {
				// Add checksum and terminator
				Append_GDL90_Byte( (byte)( crc & 0xFF ) );
				Append_GDL90_Byte( (byte)( ( crc & 0xFF00 ) >> 8 ) );
				tx_data[ tx_len++ ] = 0x7E;
			}
		}

		private static void Append_GDL90_Byte( byte d )
		{ 
			// Encode a single GDL90 byte

			if ( d == 0x7D ) {
				// Bytes equal to the flag 0x7E or the escape 0x7D are sent as 0x7D followed by the
				// byte XOR 0x20, that is 0x5E or 0x5D. This way 0x7E only ever marks frame
				// boundaries.
				tx_data[ tx_len++ ] = 0x7D;
				tx_data[ tx_len++ ] = 0x5D;
			}
			else if ( d == 0x7E ) {
				tx_data[ tx_len++ ] = 0x7D;
				tx_data[ tx_len++ ] = 0x5E;
			}
			else {
				tx_data[ tx_len++ ] = d;
			}
		}

		////////////////////////////////////////////////////////////////////
		// Build text message

		private static void Build_TXT_Message( string msg )
		{
			// Build message

			tx_msg = msg;
			// The text is sent without a terminator or checksum.
			tx_data = System.Text.Encoding.UTF8.GetBytes( tx_msg );
			tx_len = (UInt16)tx_data.Length;
		}

		////////////////////////////////////////////////////////////////////
		// Build NMEA message

		private static void Build_NMEA_Message( string msg )
		{ 
			// Build message with checksum

            byte checksum = 0;
			// The checksum is the XOR of every character between '$' and '*', written as two
			// upper-case hex digits. The sentence ends with CR LF.
			for (int i = 0; i < msg.Length; i++) {
				checksum ^= (byte)msg[i];
			}
			tx_msg = "$" + msg + "*" + checksum.ToString("X2") + "\r\n";
			tx_data = System.Text.Encoding.UTF8.GetBytes( tx_msg );
			tx_len = (UInt16)tx_data.Length;
		}

		////////////////////////////////////////////////////////////////////
		// Encode and send data message

		private static void Send_Message()
		{
			// A zero length means the last build was dropped or a send failed, so nothing is sent
			// and there is no pause.
			if (tx_len == 0)
				return;

			// Send message

			if ( gps_mode == GPSMode.GDL90_DEVICE ) {
				try {
					// Array.Resize gives sbuffer a new array of exactly tx_len bytes, leaving
					// tx_data at full size for the next frame.
					byte[] sbuffer = tx_data;
					Array.Resize( ref sbuffer, tx_len );
					udpServer.SendTo( sbuffer, udpIPOut );
				}
				catch ( Exception e ) {
					if ( FSSystem.Monitoring && FSSystem.Spy != null ) {
						FSSystem.Spy.Display_Msg(	MonitorDlg.Type.ERROR,
							"GPS UDP Send Error: " + e.Message,
							"", "" );
					}
					tx_len = 0;
				}

				// GDL90 frames are displayed whenever monitoring is on, regardless of the
				// detail-hiding state.
				if ( FSSystem.Monitoring && FSSystem.Spy != null && tx_len > 0 ) {
					FSSystem.Spy.Display_Msg( MonitorDlg.Mode.DEBUG, tx_len, tx_data,
						"", "" );
				}
			}
			else {
				// The text bytes are copied into tx_buffer, and tx_len is taken from the writer
				// position after the copy.
				DataWriter dw = new DataWriter( tx_buffer, (UInt16)tx_buffer.Length );
				dw.WriteBytes( tx_data );
				tx_len = (UInt16)dw.Position;

				if ( gps_mode == GPSMode.BASIC_SIM_GPS ) {
					try {
						udpClient.Send( tx_buffer, tx_len );
					}
					catch ( Exception e ) {
						if ( FSSystem.Monitoring && FSSystem.Spy != null ) {
							FSSystem.Spy.Display_Msg(	MonitorDlg.Type.ERROR,
								"GPS UDP Send Error: " + e.Message,
								"", "" );
						}
						tx_len = 0;
					}
				}
				else {
					// Modes other than GDL90 and basic write through netcom.
					netcom.WritePort( tx_len, tx_buffer );
				}
				dw.Dispose();

				if ( FSSystem.Monitoring && FSSystem.Spy != null ) {
					// The detail setting is rechecked before each display, so a change in the
					// monitor takes effect on the next message.
					Check_Comms_State();
					if ( hide_comms == 0 && tx_len > 0 ) {
						FSSystem.Spy.Display_Msg( MonitorDlg.Mode.DEBUG, tx_len, tx_buffer,
							"", "" );
					}
				}
			}
			// Runs after every message sent, traffic included, so the pauses add up with the
			// number of messages in a cycle.
			FSSystem.Sleep( 100 );		// wait a little
		}

		//////////////////////////////////////////////////
		// Check communications display state

		private static void Check_Comms_State()
		{
			// Compare current setting and update internals if different

			if (FSSystem.Monitoring && FSSystem.Spy != null) {
				// Only runs while monitoring is on. A change is announced once and then remembered
				// in hide_comms.
				byte new_state = (byte)( FSSystem.Spy_Hide_Detail ? 1 : 0 );
				if (hide_comms != new_state) {
					hide_comms = new_state;
					if (hide_comms == 1) {
						FSSystem.Show_Spy_Msg( MonitorDlg.Type.CONNECT, "Opus SimLink Program : GPS Comms DETAIL DISABLED" );
					}
					else {
						FSSystem.Show_Spy_Msg( MonitorDlg.Type.CONNECT, "Opus SimLink Program : GPS Comms DETAIL ENABLED" );
					}
				}
			}
		}
	}
}
