/*
 * Exercises the main window and its saved settings through the FormTest helpers: each test calls
 * Start to get the form, finds child controls by name with Control<T>, runs named handlers with
 * Call and waits on conditions with Pump. The tests check the first captions and colours, dragging
 * the borderless window, minimise and close, settings written on close and read back on the next
 * Start, where the settings file goes, a file that fails its marker check, and a copy closed
 * before starting. Two theories check that PositionForm keeps a window on screen and that
 * ConvertToUshort falls back on bad text.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using FSSYSTEM;
using OPUS;
using Xunit;

namespace OPUSSIMLINK.Tests
{
    public class ProgramTests : FormTest
    {
        [Fact]
        public void StartShowsMainWindowThatDragsMinimisesAndCloses()
        {
            Start();
            // With no border, the window can only be moved through its own mouse handlers, which
            // the next block drives.
            Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
            Assert.Equal("Opus SimLink : Version 1.28 - 22nd Aug 2026 ", Control<TextBox>("Caption_TextBox").Text);
            Assert.Equal(4, Control<ComboBox>("GPS_Mode_ComboBox").Items.Count);
            Assert.Equal("Simulator Not Connected", Control<TextBox>("Sim_TextBox").Text);
            Assert.Equal(Color.DarkRed, Control<TextBox>("Sim_TextBox").BackColor);
            Assert.Equal("Device Not Connected", Control<TextBox>("Device_TextBox").Text);
            Assert.Equal(Color.DarkRed, Control<TextBox>("Device_TextBox").BackColor);

            Point start = form.Location;
            // The same press, at 5,5, is passed to all three handlers, so any movement must come
            // from Cursor.Position. The cursor goes from 200,200 to 230,190, a change of +30 and
            // -10, and the form must move by exactly that offset.
            MouseEventArgs press = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
            Cursor.Position = new Point(200, 200);
            // Setting Cursor.Position may not take effect at once, so the test waits until it
            // reads back before calling the handler.
            Pump(() => Cursor.Position == new Point(200, 200), 2);
            Call(form, "OpusForm_MouseDown", form, press);
            Cursor.Position = new Point(230, 190);
            Pump(() => Cursor.Position == new Point(230, 190), 2);
            Call(form, "OpusForm_MouseMove", form, press);
            Call(form, "OpusForm_MouseUp", form, press);
            Assert.Equal(new Point(start.X + 30, start.Y - 10), form.Location);

            Control<Button>("Minimise_Button").PerformClick();
            // Minimising and closing go through the message loop, so the state is polled rather
            // than read straight after the click.
            Assert.True(Pump(() => form.WindowState == FormWindowState.Minimized, 5));
            Control<Button>("Close_Button").PerformClick();
            Assert.True(Pump(() => form.IsDisposed, 5));
        }

        [Fact]
        public void SettingsAreKeptBetweenRuns()
        {
            Start();
            form.Location = new Point(40, 30);
            Control<CheckBox>("Disable_Sim_CheckBox").Checked = true;
            Control<CheckBox>("Disable_Traffic_CheckBox").Checked = true;
            Control<CheckBox>("Minimised_CheckBox").Checked = true;
            Control<ComboBox>("GPS_Mode_ComboBox").SelectedIndex = 1;
            Control<TextBox>("GPS_IP_Address_TextBox").Text = "127.0.0.1";
            Control<TextBox>("GPS_Output_Port_TextBox").Text = "5001";
            // Closing the form is what writes the settings file at Dat.
            form.Close();
            Assert.True(File.Exists(Dat));

            // The statics that hold loaded settings are reset before the second Start, so the
            // asserts can only pass if the values are read back from the file. disable_sim_link
            // goes through the Set helper, while the others are assigned directly.
            Set(typeof(OpusForm), "disable_sim_link", false);
            OpusForm.disable_sim_traffic = false;
            OpusForm.form_xpos = OpusForm.form_ypos = -1;
            GPSOutput.gps_mode = GPSOutput.GPSMode.None;
            Start();
            // The saved Minimised choice makes the reloaded window open minimised.
            Assert.True(Pump(() => form.WindowState == FormWindowState.Minimized, 5));
            Assert.Equal(40, OpusForm.form_xpos);
            Assert.Equal(30, OpusForm.form_ypos);
            Assert.True(Control<CheckBox>("Disable_Sim_CheckBox").Checked);
            Assert.True(Control<CheckBox>("Disable_Traffic_CheckBox").Checked);
            Assert.Equal(1, Control<ComboBox>("GPS_Mode_ComboBox").SelectedIndex);
            Assert.Equal("127.0.0.1", Control<TextBox>("GPS_IP_Address_TextBox").Text);
            Assert.Equal("5001", Control<TextBox>("GPS_Output_Port_TextBox").Text);
        }

        [Fact]
        public void SettingsGoToTheInstallFolderOnAnotherDrive()
        {
            // File.WriteAllText throws if the folder is missing, so this test needs that drive and
            // folder to exist. A program file of that name there is what the test expects to draw
            // the settings file into the same folder.
            File.WriteAllText("d:\\OpusMSFS24\\OPUSSIMLINK.EXE", "");
            // The finally deletes both files even when an assert fails, so later runs start
            // without them.
            try
            {
                Start();
                form.Close();
                Assert.True(File.Exists("d:\\OpusMSFS24\\OPUSSIMLINK.DAT"));
            }
            finally { File.Delete("d:\\OpusMSFS24\\OPUSSIMLINK.EXE"); File.Delete("d:\\OpusMSFS24\\OPUSSIMLINK.DAT"); }
        }

        [Fact]
        public void SettingsFileWithoutMarkerLeavesDefaults()
        {
            // These bytes do not pass the program's marker check, so every control keeps its
            // default: unchecked, first GPS mode and a normal window.
            File.WriteAllBytes(Dat, new byte[] { 253, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 });
            Start();
            Assert.False(Control<CheckBox>("Disable_Sim_CheckBox").Checked);
            Assert.Equal(0, Control<ComboBox>("GPS_Mode_ComboBox").SelectedIndex);
            Assert.Equal(FormWindowState.Normal, form.WindowState);
        }

        [Fact]
        public void CopyClosingBeforeItStartedLeavesTheSettingsFileAlone()
        {
            // With super_timer null, closing a second OpusForm that was never started must not
            // create Dat; the using block disposes the copy afterwards.
            Set(typeof(OpusForm), "super_timer", null);
            using (OpusForm copy = new OpusForm())
                Call(copy, "OpusForm_FormClosing", copy, new FormClosingEventArgs(CloseReason.UserClosing, false));
            Assert.False(File.Exists(Dat));
        }

        [Theory]
        [InlineData(-50, -50, false)]
        [InlineData(9000, 9000, false)]
        [InlineData(100, 80, true)]
        public void PositionFormKeepsTheWindowOnScreen(int x, int y, bool kept)
        {
            // A 500 by 216 probe is placed at each point: -50,-50 and 9000,9000 lie at least
            // partly off the primary screen and must be moved inside it, while 100,80 must stay
            // where it is. In every case the ref arguments must come back equal to the probe's new
            // location.
            using (Form probe = new Form { Size = new Size(500, 216), StartPosition = FormStartPosition.Manual })
            {
                OpusUtil.PositionForm(probe, ref x, ref y);
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                Assert.True(screen.Contains(new Rectangle(x, y, probe.Width, probe.Height)));
                Assert.Equal(new Point(x, y), probe.Location);
                if (kept) Assert.Equal(new Point(100, 80), probe.Location);
            }
        }

        [Theory]
        [InlineData("4000", 4000)]
        [InlineData("port", 7)]
        [InlineData("70000", 7)]
        public void ConvertToUshortFallsBackOnBadText(string text, int expected)
        {
            // 4000 parses. "port" is not a number and 70000 is above the ushort limit of 65535, so
            // both give the fallback 7.
            Assert.Equal(expected, FSSystem.ConvertToUshort(text, 7));
        }
    }
}
