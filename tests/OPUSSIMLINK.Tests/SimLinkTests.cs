/*
 * Runs the simulator link against a scenario text file whose path is put in the SIMCONNECT_STANDIN
 * environment variable, and also calls OpusForm's receive handlers and the FSTrafficData list
 * directly. Connect writes the scenario, sets the variable, starts the form, opens the spy monitor
 * and waits for the connected caption. Later Scenario calls change the file while the link is
 * running. The tests check user aircraft values, pause events, disconnecting and reconnecting,
 * which traffic is kept, aircraft type from the loaded path, and how the traffic list handles
 * repeats and unknown ids.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using FSSYSTEM;
using Microsoft.FlightSimulator.SimConnect;
using Xunit;

namespace OPUSSIMLINK.Tests
{
    public class SimLinkTests : FormTest
    {
        /// <summary>
        /// A full path, so the value put in the environment variable does not depend on the working
        /// directory of whatever reads it.
        /// </summary>
        static readonly string scenario = Path.GetFullPath("test-scenario.txt");

        static void Scenario(params string[] lines)
        {
            // The content is written to a side file first and then swapped in whole. File.Replace
            // needs an existing target, so File.Move is used the first time.
            File.WriteAllLines(scenario + ".new", lines);
            if (File.Exists(scenario)) File.Replace(scenario + ".new", scenario, null);
            else File.Move(scenario + ".new", scenario);
        }

        OpusForm Connect(params string[] lines)
        {
            Scenario(lines);
            System.Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", scenario);
            Start();
            // Opening the spy monitor gives the Spy_Shows checks text to search.
            FSSystem.Toggle_Spy();
            Assert.True(Pump(() => Control<TextBox>("Sim_TextBox").Text == "Simulator Connected", 10));
            return form;
        }

        /// <summary>
        /// Find returns -1 for an unknown id, so indexing with it throws; call this only for ids
        /// expected to be in the list.
        /// </summary>
        static FSTrafficData.TrafficData Traffic(uint id) { return FSTrafficData.Traffic_List[FSTrafficData.Find(id)]; }

        [Fact]
        public void LinkFollowsTheSimulatorAndDropsWhenDisabledOrClosed()
        {
            const string aircraft = "aircraft SimObjects/Airplanes/PMDG 777-300ER/aircraft.cfg";
            Connect(aircraft, "paused 0", "object 1 USER 51.47 -0.45 2500 80 0 180 -8.5 270 G-OSLD");
            // Air Folder is the name of the folder holding aircraft.cfg. Vertical speed -8.5 and
            // heading 270 come through unchanged from the object line, but elevation is expected
            // as 2420, not the 2500 written in the line.
            Assert.True(Pump(() => OpusForm.sim_latitude == 51.47 && Spy_Shows("Air Folder = PMDG 777-300ER"), 5));
            Assert.Equal(-0.45, OpusForm.sim_longitude);
            Assert.Equal(2420.0, OpusForm.sim_elevation);
            Assert.Equal(-8.5f, OpusForm.sim_vertical_speed);
            Assert.Equal(270f, OpusForm.sim_heading);
            Assert.Equal(OpusForm.PMDG_777_TYPE, OpusForm.sim_aircraft_type);

            // The latitude changes along with "paused 1", so the wait proves the new file was read
            // before it looks for the pause event.
            Scenario(aircraft, "paused 1", "object 1 USER 51.48 -0.45 2500 80 0 180 -8.5 270 G-OSLD");
            Assert.True(Pump(() => OpusForm.sim_latitude == 51.48 && Spy_Shows("Event: Sim Paused"), 5));

            // Ticking Disable_Sim drops the link, and unticking it reconnects to the same
            // scenario.
            Control<CheckBox>("Disable_Sim_CheckBox").Checked = true;
            Assert.True(Pump(() => Control<TextBox>("Sim_TextBox").Text == "Simulator Not Connected", 5));
            Control<CheckBox>("Disable_Sim_CheckBox").Checked = false;
            Assert.True(Pump(() => Control<TextBox>("Sim_TextBox").Text == "Simulator Connected", 5));

            // Deleting the scenario makes the link lose the simulator. Writing it back must
            // reconnect, with a longer wait of 20.
            File.Delete(scenario);
            Assert.True(Pump(() => Control<TextBox>("Sim_TextBox").Text == "Simulator Not Connected", 5));
            Scenario(aircraft, "paused 0", "object 1 USER 51.47 -0.45 2500 80 0 180 -8.5 270 G-OSLD");
            Assert.True(Pump(() => Control<TextBox>("Sim_TextBox").Text == "Simulator Connected", 20));
        }

        [Fact]
        public void TrafficInRangeIsListedAddedDroppedAndUpdated()
        {
            const string user = "object 1 USER 51.47 -0.45 2500 80 0 180 0 270 G-OSLD";
            Connect(user,
                "object 2 AIRCRAFT 51.52 -0.30 4000 80 0 220 10 90 BAW123",
                "object 3 HELICOPTER 51.45 -0.50 900 80 0 90 0 180 G-HELI",
                "object 4 AIRCRAFT 53.35 -2.27 6000 250 0 250 0 180 EZY45");
            // Object 4, at 53.35,-2.27, is far from the user at 51.47,-0.45 and is left out, so
            // only 2 and 3 are listed. The helicopter is flagged as a rotor.
            Assert.True(Pump(() => FSTrafficData.nTraffic == 2, 5));
            Assert.Equal("BAW123", Traffic(2).atc_id);
            Assert.True(Traffic(3).is_rotor);
            Assert.Equal(-1, FSTrafficData.Find(4));

            // The next scenario drops object 2, moves object 3 to 51.46 at 950 and adds object 5
            // near the user. The list must follow: 2 removed, 5 added, and 3 updated in place with
            // its callsign and rotor flag kept.
            Scenario(user,
                "object 3 HELICOPTER 51.46 -0.50 950 80 0 90 0 180 G-HELI",
                "object 4 AIRCRAFT 53.35 -2.27 6000 250 0 250 0 180 EZY45",
                "object 5 AIRCRAFT 51.40 -0.40 3000 80 0 200 0 10 DLH4");
            Assert.True(Pump(() => FSTrafficData.Find(2) < 0 && FSTrafficData.Find(5) >= 0 && Traffic(3).latitude == 51.46, 5));
            Assert.Equal("G-HELI", Traffic(3).atc_id);
            Assert.True(Traffic(3).is_rotor);
            Assert.Equal(950.0, Traffic(3).altitude);
            Assert.Equal("DLH4", Traffic(5).atc_id);
        }

        [Theory]
        [InlineData("SimObjects/Airplanes/PMDG 737-800/aircraft.cfg", OpusForm.PMDG_737_TYPE)]
        [InlineData("SimObjects/Airplanes/PMDG 777-200LR/aircraft.cfg", OpusForm.PMDG_777_TYPE)]
        [InlineData("SimObjects/Airplanes/iFly 737-MAX8/aircraft.cfg", OpusForm.IFLY_737MAX_TYPE)]
        [InlineData("SimObjects/Airplanes/Asobo A320neo/aircraft.cfg", OpusForm.UNKNOWN_TYPE)]
        public void AircraftTypeComesFromTheLoadedPath(string path, byte type)
        {
            // The static handler is called with a null target and request id 3. The name expected
            // is the last folder before aircraft.cfg, and a folder not matched to any type gives
            // UNKNOWN_TYPE.
            const uint AIR_PATH = 3;
            Call(typeof(OpusForm), "simconnect_OnRecvSystemState", null, new SIMCONNECT_RECV_SYSTEM_STATE { dwRequestID = AIR_PATH, szString = path });
            Assert.Equal(type, OpusForm.sim_aircraft_type);
            Assert.Equal(Path.GetFileName(Path.GetDirectoryName(path)), OpusForm.sim_aircraft_name);
        }

        [Fact]
        public void UserAircraftAndObjectZeroAreNeverTraffic()
        {
            // Object 7 is first recorded as the user aircraft through request 5. The aircraft
            // replies on request 6 for object 7 and for object 0 must then add no traffic.
            const uint USER = 5, AIRCRAFT = 6;
            Call(typeof(OpusForm), "LiveTraffic_OnRecvSimobjectDataBytype", null, new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = USER, dwObjectID = 7 });
            foreach (uint id in new uint[] { 7, 0 })
                Call(typeof(OpusForm), "LiveTraffic_OnRecvSimobjectDataBytype", null, new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = AIRCRAFT, dwObjectID = id });
            Assert.Equal(7u, OpusForm.sim_user_aircraft_id);
            Assert.Equal(0, FSTrafficData.nTraffic);
        }

        [Fact]
        public void TrafficDataAddsUpdatesAndRemoves()
        {
            // The ID 1 entry does not count toward nTraffic. The two adds of ID 9 leave a single
            // entry holding the later callsign "N9". Update on 9 changes the latitude but keeps
            // the callsign and rotor flag, and Update on the unknown ID 8 adds nothing.
            FSTrafficData.Add(new FSTrafficData.TrafficData { ID = 1, atc_id = "USER" });
            FSTrafficData.Add(new FSTrafficData.TrafficData { ID = 9, atc_id = "OLD", is_rotor = true });
            FSTrafficData.Add(new FSTrafficData.TrafficData { ID = 9, atc_id = "N9", is_rotor = true });
            FSTrafficData.Update(new FSTrafficData.TrafficData { ID = 9, latitude = 10.0 });
            FSTrafficData.Update(new FSTrafficData.TrafficData { ID = 8, latitude = 20.0 });
            Assert.Equal(1, FSTrafficData.nTraffic);
            Assert.Equal(10.0, Traffic(9).latitude);
            Assert.Equal("N9", Traffic(9).atc_id);
            Assert.True(Traffic(9).is_rotor);
            FSTrafficData.Remove(9);
            Assert.Equal(0, FSTrafficData.nTraffic);
        }
    }
}
