/*
 * Runs a small borderless window that links a flight simulator, through SimConnect, to a GPS
 * output and a traffic store. OpusForm_Load finds the install folder, reads saved settings, fills
 * the mode list and starts a 500 ms WinForms timer. Its Supervisor handler connects, initialises
 * and tears down the SimConnect link, enables traffic reporting once, and repaints two status
 * boxes. SimConnect replies arrive as a window message that DefWndProc hands to ReceiveMessage, so
 * every callback runs on the UI thread and writes the public static sim_* fields and FSTrafficData
 * entries. Settings are written back to a binary file on close, in the same field order Load_PUP
 * reads them.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using FSSYSTEM;
using GeoidHeightsDotNet;
using Microsoft.FlightSimulator.SimConnect;

namespace OPUSSIMLINK
    {
    public partial class OpusForm : Form
        {
        /// <summary>
        /// Written into the settings file and shown in the caption with two decimals, so 1.28f
        /// formats as 1.28.
        /// </summary>
        public const float      VERSION = 1.28f;
        public const string  RELEASED = "22nd Aug 2026";
        public const string OPUS_NAME = "Opus SimLink Program";

        /// <summary>
        /// Default install folder, which Find_OpusFSI_Path overwrites at load; the settings file
        /// OPUSSIMLINK.DAT is read from and written to this folder.
        /// </summary>
        public static String  OpusFSI_Path = @"C:\OpusMSFS24";

        /// <summary>
        /// Gates the per-object traffic messages that the three LiveTraffic handlers send to the
        /// spy window; with it false those handlers still store traffic but log nothing.
        /// </summary>
        public static bool test_flag = false;
        public static String version_text = "";
        /// <summary>
        /// Set for the length of each Supervisor tick; Pause_Supervisor waits on it so GPS settings
        /// are not changed while a tick is half done.
        /// </summary>
        static private bool super_busy = false;
        static private System.Windows.Forms.Timer super_timer = null;
        /// <summary>
        /// True while OpusForm_Load runs, so control changes made by Load_PUP and Set_GPS_Options
        /// don't fire the handlers that would restart GPS output or log changes.
        /// </summary>
        bool initialising = true;
        /// <summary>
        /// Drag state for the borderless window: the cursor and form positions at mouse-down are
        /// kept so each move places the form by the cursor's offset from where the drag began.
        /// </summary>
        bool dragging = false;
        Point dragCursorPoint;
        Point dragFormPoint;
        /// <summary>
        /// Set in OpusForm_Load before the timer starts; SIM_Connect needs its window handle to
        /// receive SimConnect messages, so no connect can run before it is set.
        /// </summary>
        public static OpusForm opusform = null;
        /// <summary>
        /// Last form position in screen pixels, loaded from and saved to the settings file and
        /// updated on every non-minimised move; PositionForm receives both by reference.
        /// </summary>
        public static int form_xpos = -1;
        public static int form_ypos = -1;
        static private DateTime super_timetag;
        static private DateTime sim_timetag;
        /// <summary>
        /// start_minimised, disable_sim_link and disable_sim_traffic mirror the three check boxes
        /// and are stored as consecutive booleans in the settings file.
        /// </summary>
        static private bool start_minimised = false;
        static private bool disable_sim_link = false;
        public static bool disable_sim_traffic = false;
        /// <summary>
        /// device_link and sim_link record what the status boxes currently show, so Supervisor
        /// repaints a box only when the state flips rather than every tick.
        /// </summary>
        static private bool device_link = false;
        static private bool sim_link = false;
        /// <summary>
        /// The single SimConnect client, null when not connected; SIM_Disconnect and
        /// simconnect_OnRecvQuit reset it so a later Supervisor tick can open a new one.
        /// </summary>
        static SimConnect simconnect = null;
        public static bool sim_active = true;
        public static bool sim_paused = false;
        public static bool sim_connected = false;
        public static bool sim_initialised = false;
        /// <summary>
        /// Set, along with the three family flags, from the loaded aircraft folder path in
        /// simconnect_OnRecvSystemState; stays UNKNOWN_TYPE until the first aircraft path reply.
        /// </summary>
        public static byte sim_aircraft_type = UNKNOWN_TYPE;
        public static bool sim_737MAX_aircraft = false;
        public static bool sim_pmdg_aircraft = false;
        public static bool sim_ifly_aircraft = false;
        public static String sim_aircraft_path = "";
        public static String sim_aircraft_name = "";
        /// <summary>
        /// Raised each time the loaded aircraft folder name changes; Supervisor compares it with
        /// old_sim_aircraft_count.
        /// </summary>
        public static uint sim_aircraft_count = 0;
        /// <summary>
        /// SimConnect posts this window message to the form handle whenever data is waiting, and
        /// DefWndProc must test for the same number; it is two above the Windows WM_USER base of
        /// 0x0400.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402; // 1026
        private static uint old_sim_aircraft_count = 0;
        /// <summary>
        /// Set true after each user-aircraft position reply.
        /// </summary>
        public static bool sim_data_updated = false;
        /// <summary>
        /// Both start at 999, outside the valid ±90 and ±180 degree ranges, until the first
        /// MSFS_UPDATE reply overwrites them.
        /// </summary>
        public static double sim_latitude = 999.0;
        public static double sim_longitude = 999.0;
        public static double sim_altitude = 0.0;
        /// <summary>
        /// Height above the ground in feet, worked out as altitude minus ground altitude, not the
        /// terrain height itself.
        /// </summary>
        public static double sim_elevation = 0.0;
        public static bool sim_on_ground = true;
        public static float sim_ground_speed = 0;
        public static float sim_vertical_speed = 0;
        public static float sim_heading = 0;
        /// <summary>
        /// True once Enable_Traffic_Reporting has added its definitions and requests on the current
        /// connection; SIM_Disconnect clears it so a new connection sets them up again.
        /// </summary>
        public static bool sim_traffic_reporting = false;
        /// <summary>
        /// Object ID of the user's own aircraft, learned from the TRAFFIC_REQUEST_USER reply and
        /// used to keep that aircraft out of the traffic store.
        /// </summary>
        public static uint sim_user_aircraft_id = 0;

        /// <summary>
        /// Values held in sim_aircraft_type; each of the three known types is chosen by a substring
        /// found in the aircraft path.
        /// </summary>
        public const byte UNKNOWN_TYPE = 0x00;
        public const byte PMDG_737_TYPE = 0x01;
        public const byte PMDG_777_TYPE = 0x02;
        public const byte IFLY_737MAX_TYPE = 0x03;
        public OpusForm()
            {
            InitializeComponent();
            }
        private void OpusForm_Load(object sender, EventArgs e)
            {
            initialising = true;
            // Another running process with this name means a copy is already open, so this one
            // closes before it sets opusform, starts the timer or reads the settings file.
            if (System.Diagnostics.Process.GetProcessesByName("OPUSSIMLINK").Length > 1) { Close(); return; }

            opusform = this;
            // Defaults are set before Load_PUP, so values read from the file by
            // GPSOutput.Load_Data override them, and a missing or unreadable file leaves the
            // defaults in place.
            GPSOutput.Set_Defaults();
            FSTrafficData.Initialise();

            // The folder has to be known before Load_PUP opens the settings file inside it;
            // PositionForm then uses the form_xpos and form_ypos just loaded.
            Find_OpusFSI_Path();
            Load_PUP();
            OPUS.OpusUtil.PositionForm(this, ref form_xpos, ref form_ypos);

            version_text = "Version " + String.Format("{0:F2}", VERSION) + " - " + RELEASED + " ";
            Caption_TextBox.Text = "Opus SimLink : " + version_text;
            Close_Button.Focus();

            Display_Spy_Welcome();

            // Item order must match the GPSOutput.GPSMode values, because SelectedIndex is cast
            // straight to that enum and back in Get_GPS_Options and Set_GPS_Options.
            GPS_Mode_ComboBox.Items.Add(" GPS Output Disabled");
            GPS_Mode_ComboBox.Items.Add(" BASIC SIM + Traffic Data");
            GPS_Mode_ComboBox.Items.Add(" GDL90 GPS + Traffic Data");
            GPS_Mode_ComboBox.Items.Add(" NMEA GPS Data via VSP");

            Set_GPS_Options();

            // The timer is created last, so Supervisor never runs before opusform, the settings
            // and the controls are ready; a WinForms timer ticks on the UI thread, here every 500
            // ms.
            super_timetag = DateTime.Now;
            super_busy = false;
            super_timer = new System.Windows.Forms.Timer();
            super_timer.Tick += new EventHandler(Supervisor);
            super_timer.Interval = 500;
            super_timer.Start();
            if (FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.INFO, "Opus SimLink Program : Supervisor Initialised");

            // Cleared only after all controls are filled, so from now on user edits reach the
            // change handlers.
            initialising = false;
            }
        private void OpusForm_FormClosing(object sender, FormClosingEventArgs e)
            {
            // The timer is stopped before settings are read and saved so Supervisor does not run
            // against the form while it closes. A second copy closes before it has a timer or
            // settings, and leaves the first copy's settings file alone.
            if (super_timer == null) return;
            super_timer.Stop();

            Get_GPS_Options();

            Save_PUP();
            }
        private void OpusForm_Move(object sender, EventArgs e)
            {
            // A minimised window reports a far off-screen location, so only normal positions are
            // kept for saving.
            if (this.WindowState != FormWindowState.Minimized)
                {
                form_xpos = this.Location.X;
                form_ypos = this.Location.Y;
                }
            }
        private void OpusForm_MouseDown(object sender, MouseEventArgs e)
            {
            dragging = true;
            dragCursorPoint = Cursor.Position;
            dragFormPoint = this.Location;
            }
        private void OpusForm_MouseMove(object sender, MouseEventArgs e)
            {
            if (dragging)
                {
                // Example: mouse-down with the cursor at (100,100) and the form at (50,50); the
                // cursor moves to (130,90), diff is (30,-10), so the form moves to (80,40).
                Point diff = Point.Subtract(Cursor.Position, new Size(dragCursorPoint));
                this.Location = Point.Add(dragFormPoint, new Size(diff));
                }
            }
        private void OpusForm_MouseUp(object sender, MouseEventArgs e)
            {
            dragging = false;
            }
        private void GPS_Mode_ComboBox_SelectedIndexChanged(object sender, EventArgs e)
            {
            if (initialising) return;
            // The timer is stopped and any running tick allowed to finish before GPS output is
            // torn down, so Supervisor cannot call GPSOutput.Scan while the mode is half changed.
            Pause_Supervisor();
            bool was_active = GPSOutput.Is_Active();
            GPSOutput.Terminate();
            // Save_Mode runs while gps_mode still holds the old mode and Restore_Mode runs after
            // the new one is set; the text boxes are then refreshed from GPSOutput.
            GPSOutput.Save_Mode();
            GPSOutput.gps_mode = (GPSOutput.GPSMode)GPS_Mode_ComboBox.SelectedIndex;
            GPSOutput.Restore_Mode();
            Set_GPS_Options();
            // Output is restarted only if it was running before the change.
            if (was_active) GPSOutput.Initialise();
            Resume_Supervisor();
            }
        private void Disable_Sim_CheckBox_CheckedChanged(object sender, EventArgs e)
            {
            if (initialising) return;
            // The flag is read by the next Supervisor tick, which disconnects if the link is now
            // disabled or starts connecting if it was enabled.
            disable_sim_link = Disable_Sim_CheckBox.Checked;
            if(FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.CONFIG, "Microsoft Simulator Link : " + (!disable_sim_link ? "Enabled" : "Disabled"), "", "");
            }
        private void Disable_Traffic_CheckBox_CheckedChanged(object sender, EventArgs e)
            {
            if (initialising) return;
            // Supervisor tests this before calling Enable_Traffic_Reporting, so it takes effect
            // the next time reporting would be enabled.
            disable_sim_traffic = Disable_Traffic_CheckBox.Checked;
            if (FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.CONFIG, "Microsoft Simulator Traffic : " + (!disable_sim_traffic ? "Enabled" : "Disabled"), "", "");
            }
        private void Minimise_Button_Click(object sender, EventArgs e)
            {
            WindowState = FormWindowState.Minimized;
            }
        private void Close_Button_Click(object sender, EventArgs e)
            {
            Close();
            }
        private void Spy_Button_Click(object sender, EventArgs e)
            {
            FSSystem.Toggle_Spy();
            // Display_Spy_Welcome writes only when monitoring is on after the toggle, so opening
            // the spy window shows the link state and version while closing it writes nothing.
            Display_Spy_Welcome();
            }
        private void Display_Spy_Welcome()
            {
            if (FSSystem.Monitoring)
                {
                FSSystem.Show_Spy_Msg(MonitorDlg.Type.CONFIG, "Microsoft Simulator Link : " + (!disable_sim_link ? "Enabled" : "Disabled"), "", "");
                FSSystem.Show_Spy_Msg(MonitorDlg.Type.INFO,   "Opus SimLink Program : " + version_text);
                }
            }
        private void Set_Defaults_Button_Click(object sender, EventArgs e)
            {
            Pause_Supervisor();
            GPSOutput.Terminate();
            // gps_mode is taken from the combo box before GPSOutput.Set_Defaults runs, and
            // Set_GPS_Options then shows whatever GPSOutput holds; output is not reinitialised
            // here.
            GPSOutput.gps_mode = (GPSOutput.GPSMode)GPS_Mode_ComboBox.SelectedIndex;
            GPSOutput.Set_Defaults();
            Set_GPS_Options();
            Resume_Supervisor();
            }
        /// <summary>
        /// Copies the GPS controls into GPSOutput; called from FormClosing so that Save_PUP writes
        /// what the user last typed, even when no mode change happened.
        /// </summary>
        private void Get_GPS_Options()
            {
            GPSOutput.gps_mode = (GPSOutput.GPSMode)GPS_Mode_ComboBox.SelectedIndex;
            GPSOutput.gps_ip_address = GPS_IP_Address_TextBox.Text;
            GPSOutput.gps_portno_in = FSSystem.ConvertToUshort(GPS_Input_Port_TextBox.Text, 0);
            GPSOutput.gps_portno_out = FSSystem.ConvertToUshort(GPS_Output_Port_TextBox.Text, 0);
            }
        /// <summary>
        /// Reverse of Get_GPS_Options; assigning SelectedIndex raises SelectedIndexChanged when the
        /// index differs, and that handler returns early while initialising is true.
        /// </summary>
        private void Set_GPS_Options()
            {
            GPS_Mode_ComboBox.SelectedIndex = (int)GPSOutput.gps_mode;
            GPS_IP_Address_TextBox.Text = GPSOutput.gps_ip_address;
            GPS_Input_Port_TextBox.Text = GPSOutput.gps_portno_in.ToString();
            GPS_Output_Port_TextBox.Text = GPSOutput.gps_portno_out.ToString();
            }
        /// <summary>
        /// Reads the settings file field by field in the order Save_PUP writes it, using it only
        /// when the first byte is 254. A missing file or a failed read is swallowed, and fields
        /// read before the failure keep their new values while the rest keep their defaults.
        /// </summary>
        private void Load_PUP()
            {
            FileStream stream = null;
            bool was_spying = false;

            try
                {
                stream = new FileStream(OpusFSI_Path + "\\OPUSSIMLINK.DAT", FileMode.Open, FileAccess.Read, FileShare.Read);
                BinaryReader reader = null;
                try
                    {
                    reader = new BinaryReader(stream);
                    byte code = reader.ReadByte();
                    if (code == 254)
                        {
                        float saved_version = reader.ReadSingle();
                        form_xpos = reader.ReadInt32();
                        form_ypos = reader.ReadInt32();
                        start_minimised = reader.ReadBoolean();
                        disable_sim_link = reader.ReadBoolean();
                        disable_sim_traffic = reader.ReadBoolean();
                        FSSystem.Spy_Client_Width = reader.ReadInt32();
                        FSSystem.Spy_Client_Height = reader.ReadInt32();
                        FSSystem.Spy_Form_Xpos = reader.ReadInt32();
                        FSSystem.Spy_Form_Ypos = reader.ReadInt32();
                        FSSystem.Spy_Opacity = reader.ReadByte();
                        FSSystem.Spy_Topmost = reader.ReadBoolean();
                        string savedName = reader.ReadString();
                        float savedSize = reader.ReadSingle();
                        // A font is built only from a non-empty name and a size from 8 to 72
                        // points; otherwise FSSystem.Spy_Font keeps its current value.
                        if (savedName.Length > 0 && savedSize >= 8f && savedSize <= 72f)
                            FSSystem.Spy_Font = new Font(savedName, savedSize);
                        FSSystem.Spy_Hide_Data = reader.ReadBoolean();
                        FSSystem.Spy_Hide_Detail = reader.ReadBoolean();
                        was_spying = reader.ReadBoolean();
                        // PUP3 fields
                        GPSOutput.Load_Data(reader);
                        }
                    }
                catch { }
                if (reader != null) reader.Close();
                }
            catch { }
            if (stream != null) stream.Close();

            // These assignments run while initialising is still true, so the CheckedChanged
            // handlers return without logging.
            Disable_Traffic_CheckBox.Checked = disable_sim_traffic;
            Disable_Sim_CheckBox.Checked = disable_sim_link;
            // The assignment sets the check box from start_minimised and the if tests that value;
            // starting minimised also clears was_spying, so the spy window is not reopened.
            if (Minimised_CheckBox.Checked = start_minimised) { this.WindowState = FormWindowState.Minimized; was_spying = false; }
            // Toggle_Spy is called only when the saved state differs from the current one, so a
            // file saved with the spy open reopens it and nothing changes otherwise.
            if (was_spying != FSSystem.Monitoring) FSSystem.Toggle_Spy();
            }
        /// <summary>
        /// Every write must stay in the same order and type as the reads in Load_PUP, with the 254
        /// marker first; a failure at any step is swallowed and the stream is still closed.
        /// </summary>
        private void Save_PUP()
            {
            FileStream stream = null;
            // The check box is read here rather than on change, so its state at close is what gets
            // saved.
            start_minimised = Minimised_CheckBox.Checked;

            try
                {
                stream = new FileStream(OpusFSI_Path + "\\OPUSSIMLINK.DAT", FileMode.Create, FileAccess.Write, FileShare.Read);
                BinaryWriter writer = null;
                try
                    {
                    writer = new BinaryWriter(stream);
                    writer.Write((byte)254);
                    writer.Write(VERSION);
                    writer.Write(form_xpos);
                    writer.Write(form_ypos);
                    writer.Write(start_minimised);
                    writer.Write(disable_sim_link);
                    writer.Write(disable_sim_traffic);
                    writer.Write(FSSystem.Spy_Client_Width);
                    writer.Write(FSSystem.Spy_Client_Height);
                    writer.Write(FSSystem.Spy_Form_Xpos);
                    writer.Write(FSSystem.Spy_Form_Ypos);
                    writer.Write(FSSystem.Spy_Opacity);
                    writer.Write(FSSystem.Spy_Topmost);
                    // Name and size are stored as a length-prefixed string and a float, the pair
                    // Load_PUP checks before it rebuilds the font.
                    writer.Write(FSSystem.Spy_Font.Name);
                    writer.Write(FSSystem.Spy_Font.Size);
                    writer.Write(FSSystem.Spy_Hide_Data);
                    writer.Write(FSSystem.Spy_Hide_Detail);
                    writer.Write(FSSystem.Monitoring);
                    // PUP3 fields
                    GPSOutput.Save_Data(writer);
                    }
                catch { }
                if (writer != null) writer.Close();
                }
            catch { }
            if (stream != null) stream.Close();
            }
        /// <summary>
        /// Returns true with OpusFSI_Path set to the first candidate folder holding
        /// OPUSSIMLINK.EXE. It tries the assembly's own folder, then the executable's drive, then
        /// drives c, d and e, then the rest of a to z. If none match it falls back to drive c and
        /// returns false.
        /// </summary>
        private bool Find_OpusFSI_Path()
            {
            String dir_path = typeof(OpusForm).Assembly.Location;
            // Upper-casing makes the comparison and the substring search case-insensitive, and
            // OpusFSI_Path keeps the upper-case form when this folder is chosen.
            dir_path = Path.GetDirectoryName(dir_path).ToUpper();
            // The one folder named in the literal is left out of this first test, even though it
            // contains the searched name.
            if (dir_path != "C:\\OPUSMSFS24_DEV")
                if (FSSystem.FindSubString("OPUSMSFS24", dir_path) >= 0)
                    {
                    OpusFSI_Path = dir_path;
                    if (Validate_OpusFSI_Path()) return true;
                    }

            dir_path = Path.GetDirectoryName(Application.ExecutablePath);
            String dir_suffix = ":\\OpusMSFS24";
            // Example: an executable under F:\Tools gives drive F and the candidate F plus
            // dir_suffix; a path whose second character is not a colon skips this step.
            char drive = dir_path[0];
            if (dir_path[1] == ':')
                {
                if ((drive >= 'a' && drive <= 'z') || (drive >= 'A' && drive <= 'Z'))
                    {
                    OpusFSI_Path = drive + dir_suffix;
                    if (Validate_OpusFSI_Path()) return true;
                    }
                }
            OpusFSI_Path = "c" + dir_suffix; if (Validate_OpusFSI_Path()) return true;
            OpusFSI_Path = "d" + dir_suffix; if (Validate_OpusFSI_Path()) return true;
            OpusFSI_Path = "e" + dir_suffix; if (Validate_OpusFSI_Path()) return true;
            // Drives c, d and e were tried already, so the loop skips them; Windows matches drive
            // letters without regard to case.
            for (drive = 'a'; drive <= 'z'; drive++)
                if (drive != 'c' && drive != 'd' && drive != 'e')
                    {
                    OpusFSI_Path = drive + dir_suffix;
                    if (Validate_OpusFSI_Path()) return true;
                    }
            OpusFSI_Path = "c" + dir_suffix;

            return false;
            }
        private bool Validate_OpusFSI_Path()
            {
            // Any exception from File.Exists is treated as a miss.
            try { if (File.Exists(OpusFSI_Path + "\\OPUSSIMLINK.EXE")) return true; }
            catch { }
            return false;
            }
        /// <summary>
        /// Stops further ticks, then waits for a tick already inside Supervisor to clear
        /// super_busy; each call is paired with Resume_Supervisor.
        /// </summary>
        private void Pause_Supervisor()
            {
            super_timer.Stop();
            while (super_busy) FSSystem.Sleep(1);
            }
        private void Resume_Supervisor()
            {
            super_timer.Start();
            }
        /// <summary>
        /// One pass of the link state machine, with super_busy keeping passes from overlapping:
        /// connect, then initialise, then watch the aircraft count. When the link is disabled it
        /// drops the connection and GPS output instead.
        /// </summary>
        private void Supervisor(object obj, EventArgs ea)
            {
            if (super_busy) return;
            super_busy = true;
            if (!disable_sim_link)
                {
                if (!sim_connected)
                    {
                    // Attempts are gated by FSSystem.Secout on sim_timetag with 15; a failed
                    // connect or initialise resets sim_timetag to now, so the next try is gated
                    // from that moment.
                    if (FSSystem.Secout(sim_timetag, 15))
                        {
                        // A successful connect goes straight on to initialise in the same tick;
                        // SIM_Initialise sets sim_initialised itself.
                        if (!SIM_Connect()) sim_timetag = DateTime.Now;
                        else
                            if (!SIM_Initialise()) sim_timetag = DateTime.Now;
                        FSSystem.Sleep(1);
                        }
                    }
                else if (!sim_initialised)
                    {
                    // Reached when connected but not initialised; the result is stored directly
                    // into sim_initialised.
                    if (FSSystem.Secout(sim_timetag, 15))
                        { if (!(sim_initialised = SIM_Initialise())) sim_timetag = DateTime.Now; FSSystem.Sleep(1); }
                    }
                else if (old_sim_aircraft_count != sim_aircraft_count)
                    { old_sim_aircraft_count = sim_aircraft_count; }
                }
            else
                {
                // GPS output is ended together with the link.
                if (sim_connected)
                    { SIM_Disconnect(); GPSOutput.Terminate(); };
                }

            // Both flags are needed, since the data and traffic definitions exist only after
            // SIM_Initialise has run on this connection.
            if (sim_connected && sim_initialised)
                {
                if (!sim_link)
                    {
                    Sim_TextBox.BackColor = Color.DarkGreen;
                    Sim_TextBox.Text = "Simulator Connected";
                    sim_link = true;
                    }
                // Tried on every tick while sim_traffic_reporting stays false and traffic is not
                // disabled, so a failed setup is retried on the next tick.
                if (!disable_sim_traffic && !sim_traffic_reporting) Enable_Traffic_Reporting();
                // GPSOutput.Scan runs once per tick, and only while the link is up.
                GPSOutput.Scan();
                }
            else
                {
                if (sim_link)
                    {
                    Sim_TextBox.BackColor = Color.DarkRed;
                    Sim_TextBox.Text = "Simulator Not Connected";
                    sim_link = false;
                    }
                }
            // Device status comes only from GPSOutput.initialised and GPSOutput.port_open,
            // whatever the state of the simulator link.
            if (GPSOutput.initialised && GPSOutput.port_open)
                {
                if (!device_link)
                    {
                    Device_TextBox.BackColor = Color.DarkGreen;
                    Device_TextBox.Text = "Device Connected";
                    device_link = true;
                    }
                }
            else
                {
                if (device_link)
                    {
                    Device_TextBox.BackColor = Color.DarkRed;
                    Device_TextBox.Text = "Device Not Connected";
                    device_link = false;
                    }
                }
            super_busy = false;
            }
        // Sim connection definitions
        static private MSFS_Struct msfs;
        /// <summary>
        /// These enums are passed to SimConnect as numeric IDs and replies are matched back by
        /// comparing dwRequestID or uEventID to them, so reordering members changes the IDs.
        /// </summary>
        enum DEFINITIONS : uint { MSFS_Struct, TRAFFIC_AIR_REQUEST, TRAFFIC_AIR_UPDATE }
        /// <summary>
        /// DATA_REQUESTS counts from 0, giving TRAFFIC_REQUEST_UPDATE the value 8, which must stay
        /// last: per-object update requests use 8 plus the object ID, and any request ID above 8 is
        /// read as one of them. For example object 25 is requested as ID 33.
        /// </summary>
        enum DATA_REQUESTS : uint { SIM_VERSION, SYSTEM_STATE, DATA_UPDATE, AIR_PATH, MSFS_UPDATE, TRAFFIC_REQUEST_USER, TRAFFIC_REQUEST_AIRCRAFT, TRAFFIC_REQUEST_ROTORCRAFT, TRAFFIC_REQUEST_UPDATE }
        enum EVENTS : uint { SIMSTART, SIMSTOP, PAUSED, UNPAUSED, OBJECT_ADDED, OBJECT_REMOVED }
        /// <summary>
        /// Field order and types must match the eight AddToDataDefinition calls in SIM_Initialise,
        /// with Pack = 1 so no padding sits between the 32-bit and 64-bit fields; the reply is
        /// marshalled into it in that order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct MSFS_Struct  // network
            {
            public double latitude;
            public double longitude;
            public double altitude;
            public double ground_altitude;
            public int   sim_on_ground;
            public float ground_speed;
            public float vertical_speed;
            public float heading;
            };
        /// <summary>
        /// Matches the TRAFFIC_AIR_REQUEST definition: four doubles, three floats, then a
        /// 32-character ATC ID that pairs with the STRING32 field; elevation receives Ground
        /// Altitude, not height above ground.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct TfcReqStruct  // network
            {
            public double latitude;
            public double longitude;
            public double altitude;
            public double elevation;
            public float heading;
            public float ground_speed;
            public float vertical_speed;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string atc_id;
            }
        /// <summary>
        /// Same as TfcReqStruct without the ATC ID, for the TRAFFIC_AIR_UPDATE definition used by
        /// the periodic per-object requests.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] struct TfcUpdStruct  // network
            {
            public double latitude;
            public double longitude;
            public double altitude;
            public double elevation;
            public float heading;
            public float ground_speed;
            public float vertical_speed;
            }
        /// <summary>
        /// SimConnect signals queued data by posting WM_USER_SIMCONNECT; ReceiveMessage then raises
        /// the registered handlers on this UI thread, so every sim callback runs here and an
        /// exception from one is only logged. Other messages go to the base handler.
        /// </summary>
        protected override void DefWndProc(ref Message m)
            {
            if(m.Msg == WM_USER_SIMCONNECT)
                {
                try
                    {
                    if (simconnect != null) simconnect.ReceiveMessage();
                    }
                catch (Exception ex)
                    {
                    if (FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "SimConnect DefWndProc Exception: " + ex.Message, "", "");
                    }
                }
            else
                {
                base.DefWndProc(ref m);
                }
            }
        /// <summary>
        /// Opening the client throws COMException when no simulator can be reached. On success only
        /// sim_connected is set, and SIM_Initialise must still run before data flows. opusform must
        /// already be set, since its handle is where messages are posted.
        /// </summary>
        public static bool SIM_Connect()
            {
            if (FSSystem.Monitoring)
                FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Connecting to the Simulator...", "", "");
            try
                {
                FSSystem.Sleep(1);
                simconnect = new SimConnect("Managed Data Request", OpusForm.opusform.Handle, WM_USER_SIMCONNECT, null, 0);
                if(FSSystem.Monitoring)
                    {
                    FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Link established with Simulator", "", "");
                    FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Please check simulator not paused", "", "");
                    }
                FSSystem.Sleep(1);
                sim_connected = true;
                }
            catch (COMException ex)
                {
                if (FSSystem.Monitoring)
                    FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Failed to establish link with Simulator", "Simulator May Not Be Active", ex.Message);
                sim_connected = false;
                }
            FSSystem.Sleep(1);
            return sim_connected;
            }
        /// <summary>
        /// Clears every link flag before disposing, so callers see a disconnected state even if
        /// Dispose throws; when simconnect is already null it does nothing more.
        /// </summary>
        static private void SIM_Disconnect()
            {
            sim_active = false;
            sim_paused = false;
            sim_connected = false;
            sim_initialised = false;
            sim_traffic_reporting = false;
            if (simconnect != null)
                {
                try {simconnect.Dispose();}
                catch { }
                simconnect = null;
                if(FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Link with Simulator Disconnected", "", "");
                }
            }
        /// <summary>
        /// Registers event handlers, subscribes to start, stop and pause events, asks once for the
        /// loaded aircraft path and the running state, then defines and requests the user aircraft
        /// block. Expects simconnect to be non-null, as it is straight after a successful
        /// SIM_Connect.
        /// </summary>
        public static bool SIM_Initialise()
            {
            if (FSSystem.Monitoring)
                FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Initialising Link with Simulator...", "", "");
            try
                {
                simconnect.OnRecvQuit += new SimConnect.RecvQuitEventHandler(simconnect_OnRecvQuit);
                simconnect.OnRecvEvent += new SimConnect.RecvEventEventHandler(simconnect_OnRecvEvent);
                simconnect.OnRecvException += new SimConnect.RecvExceptionEventHandler(simconnect_OnRecvException);
                simconnect.OnRecvSystemState += new SimConnect.RecvSystemStateEventHandler(simconnect_OnRecvSystemState);

                simconnect.SubscribeToSystemEvent(EVENTS.SIMSTART, "SimStart");
                simconnect.SubscribeToSystemEvent(EVENTS.SIMSTOP, "SimStop");
                simconnect.SubscribeToSystemEvent(EVENTS.PAUSED, "Paused");
                simconnect.SubscribeToSystemEvent(EVENTS.UNPAUSED, "Unpaused");

                // Replies to these two requests arrive in simconnect_OnRecvSystemState and are
                // told apart by request ID.
                simconnect.RequestSystemState(DATA_REQUESTS.AIR_PATH, "AircraftLoaded");
                simconnect.RequestSystemState(DATA_REQUESTS.SYSTEM_STATE, "Sim");

                // Each field added here fills the next slot of MSFS_Struct, so these calls must
                // stay in the struct's field order.
                simconnect.AddToDataDefinition(DEFINITIONS.MSFS_Struct, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MSFS_Struct, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MSFS_Struct, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MSFS_Struct, "Ground Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MSFS_Struct, "Sim On Ground", "number", SIMCONNECT_DATATYPE.INT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MSFS_Struct, "Ground Velocity", "knots", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MSFS_Struct, "Vertical Speed", "number", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.MSFS_Struct, "Plane Heading Degrees True", "degrees", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                simconnect.RegisterDataDefineStruct<MSFS_Struct>(DEFINITIONS.MSFS_Struct);
                // SIM_FRAME with the CHANGED flag sends the block on any frame where a value
                // differs from the last one sent, so a frozen aircraft produces no replies.
                simconnect.RequestDataOnSimObject(DATA_REQUESTS.MSFS_UPDATE, DEFINITIONS.MSFS_Struct, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.SIM_FRAME, Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 0, 0, 0);

                // The handler can be attached after the request because replies are only
                // dispatched later, when DefWndProc calls ReceiveMessage.
                simconnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(simconnect_OnRecvSimobjectData);
                sim_initialised = true;
                }
            catch (COMException ex)
                {
                if(FSSystem.Monitoring)
                    FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Failed to Initialise Link with Simulator", "", ex.Message);
                // The link is dropped so a retry starts on a new connection, without the handlers
                // and definition fields already added.
                SIM_Disconnect();
                sim_initialised = false;
                }
            return sim_initialised;
            }
        /// <summary>
        /// Builds two definitions on the open connection: one with the ATC ID for the first sight
        /// of an object, and one without it for periodic updates. It then asks once for the user
        /// aircraft and for all aircraft and helicopters in range, and subscribes to object add and
        /// remove events. It returns true without repeating the setup when it already ran on this
        /// connection.
        /// </summary>
        public static bool Enable_Traffic_Reporting()
            {
            if (!sim_connected) return false;
            if (sim_traffic_reporting) return true;
            try
                {
                // Field order in this block must match TfcReqStruct, and in the next block
                // TfcUpdStruct; here heading comes before the speeds, unlike in MSFS_Struct.
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_REQUEST, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_REQUEST, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_REQUEST, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_REQUEST, "Ground Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_REQUEST, "Plane Heading Degrees True", "degrees", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_REQUEST, "Ground Velocity", "knots", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_REQUEST, "Vertical Speed", "number", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_REQUEST, "ATC ID", null, SIMCONNECT_DATATYPE.STRING32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_UPDATE, "Plane Latitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_UPDATE, "Plane Longitude", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_UPDATE, "Plane Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_UPDATE, "Ground Altitude", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_UPDATE, "Plane Heading Degrees True", "degrees", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_UPDATE, "Ground Velocity", "knots", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);
                simconnect.AddToDataDefinition(DEFINITIONS.TRAFFIC_AIR_UPDATE, "Vertical Speed", "number", SIMCONNECT_DATATYPE.FLOAT32, 0.0f, SimConnect.SIMCONNECT_UNUSED);

                simconnect.RegisterDataDefineStruct<TfcReqStruct>(DEFINITIONS.TRAFFIC_AIR_REQUEST);
                simconnect.RegisterDataDefineStruct<TfcUpdStruct>(DEFINITIONS.TRAFFIC_AIR_UPDATE);

                simconnect.OnRecvEventObjectAddremove += new SimConnect.RecvEventObjectAddremoveEventHandler(LiveTraffic_OnRecvEventObjectAddremove);
                simconnect.OnRecvSimobjectDataBytype += new SimConnect.RecvSimobjectDataBytypeEventHandler(LiveTraffic_OnRecvSimobjectDataBytype);
                // This is the second handler on OnRecvSimobjectData; each of the two ignores
                // request IDs it does not own, and MSFS_UPDATE is 4, not one of 5, 6, 7 or above
                // 8.
                simconnect.OnRecvSimobjectData += new SimConnect.RecvSimobjectDataEventHandler(LiveTraffic_OnRecvSimobjectData);

                // A radius of 0 with USER returns just the user's aircraft, which sets
                // sim_user_aircraft_id; the two radius requests reply once for each object within
                // 48 km, through LiveTraffic_OnRecvSimobjectDataBytype.
                uint search_radius = 48000; // metres
                simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.TRAFFIC_REQUEST_USER, DEFINITIONS.TRAFFIC_AIR_REQUEST, 0, SIMCONNECT_SIMOBJECT_TYPE.USER);
                simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.TRAFFIC_REQUEST_AIRCRAFT, DEFINITIONS.TRAFFIC_AIR_REQUEST, search_radius, SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
                simconnect.RequestDataOnSimObjectType(DATA_REQUESTS.TRAFFIC_REQUEST_ROTORCRAFT, DEFINITIONS.TRAFFIC_AIR_REQUEST, search_radius, SIMCONNECT_SIMOBJECT_TYPE.HELICOPTER);

                // Objects that appear later are caught by ObjectAdded, which requests their data
                // under the same aircraft and rotorcraft request IDs.
                simconnect.SubscribeToSystemEvent(EVENTS.OBJECT_ADDED, "ObjectAdded");
                simconnect.SubscribeToSystemEvent(EVENTS.OBJECT_REMOVED, "ObjectRemoved");
                sim_traffic_reporting = true;
                }
            catch (COMException ex)
                {
                if (FSSystem.Monitoring)
                    FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Failed to Initialise Traffic with Simulator", "", ex.Message);
                sim_traffic_reporting = false;
                }
            return sim_traffic_reporting;
            }
        /// <summary>
        /// Raised when the simulator closes; clearing the flags and dropping the client lets
        /// Supervisor start a new connection attempt once its Secout gate allows.
        /// </summary>
        static private void simconnect_OnRecvQuit(SimConnect sender, SIMCONNECT_RECV data)
            {
            sim_active = false;
            sim_paused = false;
            sim_connected = false;
            sim_initialised = false;
            SIM_Disconnect();
            simconnect = null;
            }
        static private void simconnect_OnRecvEvent(SimConnect sender, SIMCONNECT_RECV_EVENT recEvent)
            {
            String event_msg = "";
            // Event IDs not listed leave event_msg empty, so nothing is logged for them.
            switch ((EVENTS)recEvent.uEventID)
                {
                case EVENTS.SIMSTART:
                    sim_active = true;
                    sim_paused = false;
                    event_msg = "Sim Start";
                    // A new flight start re-requests the aircraft path, so an aircraft loaded with
                    // it updates the name, count and type flags.
                    simconnect.RequestSystemState(DATA_REQUESTS.AIR_PATH, "AircraftLoaded");
                    break;
                case EVENTS.SIMSTOP:
                    // A stop sets both flags: the sim is marked inactive and paused.
                    sim_active = false;
                    sim_paused = true;
                    event_msg = "Sim Stop";
                    break;
                case EVENTS.PAUSED:
                    sim_paused = true;
                    event_msg = "Sim Paused";
                    break;
                case EVENTS.UNPAUSED:
                    sim_paused = false;
                    event_msg = "Sim Running";
                    break;
                }
            if (FSSystem.Monitoring && event_msg.Length > 0)
                FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Event: " + event_msg, "", "");
            }
        static private void simconnect_OnRecvException(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data)
            {
            uint ex = data.dwException;
            if( FSSystem.Monitoring)
                FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Exception Received From Simulator", "", "Exception: " + ex.ToString());
            }
        static private void simconnect_OnRecvSystemState(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data)
            {
            String event_msg = "";
            // Replies are told apart by the request ID given to RequestSystemState; a Sim state of
            // 0 means inactive and any other value means active.
            if (data.dwRequestID == (uint)DATA_REQUESTS.SYSTEM_STATE)
                {
                if (data.dwInteger == 0)
                    {
                    sim_active = false;
                    event_msg = "Sim Inactive";
                    }
                else
                    {
                    sim_active = true;
                    event_msg = "Sim Active";
                    }
                if (FSSystem.Monitoring && event_msg.Length > 0)
                    FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Event: " + event_msg, "", "");
                }
            else if (data.dwRequestID == (uint)DATA_REQUESTS.AIR_PATH)
                {
                // Only the folder of the loaded aircraft file is kept. Example: a file at
                // A\B\C\D\x.cfg gives the folder A\B\C\D, parts A, B, C and D, and dir_name C, the
                // third part; paths with fewer than three parts use FSSystem.Get_Folder_Name
                // instead.
                sim_aircraft_path = Path.GetDirectoryName(data.szString);
                String[] parts = sim_aircraft_path.Split(Path.DirectorySeparatorChar);
                String dir_name;
                if (parts.Length < 3) dir_name = FSSystem.Get_Folder_Name(sim_aircraft_path);
                else dir_name = parts[2];
                // The count rises only when the folder name differs from the last one, so repeated
                // replies for the same aircraft, such as after each SimStart, don't raise it.
                if (dir_name != sim_aircraft_name)
                    {
                    sim_aircraft_name = dir_name;
                    sim_aircraft_count++;
                    }
                // The three family checks run in order and the first match wins, setting
                // sim_aircraft_type and resetting the other flags.
                if (FSSystem.FindSubString("PMDG 737", sim_aircraft_path) > 0)
                    {
                    sim_aircraft_type = PMDG_737_TYPE;
                    sim_737MAX_aircraft = false;
                    sim_pmdg_aircraft = true;
                    sim_ifly_aircraft = false;
                    }
                else if (FSSystem.FindSubString("PMDG 777", sim_aircraft_path) > 0)
                    {
                    sim_aircraft_type = PMDG_777_TYPE;
                    sim_737MAX_aircraft = false;
                    sim_pmdg_aircraft = true;
                    sim_ifly_aircraft = false;
                    }
                else if (FSSystem.FindSubString("iFly 737", sim_aircraft_path) > 0)
                    {
                    sim_aircraft_type = IFLY_737MAX_TYPE;
                    sim_737MAX_aircraft = true;
                    sim_pmdg_aircraft = false;
                    sim_ifly_aircraft = true;
                    }
                else
                    {
                    // With no family match the type is unknown, yet sim_737MAX_aircraft can still
                    // be set when two other substrings both appear in the path.
                    sim_aircraft_type = UNKNOWN_TYPE;
                    sim_737MAX_aircraft = false;
                    sim_pmdg_aircraft = false;
                    sim_ifly_aircraft = false;
                    if (FSSystem.FindSubString("737", sim_aircraft_path) > 0 && FSSystem.FindSubString("MAX", sim_aircraft_path) > 0)
                        sim_737MAX_aircraft = true;
                    }
                event_msg = "Air Folder = " + sim_aircraft_name;
                if (FSSystem.Monitoring && event_msg.Length > 0)
                    FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Event: " + event_msg, "", "");
                }
            }
        static void simconnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
            {
            // Handles only MSFS_UPDATE replies; other request IDs on this event belong to
            // LiveTraffic_OnRecvSimobjectData, which is attached to the same event.
            try
                {
                if (data.dwRequestID == (uint)DATA_REQUESTS.MSFS_UPDATE)
                    {
                    // dwData[0] holds the whole block as the struct registered with
                    // RegisterDataDefineStruct.
                    msfs = (MSFS_Struct)data.dwData[0];
                    sim_latitude = msfs.latitude;
                    sim_longitude = msfs.longitude;
                    sim_altitude = msfs.altitude;
                    sim_elevation = sim_altitude - msfs.ground_altitude;
                    sim_on_ground = msfs.sim_on_ground != 0;
                    // Example: an altitude of 1800 ft over ground at 1200 ft gives sim_elevation
                    // 600, which is above 500, so sim_on_ground is forced false whatever the sim
                    // reports.
                    if (sim_elevation > 500.0) sim_on_ground = false;
                    sim_ground_speed = msfs.ground_speed;
                    sim_vertical_speed = msfs.vertical_speed;
                    sim_heading = msfs.heading;
                    sim_data_updated = true;
                    }
                }
            catch (COMException ex)
                {
                if (FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "OnRecvSimobjectData Error", "", ex.Message);
                }
            }
        // Traffic data callbacks
        private static void LiveTraffic_OnRecvEventObjectAddremove(SimConnect sender, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE recEvent)
            {
            // The object type sits in the 32-bit word right after dwData in the event record and
            // is read through a pointer, which needs the project built with unsafe code allowed.
            unsafe
                {
                uint eObjType = 0;
                fixed (uint* ptr = &recEvent.dwData) eObjType = *(ptr + 1);

                String event_msg = "";
                switch (recEvent.uEventID)
                    {
                    case (uint)EVENTS.OBJECT_ADDED:
                        // Aircraft and helicopters are handled, matching the two request IDs used
                        // here. All other object types are ignored.
                        if (eObjType == (uint)SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT)
                            {
                            event_msg = "Traffic Added, Aircraft ID " + recEvent.dwData.ToString();
                            // This one-shot request reuses TRAFFIC_REQUEST_AIRCRAFT, so the reply
                            // goes through the aircraft branch of LiveTraffic_OnRecvSimobjectData,
                            // which stores the object and starts its periodic updates.
                            try { simconnect.RequestDataOnSimObject(DATA_REQUESTS.TRAFFIC_REQUEST_AIRCRAFT, DEFINITIONS.TRAFFIC_AIR_REQUEST, recEvent.dwData, SIMCONNECT_PERIOD.ONCE, 0, 0, 0, 0); }
                            catch (COMException ex) { if (FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Failed to Request Traffic Aircraft Data", "", ex.Message); }
                            }
                        else if (eObjType == (uint)SIMCONNECT_SIMOBJECT_TYPE.HELICOPTER)
                            {
                            event_msg = "Traffic Added, Rotorcraft ID " + recEvent.dwData.ToString();
                            // Same path as the aircraft case, but tagged with the rotorcraft
                            // request ID so the stored entry gets is_rotor set.
                            try { simconnect.RequestDataOnSimObject(DATA_REQUESTS.TRAFFIC_REQUEST_ROTORCRAFT, DEFINITIONS.TRAFFIC_AIR_REQUEST, recEvent.dwData, SIMCONNECT_PERIOD.ONCE, 0, 0, 0, 0); }
                            catch (COMException ex) { if (FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Failed to Request Traffic Rotorcraft Data", "", ex.Message); }
                            }
                        break;
                    case (uint)EVENTS.OBJECT_REMOVED:
                        if (eObjType == (uint)SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT || eObjType == (uint)SIMCONNECT_SIMOBJECT_TYPE.HELICOPTER)
                            {
                            // FSTrafficData.Remove is keyed on the object ID, and the message
                            // reports nTraffic as read after the removal.
                            FSTrafficData.Remove(recEvent.dwData);
                            event_msg = "Traffic Removed, ID " + recEvent.dwData.ToString() + " Total " + FSTrafficData.nTraffic.ToString();
                            }
                        break;
                    }
                // Traffic events reach the spy window only when test_flag is also set.
                if (FSSystem.Monitoring && test_flag && event_msg.Length > 0) FSSystem.Show_Spy_Msg(MonitorDlg.Type.DATA, "Event: " + event_msg, "", "");
                }
            }
        /// <summary>
        /// Handles the one-time replies to the by-type requests made in Enable_Traffic_Reporting:
        /// the user reply records sim_user_aircraft_id, and every other aircraft or helicopter is
        /// stored and given a periodic update request.
        /// </summary>
        private static void LiveTraffic_OnRecvSimobjectDataBytype(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data)
            {
            String event_msg = "";
            if (data.dwRequestID == (uint)DATA_REQUESTS.TRAFFIC_REQUEST_USER)
                {
                sim_user_aircraft_id = data.dwObjectID;
                event_msg = "User Aircraft ID = " + sim_user_aircraft_id.ToString();
                }
            else if (data.dwRequestID == (uint)DATA_REQUESTS.TRAFFIC_REQUEST_AIRCRAFT || data.dwRequestID == (uint)DATA_REQUESTS.TRAFFIC_REQUEST_ROTORCRAFT)
                {
                // Object ID 0 and the user's aircraft, as recorded so far in sim_user_aircraft_id,
                // are skipped.
                if (data.dwObjectID > 0 && data.dwObjectID != sim_user_aircraft_id)
                    {
                    TfcReqStruct resp = (TfcReqStruct)data.dwData[0];
                    FSTrafficData.TrafficData update = new FSTrafficData.TrafficData();
                    // is_rotor comes from which of the two request IDs brought the reply.
                    update.is_rotor = (data.dwRequestID == (uint)DATA_REQUESTS.TRAFFIC_REQUEST_ROTORCRAFT);
                    update.ID = data.dwObjectID;
                    update.latitude = resp.latitude;
                    update.longitude = resp.longitude;
                    update.altitude = resp.altitude;
                    update.elevation = resp.elevation;
                    update.heading = resp.heading;
                    update.vspeed = resp.vertical_speed;
                    update.gspeed = resp.ground_speed;
                    update.atc_id = resp.atc_id;
                    update.gspeed = 0.0f; update.elevation = 0.0; // NO BIG Deal
                    FSTrafficData.Add(update);
                    // The log text uses the raw reply values, so it shows ground speed and
                    // elevation even though the stored entry has them zeroed.
                    event_msg = "ID " + data.dwObjectID.ToString() +
                                " Alt " + resp.altitude.ToString("F0") + "'" +
                                " Elev " + resp.elevation.ToString("F0") + "'" +
                                " Hdg " + ((int)resp.heading).ToString("D3") +
                                " vSpeed " + resp.vertical_speed.ToString("F0") + " fps" +
                                " GSpeed " + resp.ground_speed.ToString("F0") + " kts" +
                                " Total " + FSTrafficData.nTraffic.ToString();
                    // Asks for TRAFFIC_AIR_UPDATE data on this object under request ID 8 plus its
                    // object ID, on a per-second period with the CHANGED flag, so values come only
                    // when they differ. Example: object 40 uses request ID 48, and its replies
                    // reach the update branch of LiveTraffic_OnRecvSimobjectData.
                    try { simconnect.RequestDataOnSimObject(DATA_REQUESTS.TRAFFIC_REQUEST_UPDATE + data.dwObjectID, DEFINITIONS.TRAFFIC_AIR_UPDATE, data.dwObjectID, SIMCONNECT_PERIOD.SECOND, Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 2, 1, 0); }
                    catch (COMException ex) { if (FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Failed to Request Traffic Object Data", "", ex.Message); }
                    }
                }
            if (FSSystem.Monitoring && test_flag && event_msg.Length > 0) FSSystem.Show_Spy_Msg(MonitorDlg.Type.DATA, "Traffic DataBytype : " + event_msg, "", "");
            }
        /// <summary>
        /// Takes every traffic reply that is not by type: user and one-shot aircraft or rotorcraft
        /// replies follow the same steps as LiveTraffic_OnRecvSimobjectDataBytype, and replies with
        /// request IDs above 8 are periodic updates.
        /// </summary>
        private static void LiveTraffic_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
            {
            String event_msg = "";
            if (data.dwRequestID == (uint)DATA_REQUESTS.TRAFFIC_REQUEST_USER)
                {
                sim_user_aircraft_id = data.dwObjectID;
                event_msg = "User Aircraft ID = " + sim_user_aircraft_id.ToString();
                }
            else if (data.dwRequestID == (uint)DATA_REQUESTS.TRAFFIC_REQUEST_AIRCRAFT || data.dwRequestID == (uint)DATA_REQUESTS.TRAFFIC_REQUEST_ROTORCRAFT)
                {
                if (data.dwObjectID > 0 && data.dwObjectID != sim_user_aircraft_id)
                    {
                    TfcReqStruct resp = (TfcReqStruct)data.dwData[0];
                    FSTrafficData.TrafficData update = new FSTrafficData.TrafficData();
                    update.is_rotor = (data.dwRequestID == (uint)DATA_REQUESTS.TRAFFIC_REQUEST_ROTORCRAFT);
                    update.ID = data.dwObjectID;
                    update.latitude = resp.latitude;
                    update.longitude = resp.longitude;
                    update.altitude = resp.altitude;
                    update.elevation = resp.elevation;
                    update.heading = resp.heading;
                    update.vspeed = resp.vertical_speed;
                    update.gspeed = resp.ground_speed;
                    update.atc_id = resp.atc_id;
                    update.gspeed = 0.0f; update.elevation = 0.0; // NO BIG Deal
                    FSTrafficData.Add(update);
                    event_msg = "ID " + data.dwObjectID.ToString() +
                                " Alt " + resp.altitude.ToString("F0") + "'" +
                                " Elev " + resp.elevation.ToString("F0") + "'" +
                                " Hdg " + ((int)resp.heading).ToString("D3") +
                                " vSpeed " + resp.vertical_speed.ToString("F0") + " fps" +
                                " GSpeed " + resp.ground_speed.ToString("F0") + " kts" +
                                " Total " + FSTrafficData.nTraffic.ToString();
                    try { simconnect.RequestDataOnSimObject(DATA_REQUESTS.TRAFFIC_REQUEST_UPDATE + data.dwObjectID, DEFINITIONS.TRAFFIC_AIR_UPDATE, data.dwObjectID, SIMCONNECT_PERIOD.SECOND, Microsoft.FlightSimulator.SimConnect.SIMCONNECT_DATA_REQUEST_FLAG.CHANGED, 2, 1, 0); }
                    catch (COMException ex) { if (FSSystem.Monitoring) FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "Failed to Request Traffic Update", "", ex.Message); }
                    }
                }
            else if (data.dwRequestID > (uint)DATA_REQUESTS.TRAFFIC_REQUEST_UPDATE)
                {
                // Update replies carry TfcUpdStruct, with no ATC ID, and go to
                // FSTrafficData.Update; unlike a first sighting, ground speed and elevation are
                // kept as received and is_rotor is left at its default.
                if (data.dwObjectID > 0 && data.dwObjectID != sim_user_aircraft_id)
                    {
                    TfcUpdStruct resp = (TfcUpdStruct)data.dwData[0];
                    FSTrafficData.TrafficData update = new FSTrafficData.TrafficData();
                    update.ID = data.dwObjectID;
                    update.latitude = resp.latitude;
                    update.longitude = resp.longitude;
                    update.altitude = resp.altitude;
                    update.elevation = resp.elevation;
                    update.heading = resp.heading;
                    update.vspeed = resp.vertical_speed;
                    update.gspeed = resp.ground_speed;
                    FSTrafficData.Update(update);
                    }
                }
            // Update replies set no message, so only first sightings and the user ID are logged
            // here.
            if (FSSystem.Monitoring && test_flag && event_msg.Length > 0) FSSystem.Show_Spy_Msg(MonitorDlg.Type.DATA, "Traffic Data : " + event_msg, "", "");
            }
        } // OpusForm
    } // OPUSSIMLINK
