/*
 * Checks what Form1 does at start-up and when the module comes and goes. It covers the
 * settings.ini lines the form writes or keeps, the language and tabs it shows, how the product
 * string decides the period selectors and the automatic read, what unplugging and plugging again
 * do to timers and windows, and the default rows on the names tab. Each test opens a fresh form
 * and calls the port's Plug and Unplug directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UsbLibrary;
using Xunit;

namespace CommunicatorCS.Tests
{
    public class StartTests : FormTest
    {
        [Fact]
        public void Start_WithoutSettings_WritesEnglishAndShowsStatusWindow()
        {
            Open();
            // With no file, the form writes exactly one line, "LANG EN".
            Assert.Equal("LANG EN", File.ReadAllText(SettingsPath).Trim());
            Assert.Equal("Read", C<Button>("buttonRD").Text);
            Assert.Equal("  CommunicatorCS v1.0", form.Text);
            // tabPage4 and tabPage5 appear only when settings ask for them: DEBUG adds tabPage4,
            // and THERMO adds tabPage5 in the thermostat tests.
            Assert.DoesNotContain(C<TabPage>("tabPage4"), C<TabControl>("tabControl1").TabPages.Cast<TabPage>());
            Assert.DoesNotContain(C<TabPage>("tabPage5"), C<TabControl>("tabControl1").TabPages.Cast<TabPage>());
            Assert.True(C<Form4>("frm4").Visible);
        }

        [Fact]
        public void Start_LithuanianWithDebug_TranslatesAndShowsDebugTab()
        {
            Open("LANG LT\nDEBUG\n");
            Assert.Equal("Nuskaityti", C<Button>("buttonRD").Text);
            // ParamPair keeps its box in a field named textBox, reached by reflection.
            Assert.Equal("Zona 01", F<TextBox>(C<ParamPair[]>("z_names")[0], "textBox").Text);
            Assert.Contains(C<TabPage>("tabPage4"), C<TabControl>("tabControl1").TabPages.Cast<TabPage>());
            Assert.Equal("LT", Cbx("comboBoxLang").SelectedItem);
        }

        [Fact]
        public void Language_ChoosingHu_RewritesLangLineAndKeepsOthers()
        {
            Open("LANG LT\nDEBUG\n");
            // The file must come back unchanged before the language changes, so the next assertion
            // shows only the change.
            Assert.Equal(new[] { "LANG LT", "DEBUG" }, File.ReadAllLines(SettingsPath));
            // Index 2 selects HU; only the LANG line is rewritten and DEBUG stays, while the
            // notice is still shown in the current language, LT.
            Cbx("comboBoxLang").SelectedIndex = 2;
            Assert.Equal(new[] { "LANG HU", "DEBUG" }, File.ReadAllLines(SettingsPath));
            Assert.Contains(messages, m => m.Contains("Kalba pasikeis"));
        }

        [Theory]
        [InlineData("LAN module v1.40", true, true)]
        [InlineData("LAN module v1.20", false, true)]
        [InlineData("LAN module v1.10", false, false)]
        public void Connect_ShowsModuleAndPeriodSelectorsByVersion(string product, bool periods, bool autoRead)
        {
            // Set before Open so the port reports this product when the form connects.
            Environment.SetEnvironmentVariable("LANMODULE_PRODUCT", product);
            Open();
            // The label is built from the product, two spaces, "SN: " and the serial, whose
            // default is 12345.
            Assert.Equal(product + "  SN: 12345", C<Label>("label1").Text);
            Assert.Equal(product + "  SN: 12345", C<Form4>("frm4").label3.Text);
            // The tab must be selected because Control.Visible reads false for a control whose tab
            // page is not shown.
            C<TabControl>("tabControl1").SelectedTab = C<TabPage>("tabPage2");
            Assert.Equal(periods, Cbx("comboBoxAsPerEv").Visible);
            Assert.Equal(periods, Cbx("comboBox_ASPINGPERIOD").Visible);
            // v1.40 shows both period selectors and starts the automatic read; v1.20 hides the
            // selectors but still reads; v1.10 does neither and raises the incompatibility message
            // instead.
            Assert.Equal(autoRead, C<Timer>("timerAutoUsbReadDelay").Enabled);
            Assert.Equal(!autoRead, messages.Any(m => m.Contains("incompatible with this version")));
        }

        [Fact]
        public void Disconnect_StopsTimersAndBringsBackStatusWindow()
        {
            Open();
            Form4 status = C<Form4>("frm4");
            // Enabled by hand so the test can see Unplug turn them off.
            C<Timer>("tmr_read_usr_reg_allowed").Enabled = true;
            C<Timer>("tmr_fw_upg").Enabled = true;
            Usb.Unplug();
            Assert.Equal("LAN module disconnected", C<Label>("label1").Text);
            Assert.Equal("Connect the LAN module to a USB port", status.label3.Text);
            Assert.False(C<Timer>("tmr_read_usr_reg_allowed").Enabled);
            Assert.False(C<Timer>("tmr_fw_upg").Enabled);

            Usb.Plug();
            // The status window's button shows the main window, setting _canShow and
            // ShowInTaskbar.
            Call(status, "button1_Click", status, EventArgs.Empty);
            Assert.True(C<bool>("_canShow"));
            Assert.True(form.ShowInTaskbar);
            // A second unplug hides the main window again and shows a new Form4 instance rather
            // than the old one.
            Usb.Unplug();
            Assert.False(C<bool>("_canShow"));
            Assert.False(form.ShowInTaskbar);
            Assert.NotSame(status, C<Form4>("frm4"));
            Assert.True(C<Form4>("frm4").Visible);
        }

        [Fact]
        public void Names_OneDefaultRowEach_ConnectRestoresDefaultsAndHidesPanels()
        {
            OpenAndRead();
            C<TabControl>("tabControl1").SelectedTab = C<TabPage>("tabPage3");
            string[] panels = { "pnl_z_n", "pnl_o_n", "pnl_m_n", "pnl_u_n", "pnl_p_n", "pnl_t_n" };
            string[] first = { "Zone 01", "PGM 01", "Module 00", "User 00", "Partition 01", "Timer 01" };
            // Users run from "User 00" to "User 63", so 64 rows are numbered from zero, while
            // zones and the other names start at 01.
            int[] rows = { 64, 16, 16, 64, 8, 16 };
            for (int i = 0; i < panels.Length; i++)
            {
                TextBox[] boxes = C<Panel>(panels[i]).Controls.OfType<TextBox>().ToArray();
                Assert.Equal(rows[i], boxes.Length);
                Assert.Equal(first[i], boxes[0].Text);
                Assert.True(C<Panel>(panels[i]).Visible);
            }
            TextBox user = C<Panel>("pnl_u_n").Controls.OfType<TextBox>().Last();
            Assert.Equal("User 63", user.Text);
            // The edit must not survive a reconnect: after Unplug and Plug the box is back at its
            // default and pnl_z_n is hidden.
            user.Text = "Alice";
            Usb.Unplug();
            Usb.Plug();
            Assert.Equal("User 63", user.Text);
            Assert.False(C<Panel>("pnl_z_n").Visible);
        }
    }
}
