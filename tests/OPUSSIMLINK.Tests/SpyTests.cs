/*
 * Checks the spy monitor. The Spy button toggles FSSystem.Monitoring, and the monitor logs
 * configuration and version lines and the change of the traffic checkbox. A monitor left open has
 * its place and size saved, and it comes back open with them on the next Start. The second test
 * shows that Spy_Hide_Data drops DATA messages and that Spy_Hide_Detail drops detail strings and
 * byte dumps.
 */
using System.Drawing;
using System.Windows.Forms;
using FSSYSTEM;
using Xunit;

namespace OPUSSIMLINK.Tests
{
    public class SpyTests : FormTest
    {
        [Fact]
        public void SpyButtonOpensAndClosesMonitorThatComesBackAfterRestart()
        {
            Start();
            Control<Button>("Spy_Button").PerformClick();
            Assert.True(FSSystem.Monitoring);
            Assert.True(Spy_Shows("CONFIG  Microsoft Simulator Link : Enabled"));
            Assert.True(Spy_Shows("INFO    Opus SimLink Program : Version 1.28"));
            Control<CheckBox>("Disable_Traffic_CheckBox").Checked = true;
            Assert.True(Spy_Shows("CONFIG  Microsoft Simulator Traffic : Disabled"));
            FSSystem.Spy.Location = new Point(60, 70);
            FSSystem.Spy.ClientSize = new Size(400, 200);
            // The form is closed while the monitor is still open, which is what brings the monitor
            // back on the next Start.
            form.Close();
            FSSystem.Spy.Close();
            Assert.False(FSSystem.Monitoring);

            // Both statics are overwritten, so the restored 60,70 and 400 by 200 must come from
            // the saved settings.
            FSSystem.Spy_Form_Xpos = FSSystem.Spy_Client_Width = 100;
            Start();
            Assert.True(FSSystem.Monitoring);
            Assert.Equal(new Point(60, 70), FSSystem.Spy.Location);
            Assert.Equal(new Size(400, 200), FSSystem.Spy.ClientSize);
            Control<Button>("Spy_Button").PerformClick();
            Assert.False(FSSystem.Monitoring);
            Assert.Null(FSSystem.Spy);
        }

        [Fact]
        public void HiddenDataAndDetailAreLeftOut()
        {
            FSSystem.Toggle_Spy();
            MonitorDlg spy = FSSystem.Spy;
            FSSystem.Spy_Hide_Data = true;
            FSSystem.Show_Spy_Msg(MonitorDlg.Type.DATA, "data line", "", "");
            // With only data hidden, an IPC message still shows, with its two detail strings
            // joined by " : ".
            FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "shown line", "first", "second");
            FSSystem.Spy_Hide_Data = false;
            FSSystem.Spy_Hide_Detail = true;
            FSSystem.Show_Spy_Msg(MonitorDlg.Type.IPC, "plain line", "third", "fourth");
            // With detail hidden, this dump is left out entirely, so "AB CD" never appears.
            spy.Display_Msg(MonitorDlg.Mode.DEBUG, 2, new byte[] { 0xAB, 0xCD, 0xEF }, "", "");
            FSSystem.Spy_Hide_Detail = false;
            // The count of 2 limits the dump to the first two bytes: "7E 01" appears and EF does
            // not.
            spy.Display_Msg(MonitorDlg.Mode.DEBUG, 2, new byte[] { 0x7E, 0x01, 0xEF }, "", "");

            Assert.False(Spy_Shows("data line"));
            Assert.True(Spy_Shows("shown line : first : second"));
            Assert.True(Spy_Shows("plain line"));
            Assert.False(Spy_Shows("third"));
            Assert.False(Spy_Shows("AB CD"));
            Assert.True(Spy_Shows("DEBUG   7E 01 "));
            Assert.False(Spy_Shows("EF"));
        }
    }
}
