// Stand-in for the flight simulator's managed SimConnect client library, which needs the simulator
// itself. The simulator's world is a text scenario file named by the environment variable
// SIMCONNECT_STANDIN, read again about twice a second (see scenario.txt beside this file):
//   aircraft <path of the loaded aircraft.cfg>
//   paused 0|1
//   object <id> <USER|AIRCRAFT|HELICOPTER> <lat> <lon> <altitude ft> <ground altitude ft>
//          <on ground 0|1> <ground speed kt> <vertical speed ft/s> <heading deg> <ATC id>
// Answers are queued and the user message is sent to the window handle given to the
// constructor; the window then calls ReceiveMessage, which raises the OnRecv events.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.FlightSimulator.SimConnect
{
	public enum SIMCONNECT_DATATYPE { INT32 = 1, FLOAT32 = 3, FLOAT64 = 4, STRING32 = 6 }
	public enum SIMCONNECT_PERIOD { ONCE = 1, SIM_FRAME = 3, SECOND = 4 }
	[Flags] public enum SIMCONNECT_DATA_REQUEST_FLAG { CHANGED = 1 }
	public enum SIMCONNECT_SIMOBJECT_TYPE { USER = 0, AIRCRAFT = 2, HELICOPTER = 3 }

	[StructLayout(LayoutKind.Sequential)] public class SIMCONNECT_RECV { }
	[StructLayout(LayoutKind.Sequential)] public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
	{
		public uint uEventID;
		public uint dwData;
	}
	[StructLayout(LayoutKind.Sequential)] public class SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE : SIMCONNECT_RECV_EVENT
	{
		public SIMCONNECT_SIMOBJECT_TYPE eObjType;
	}
	[StructLayout(LayoutKind.Sequential)] public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
	{
		public uint dwException;
	}
	[StructLayout(LayoutKind.Sequential)] public class SIMCONNECT_RECV_SYSTEM_STATE : SIMCONNECT_RECV
	{
		public uint dwRequestID;
		public uint dwInteger;
		public string szString;
	}
	[StructLayout(LayoutKind.Sequential)] public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
	{
		public uint dwRequestID;
		public uint dwObjectID;
		public object[] dwData;
	}
	[StructLayout(LayoutKind.Sequential)] public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA { }

	public class SimConnect : IDisposable
	{
		public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
		public const uint SIMCONNECT_OBJECT_ID_USER = 0;
		private const uint UNKNOWN_DATUM = 1;

		public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
		public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
		public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
		public delegate void RecvSystemStateEventHandler(SimConnect sender, SIMCONNECT_RECV_SYSTEM_STATE data);
		public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
		public delegate void RecvSimobjectDataBytypeEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE data);
		public delegate void RecvEventObjectAddremoveEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE data);

		public event RecvQuitEventHandler OnRecvQuit;
		public event RecvEventEventHandler OnRecvEvent;
		public event RecvExceptionEventHandler OnRecvException;
		public event RecvSystemStateEventHandler OnRecvSystemState;
		public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
		public event RecvSimobjectDataBytypeEventHandler OnRecvSimobjectDataBytype;
		public event RecvEventObjectAddremoveEventHandler OnRecvEventObjectAddremove;

		private class SimObject
		{
			public uint id;
			public SIMCONNECT_SIMOBJECT_TYPE type;
			public double[] values;		// lat, lon, alt, ground alt, on ground, speed, vspeed, heading
			public string atc_id;
		}

		private class Request
		{
			public uint request, define, objectID;
			public SIMCONNECT_PERIOD period;
			public bool changed_only;
			public byte[] last_frame;
			public DateTime last_sent;
		}

		private static readonly string[] datum_names = { "Plane Latitude", "Plane Longitude", "Plane Altitude",
			"Ground Altitude", "Sim On Ground", "Ground Velocity", "Vertical Speed", "Plane Heading Degrees True" };

		private readonly string scenario_path;
		private readonly IntPtr hWnd;
		private readonly int user_message;
		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		private readonly Queue<SIMCONNECT_RECV> queue = new Queue<SIMCONNECT_RECV>();
		private readonly Dictionary<string, uint> events = new Dictionary<string, uint>();
		private readonly Dictionary<uint, List<KeyValuePair<string, SIMCONNECT_DATATYPE>>> definitions = new Dictionary<uint, List<KeyValuePair<string, SIMCONNECT_DATATYPE>>>();
		private readonly Dictionary<uint, Type> structs = new Dictionary<uint, Type>();
		private readonly Dictionary<uint, Request> requests = new Dictionary<uint, Request>();
		private string aircraft = "";
		private bool paused = false;
		private Dictionary<uint, SimObject> objects = new Dictionary<uint, SimObject>();

		public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
		{
			// This stub ignores szName, hEventHandle and ConfigIndex and reads a file instead. The
			// real library connects to a running simulator and throws a COMException when there is
			// none.
			scenario_path = Environment.GetEnvironmentVariable("SIMCONNECT_STANDIN");
			if (scenario_path == null || !File.Exists(scenario_path))
				throw new COMException("No simulator is running (no scenario file)");
			this.hWnd = hWnd;
			user_message = (int)UserEventWin32;
			Read_Scenario(File.ReadAllLines(scenario_path), out aircraft, out paused, out objects);
			// Answers only go out on 500 ms ticks, so SIM_FRAME data comes at most twice a second
			// here. The real library sends it every simulation frame.
			timer.Interval = 500;
			timer.Tick += Tick;
			timer.Start();
		}

		public void Dispose()
		{
			timer.Stop();
			timer.Dispose();
			queue.Clear();
		}

		public void ReceiveMessage()
		{
			while (queue.Count > 0)
			{
				SIMCONNECT_RECV data = queue.Dequeue();
				if (data is SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE) { if (OnRecvEventObjectAddremove != null) OnRecvEventObjectAddremove(this, (SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE)data); }
				else if (data is SIMCONNECT_RECV_EVENT) { if (OnRecvEvent != null) OnRecvEvent(this, (SIMCONNECT_RECV_EVENT)data); }
				else if (data is SIMCONNECT_RECV_EXCEPTION) { if (OnRecvException != null) OnRecvException(this, (SIMCONNECT_RECV_EXCEPTION)data); }
				else if (data is SIMCONNECT_RECV_SYSTEM_STATE) { if (OnRecvSystemState != null) OnRecvSystemState(this, (SIMCONNECT_RECV_SYSTEM_STATE)data); }
				else if (data is SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE) { if (OnRecvSimobjectDataBytype != null) OnRecvSimobjectDataBytype(this, (SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE)data); }
				else if (data is SIMCONNECT_RECV_SIMOBJECT_DATA) { if (OnRecvSimobjectData != null) OnRecvSimobjectData(this, (SIMCONNECT_RECV_SIMOBJECT_DATA)data); }
				else if (OnRecvQuit != null) OnRecvQuit(this, data);
			}
		}

		public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
		{
			events[SystemEventName] = Convert.ToUInt32(EventID);
		}

		public void RequestSystemState(Enum RequestID, string szState)
		{
			if (szState == "AircraftLoaded")
				queue.Enqueue(new SIMCONNECT_RECV_SYSTEM_STATE { dwRequestID = Convert.ToUInt32(RequestID), szString = aircraft });
			else if (szState == "Sim")
				queue.Enqueue(new SIMCONNECT_RECV_SYSTEM_STATE { dwRequestID = Convert.ToUInt32(RequestID), dwInteger = 1, szString = "" });
		}

		/// <summary>
		/// UnitsName, fEpsilon and DatumID are ignored, so values come in the scenario file's units
		/// whatever unit is requested. Only the eight listed names and ATC ID are known, unlike the
		/// full set of simulation variables in the real library.
		/// </summary>
		public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
		{
			uint define = Convert.ToUInt32(DefineID);
			if (!definitions.ContainsKey(define)) definitions[define] = new List<KeyValuePair<string, SIMCONNECT_DATATYPE>>();
			definitions[define].Add(new KeyValuePair<string, SIMCONNECT_DATATYPE>(DatumName, DatumType));
			if (DatumName != "ATC ID" && Array.IndexOf(datum_names, DatumName) < 0)
				queue.Enqueue(new SIMCONNECT_RECV_EXCEPTION { dwException = UNKNOWN_DATUM });
		}

		public void RegisterDataDefineStruct<T>(Enum dwID)
		{
			structs[Convert.ToUInt32(dwID)] = typeof(T);
		}

		/// <summary>
		/// origin, interval and limit are ignored here; the real library uses them to delay, space
		/// out and stop the data.
		/// </summary>
		public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
		{
			Request r = new Request { request = Convert.ToUInt32(RequestID), define = Convert.ToUInt32(DefineID), objectID = ObjectID, period = Period,
				changed_only = (Flags & SIMCONNECT_DATA_REQUEST_FLAG.CHANGED) != 0, last_sent = DateTime.Now };
			if (ObjectID == SIMCONNECT_OBJECT_ID_USER)
			{
				SimObject user = User_Object();
				r.objectID = user == null ? 0 : user.id;
			}
			if (Period != SIMCONNECT_PERIOD.ONCE) requests[r.request] = r;
			Send_Frame(r, false);
		}

		public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
		{
			SimObject user = User_Object();
			if (user == null) return;
			foreach (SimObject obj in objects.Values)
			{
				// The user's own aircraft is an aircraft too
				bool match = type == SIMCONNECT_SIMOBJECT_TYPE.USER ? obj == user :
					(obj.type == type || (type == SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT && obj == user)) && Distance(user, obj) <= dwRadiusMeters;
				if (match)
					queue.Enqueue(new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = Convert.ToUInt32(RequestID), dwObjectID = obj.id, dwData = new object[] { Frame_Data(Convert.ToUInt32(DefineID), Frame(Convert.ToUInt32(DefineID), obj)) } });
			}
		}

		private void Tick(object sender, EventArgs e)
		{
			string[] lines;
			try { lines = File.ReadAllLines(scenario_path); }
			catch (IOException) { lines = null; }
			if (lines == null)
			{
				// The simulator has closed
				timer.Stop();
				queue.Enqueue(new SIMCONNECT_RECV());
			}
			else
			{
				string new_aircraft;
				bool new_paused;
				Dictionary<uint, SimObject> new_objects;
				Read_Scenario(lines, out new_aircraft, out new_paused, out new_objects);
				if (new_paused != paused) Send_Event(new_paused ? "Paused" : "Unpaused", 0);
				if (new_aircraft != aircraft) { Send_Event("SimStop", 0); Send_Event("SimStart", 0); }
				foreach (SimObject obj in new_objects.Values)
					if (!objects.ContainsKey(obj.id)) Send_Event("ObjectAdded", obj.id, obj.type);
				foreach (SimObject obj in objects.Values)
					if (!new_objects.ContainsKey(obj.id)) Send_Event("ObjectRemoved", obj.id, obj.type);
				aircraft = new_aircraft;
				paused = new_paused;
				objects = new_objects;
				foreach (Request r in requests.Values)
					if (r.period == SIMCONNECT_PERIOD.SIM_FRAME || (DateTime.Now - r.last_sent).TotalSeconds >= 1.0) Send_Frame(r, r.changed_only);
			}
			if (queue.Count > 0)
			{
				Control window = Control.FromHandle(hWnd);
				Message m = Message.Create(hWnd, user_message, IntPtr.Zero, IntPtr.Zero);
				if (window != null) window.WindowTarget.OnMessage(ref m);
			}
		}

		private void Send_Event(string name, uint data, SIMCONNECT_SIMOBJECT_TYPE type = SIMCONNECT_SIMOBJECT_TYPE.USER)
		{
			if (!events.ContainsKey(name)) return;
			if (name.StartsWith("Object"))
				queue.Enqueue(new SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE { uEventID = events[name], dwData = data, eObjType = type });
			else
				queue.Enqueue(new SIMCONNECT_RECV_EVENT { uEventID = events[name], dwData = data });
		}

		private void Send_Frame(Request r, bool changed_only)
		{
			SimObject obj;
			if (!objects.TryGetValue(r.objectID, out obj)) return;
			byte[] frame = Frame(r.define, obj);
			r.last_sent = DateTime.Now;
			// CHANGED compares the whole frame byte for byte. This differs from the real library,
			// which compares each datum against its fEpsilon.
			if (changed_only && r.last_frame != null && frame.SequenceEqual(r.last_frame)) return;
			r.last_frame = frame;
			queue.Enqueue(new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = r.request, dwObjectID = obj.id, dwData = new object[] { Frame_Data(r.define, frame) } });
		}

		/// <summary>
		/// The object's values for the definition's datums, laid out as their data types.
		/// </summary>
		private byte[] Frame(uint define, SimObject obj)
		{
			MemoryStream stream = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(stream);
			foreach (KeyValuePair<string, SIMCONNECT_DATATYPE> datum in definitions[define])
			{
				int index = Array.IndexOf(datum_names, datum.Key);
				double value = index < 0 ? 0.0 : obj.values[index];
				switch (datum.Value)
				{
					case SIMCONNECT_DATATYPE.FLOAT64: writer.Write(value); break;
					case SIMCONNECT_DATATYPE.FLOAT32: writer.Write((float)value); break;
					case SIMCONNECT_DATATYPE.INT32: writer.Write((int)value); break;
					case SIMCONNECT_DATATYPE.STRING32:
						byte[] text = new byte[32];
						if (datum.Key == "ATC ID") Encoding.ASCII.GetBytes(obj.atc_id, 0, Math.Min(31, obj.atc_id.Length), text, 0);
						writer.Write(text);
						break;
				}
			}
			return stream.ToArray();
		}

		private object Frame_Data(uint define, byte[] frame)
		{
			GCHandle pin = GCHandle.Alloc(frame, GCHandleType.Pinned);
			try { return Marshal.PtrToStructure(pin.AddrOfPinnedObject(), structs[define]); }
			finally { pin.Free(); }
		}

		private SimObject User_Object()
		{
			foreach (SimObject obj in objects.Values)
				if (obj.type == SIMCONNECT_SIMOBJECT_TYPE.USER) return obj;
			return null;
		}

		private static double Distance(SimObject a, SimObject b)
		{
			double rad = Math.PI / 180.0;
			double dlat = (b.values[0] - a.values[0]) * rad, dlon = (b.values[1] - a.values[1]) * rad;
			double h = Math.Pow(Math.Sin(dlat / 2), 2) + Math.Cos(a.values[0] * rad) * Math.Cos(b.values[0] * rad) * Math.Pow(Math.Sin(dlon / 2), 2);
			return 2.0 * 6371000.0 * Math.Asin(Math.Sqrt(h));
		}

		private static void Read_Scenario(string[] lines, out string aircraft, out bool paused, out Dictionary<uint, SimObject> objects)
		{
			aircraft = "";
			paused = false;
			objects = new Dictionary<uint, SimObject>();
			foreach (string line in lines)
			{
				string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length < 2) continue;
				if (words[0] == "aircraft") aircraft = line.Trim().Substring(8).Trim();
				else if (words[0] == "paused") paused = words[1] == "1";
				else if (words[0] == "object" && words.Length >= 12)
				{
					SimObject obj = new SimObject { id = uint.Parse(words[1]), atc_id = words[11], values = new double[8],
						type = (SIMCONNECT_SIMOBJECT_TYPE)Enum.Parse(typeof(SIMCONNECT_SIMOBJECT_TYPE), words[2]) };
					for (int i = 0; i < 8; i++) obj.values[i] = double.Parse(words[3 + i], CultureInfo.InvariantCulture);
					objects[obj.id] = obj;
				}
			}
		}
	}
}
