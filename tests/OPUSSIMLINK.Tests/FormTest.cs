using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FSSYSTEM;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OPUSSIMLINK.Tests
{
    /// <summary>
    /// Each test starts from no settings file and default settings, opens OpusForm as Program does
    /// when it needs the window, and leaves the link, GPS output and windows closed.
    /// </summary>
    public class FormTest : IDisposable
    {
        // Where Find_OpusFSI_Path leaves the settings file under Mono: a file in the working folder
        public const string Dat = "c:\\OpusMSFS24\\OPUSSIMLINK.DAT";
        /// <summary>
        /// Covers public and private, static and instance members, so one flag set serves every
        /// reflection helper.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        protected OpusForm form;

        public FormTest()
        {
            File.Delete(Dat);
            Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", null);
            Set(typeof(OpusForm), "start_minimised", false);
            Set(typeof(OpusForm), "disable_sim_link", false);
            Set(typeof(OpusForm), "sim_timetag", default(DateTime));
            Set(typeof(OpusForm), "sim_link", false);
            Set(typeof(OpusForm), "device_link", false);
            OpusForm.disable_sim_traffic = false;
            OpusForm.form_xpos = OpusForm.form_ypos = -1;
            // Saves defaults for every GPS mode, so an address or port left by an earlier test
            // does not carry over. The mode is then set back to None.
            foreach (GPSOutput.GPSMode mode in Enum.GetValues(typeof(GPSOutput.GPSMode)))
            {
                GPSOutput.gps_mode = mode; GPSOutput.Set_Defaults(); GPSOutput.Save_Mode();
            }
            GPSOutput.gps_mode = GPSOutput.GPSMode.None;
            FSTrafficData.Initialise();
        }

        public void Dispose()
        {
            if (FSSystem.Spy != null) FSSystem.Spy.Close();
            if (form != null && !form.IsDisposed) form.Close();
            Call(typeof(OpusForm), "SIM_Disconnect");
            GPSOutput.Terminate();
            GPSOutput.gps_mode = GPSOutput.GPSMode.None;
            File.Delete(Dat);
        }

        protected OpusForm Start()
        {
            form = new OpusForm();
            form.Show();
            // Show can return before the window is up, so this pumps messages for up to five
            // seconds until Visible is true.
            Pump(() => form.Visible, 5);
            return form;
        }

        protected T Control<T>(string name) { return (T)typeof(OpusForm).GetField(name, All).GetValue(form); }

        protected static bool Spy_Shows(string text)
        {
            if (FSSystem.Spy == null) return false;
            // Controls[0] is the ListBox that MonitorDlg adds. A match is any line that contains
            // the text.
            foreach (object line in ((ListBox)FSSystem.Spy.Controls[0]).Items)
                if (line.ToString().Contains(text)) return true;
            return false;
        }

        public static bool Pump(Func<bool> until, double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!until() && DateTime.Now < end) { Application.DoEvents(); Thread.Sleep(20); }
            return until();
        }

        public static object Call(object target, string name, params object[] args)
        {
            // A Type target means a static member, invoked with a null instance; any other target
            // is the instance to invoke on.
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(name, All).Invoke(target is Type ? null : target, args);
        }

        public static void Set(Type type, string name, object value) { type.GetField(name, All).SetValue(null, value); }

        public static object Get(Type type, string name) { return type.GetField(name, All).GetValue(null); }
    }
}
