/*
 * Tests GPSOutput's output modes end to end. Each test sets OpusForm's simulator fields and one
 * traffic entry, points the output at a local UDP or TCP port, and calls GPSOutput.Scan repeatedly
 * before checking the bytes that arrive. For GDL90, Message checks each frame's flags, escapes and
 * CRC before returning the message body; for NMEA, the test checks each sentence's XOR checksum.
 * Other tests check the form's per-mode address and port settings, and a heartbeat frame built
 * directly from private GPSOutput fields.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OPUSSIMLINK.Tests
{
    public class GpsOutputTests : FormTest
    {
        // Local time is set off UTC, so a local time sent where UTC belongs shows
        public GpsOutputTests() { Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata"); TimeZoneInfo.ClearCachedData(); }

        /// <summary>
        /// Setting sim_connected makes GPSOutput treat the simulator as live. The two headings are
        /// parameters so the GDL90 test can make track bytes land on the flag and escape values.
        /// </summary>
        static void Simulator(float heading, float traffic_heading)
        {
            OpusForm.sim_connected = true;
            OpusForm.sim_latitude = 51.47; OpusForm.sim_longitude = -0.45; OpusForm.sim_altitude = 2500;
            OpusForm.sim_heading = heading; OpusForm.sim_ground_speed = 180; OpusForm.sim_vertical_speed = -8.5f;
            FSTrafficData.Add(new FSTrafficData.TrafficData { ID = 2, atc_id = "BAW123", latitude = 51.52, longitude = -0.3,
                altitude = 4000, elevation = 3920, heading = traffic_heading, vspeed = 10, gspeed = 220 });
        }

        static void Output(GPSOutput.GPSMode mode, int port)
        {
            GPSOutput.gps_mode = mode;
            GPSOutput.gps_ip_address = "127.0.0.1";
            GPSOutput.gps_portno_out = (ushort)port;
        }

        // Calls GPSOutput.Scan as the Supervisor does until done or the time runs out
        static void Scan(Func<bool> done, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end) { GPSOutput.Scan(); Thread.Sleep(50); }
        }

        static List<byte[]> Receive(UdpClient rx, Func<List<byte[]>, bool> done, double seconds)
        {
            List<byte[]> got = new List<byte[]>();
            // Drains every waiting datagram on each pass, so done sees everything received so far;
            // each datagram becomes one list item.
            Scan(() => { IPEndPoint from = null; while (rx.Available > 0) got.Add(rx.Receive(ref from)); return done(got); }, seconds);
            return got;
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free port; this reads that port back for
        /// GPSOutput to send to.
        /// </summary>
        static int Port(UdpClient rx) { return ((IPEndPoint)rx.Client.LocalEndPoint).Port; }

        // The message inside a GDL90 frame, once its flags, escapes and CRC have been checked
        static byte[] Message(byte[] frame)
        {
            Assert.Equal(0x7E, frame[0]);
            Assert.Equal(0x7E, frame[frame.Length - 1]);
            List<byte> body = new List<byte>();
            for (int i = 1; i < frame.Length - 1; i++)
                body.Add(frame[i] == 0x7D ? (byte)(frame[++i] ^ 0x20) : frame[i]);
            ushort crc = 0;
            // CRC-CCITT (polynomial 0x1021, start 0) over every body byte except the last two,
            // computed without a table. The CRC is sent low byte first, as the comparison below
            // expects.
            for (int i = 0; i < body.Count - 2; i++)
            {
                ushort t = (ushort)(crc & 0xFF00);
                for (int j = 0; j < 8; j++) t = (ushort)((t << 1) ^ ((t & 0x8000) != 0 ? 0x1021 : 0));
                crc = (ushort)(t ^ (crc << 8) ^ body[i]);
            }
            Assert.Equal(crc, body[body.Count - 2] | (body[body.Count - 1] << 8));
            return body.GetRange(0, body.Count - 2).ToArray();
        }

        [Fact]
        public void EachModeKeepsItsOwnAddressAndPorts()
        {
            Start();
            ComboBox mode = Control<ComboBox>("GPS_Mode_ComboBox");
            TextBox address = Control<TextBox>("GPS_IP_Address_TextBox"), port = Control<TextBox>("GPS_Output_Port_TextBox");
            // Switching the combo box shows the port for that mode: index 1 defaults to 49002 and
            // index 2 to 4000. Get_GPS_Options and Initialise store the typed address and port
            // before the switch, so returning to index 1 must show them again.
            mode.SelectedIndex = 1;
            Assert.Equal("49002", port.Text);
            address.Text = "127.0.0.1";
            port.Text = "5002";
            Call(form, "Get_GPS_Options");
            GPSOutput.Initialise();
            mode.SelectedIndex = 2;
            Assert.Equal("4000", port.Text);
            // Changing the combo box updates GPSOutput.gps_mode at once, and output stays active
            // across the change.
            Assert.True(GPSOutput.Is_Active());
            Assert.Equal(GPSOutput.GPSMode.GDL90_DEVICE, GPSOutput.gps_mode);
            mode.SelectedIndex = 1;
            Assert.Equal("127.0.0.1", address.Text);
            Assert.Equal("5002", port.Text);
            // Set_Defaults_Button resets only the mode currently shown, bringing back its default
            // address and port.
            Control<Button>("Set_Defaults_Button").PerformClick();
            Assert.Equal("192.168.0.209", address.Text);
            Assert.Equal("49002", port.Text);
        }

        [Fact]
        public void BasicSendsPositionAndTrafficUntilTrafficIsDisabled()
        {
            Simulator(270, 90);
            using (UdpClient rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Output(GPSOutput.GPSMode.BASIC_SIM_GPS, Port(rx));
                List<string> got = Receive(rx, g => g.Count >= 2, 12).ConvertAll(Encoding.UTF8.GetString);
                // Longitude comes before latitude. 2500 ft × 0.3048 gives 762.0 m, and 180 kt ×
                // 0.5144 gives 92.6 m/s.
                Assert.Equal("XGPSFSI,-0.450000,51.470000,762.0,270.000,92.6", got[0]);
                // Traffic altitude stays in feet (4000.0), followed by vertical speed 10.0,
                // heading 90.0, ground speed 220.0 and the ATC id.
                Assert.Equal("XTRAFFICFSI,2,51.52000000,-0.30000000,4000.0,10.0,1,90.0,220.0,BAW123", got[1]);

                OpusForm.disable_sim_traffic = true;
                // Once traffic is disabled, only position lines may arrive. The wait ends after
                // three datagrams or 2.5 seconds.
                got = Receive(rx, g => g.Count >= 3, 2.5).ConvertAll(Encoding.UTF8.GetString);
                Assert.Contains(got, text => text.StartsWith("XGPSFSI,"));
                Assert.DoesNotContain(got, text => text.StartsWith("XTRAFFICFSI,"));
            }
        }

        [Fact]
        public void Gdl90SendsFramedHeartbeatOwnshipAltitudeAndTraffic()
        {
            Simulator(177.1875f, 175.78125f);   // track bytes 0x7E and 0x7D, which go escaped
            using (UdpClient rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                Output(GPSOutput.GPSMode.GDL90_DEVICE, Port(rx));
                List<byte[]> messages = Receive(rx, g => g.Count >= 4, 12).ConvertAll(Message);
                // GDL90 message IDs: 0x00 heartbeat, 0x0A ownship report, 0x0B ownship geometric
                // altitude, 0x14 traffic report.
                Assert.Equal(new byte[] { 0x00, 0x0A, 0x0B, 0x14 }, messages.ConvertAll(m => m[0]).ToArray());

                byte[] heartbeat = messages[0];
                // Seconds since UTC midnight: bit 16 comes from the top bit of byte 2, and the low
                // 16 bits from bytes 3 (low) and 4. Because the constructor sets TZ 5.5 hours off
                // UTC, sending local time would fail the range check.
                int seconds = ((heartbeat[2] & 0x80) << 9) | heartbeat[3] | (heartbeat[4] << 8);
                Assert.InRange(DateTime.UtcNow.TimeOfDay.TotalSeconds - seconds, 0, 15);
                Assert.Equal(140, (messages[1][11] << 4) | (messages[1][12] >> 4));   // (2500 ft + 1000 ft) / 25 ft
                Assert.Equal(0x7E, messages[1][17]);
                Assert.Equal(530, (messages[2][1] << 8) | messages[2][2]);   // (2500 ft + 46 m undulation) / 5 ft
                // Traffic altitude: (4000 ft + 1000 ft) / 25 ft gives 200.
                Assert.Equal(200, (messages[3][11] << 4) | (messages[3][12] >> 4));
                Assert.Equal(0x7D, messages[3][17]);
                // The callsign is padded with spaces to eight characters, in bytes 19 to 26.
                Assert.Equal("BAW123  ", Encoding.ASCII.GetString(messages[3], 19, 8));
            }
        }

        [Fact]
        public void Gdl90FrameMatchesTheSpecificationHeartbeatExample()
        {
            // Puts the seven heartbeat bytes straight into msg_data and msg_len. The frame must be
            // these bytes between two 7E flags, with no escapes (none is 7E or 7D) and CRC B3 8B
            // appended low byte first.
            GPSOutput.Initialise();
            byte[] msg = (byte[])Get(typeof(GPSOutput), "msg_data");
            new byte[] { 0x00, 0x81, 0x41, 0xDB, 0xD0, 0x08, 0x02 }.CopyTo(msg, 0);
            Set(typeof(GPSOutput), "msg_len", (ushort)7);
            Call(typeof(GPSOutput), "Build_GDL90_Message");
            byte[] tx = (byte[])Get(typeof(GPSOutput), "tx_data");
            Assert.Equal(new byte[] { 0x7E, 0x00, 0x81, 0x41, 0xDB, 0xD0, 0x08, 0x02, 0xB3, 0x8B, 0x7E }, new ArraySegment<byte>(tx, 0, 11));
        }

        [Fact]
        public void NmeaConnectsOnceAServerListensAndSendsCheckedSentences()
        {
            Simulator(270, 90);
            OpusForm.sim_latitude = -33.5; OpusForm.sim_longitude = -70.25;
            // Binds to port 0 to find a free port, then stops, so nothing listens there during the
            // first five seconds of scans and port_open must stay false.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            int port = ((IPEndPoint)server.LocalEndpoint).Port;
            server.Stop();
            Output(GPSOutput.GPSMode.NMEA_GPS, port);
            Scan(() => false, 5);
            Assert.False(GPSOutput.port_open);

            // Starts listening on the same port; GPSOutput must retry and connect by itself within
            // six seconds.
            server = new TcpListener(IPAddress.Loopback, port);
            server.Start();
            try
            {
                Scan(() => GPSOutput.port_open, 6);
                using (TcpClient client = server.AcceptTcpClient())
                {
                    string text = "";
                    byte[] buffer = new byte[4096];
                    // Reads until an RMC sentence has arrived or four seconds pass.
                    Scan(() => { while (client.Available > 0) text += Encoding.ASCII.GetString(buffer, 0, client.GetStream().Read(buffer, 0, buffer.Length)); return text.Contains("$GPRMC"); }, 4);
                    string[] lines = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                    Assert.Equal(new[] { "$GPGGA", "$GPGSA", "$GPRMC" }, Array.ConvertAll(lines, line => line.Substring(0, 6)));
                    foreach (string line in lines)
                    {
                        int star = line.IndexOf('*'), sum = 0;
                        // The NMEA checksum XORs the characters between $ and * and is written as
                        // two uppercase hex digits.
                        for (int i = 1; i < star; i++) sum ^= line[i];
                        Assert.Equal(sum.ToString("X2"), line.Substring(star + 1));
                    }
                    // A latitude of -33.5 gives 3330.000,S (33 degrees, 30.000 minutes) and -70.25
                    // gives 07015.000,W. These are followed by fix quality 1, 08 satellites, HDOP
                    // 1.0 and 762.0 m altitude.
                    Assert.Contains(",3330.000,S,07015.000,W,1,08,1.0,762.0,M,", lines[0]);
                    // RMC carries status A, the same position, 180.0 kt, track 270.0 and the UTC
                    // date as ddMMyy.
                    Assert.Contains(",A,3330.000,S,07015.000,W,180.0,270.0," + DateTime.UtcNow.ToString("ddMMyy") + ",", lines[2]);
                    // The GGA time field (hhmmss) must be UTC within 15 seconds; a local time
                    // would be 5.5 hours off.
                    Assert.InRange((DateTime.UtcNow.TimeOfDay - TimeSpan.ParseExact(lines[0].Substring(7, 6), "hhmmss", null)).TotalSeconds, 0, 15);
                }
            }
            finally { server.Stop(); }
        }
    }
}
