/*
 * Tests the transfers between Form1 and the module. It checks what the automatic read and the Read
 * button ask for and where payloads land, what Write sends and stores, defaults, cancel, resends
 * when nothing answers, the missing module, event reports, the USB log, CID filters and the remote
 * server, and the one-shot commands after a write. With default settings a read sends each command
 * in ReadCmds. A write sends each of them less 0x10, then reads everything back, so write tests
 * wait for "Reading complete". Tests preset module memory through OpenAndRead's action or
 * Module.Memory and check both controls and stored bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace CommunicatorCS.Tests
{
    public class TransferTests : FormTest
    {
        /// <summary>
        /// The read sequence under default settings, in order; 0x86, 0x87 and 0x88 are left out,
        /// though 0x87 is read once REMOTE is set.
        /// </summary>
        private static readonly byte[] ReadCmds = { 0x40, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4A, 0x4B, 0x4C, 0x4D, 0x4E, 0x4F, 0x60, 0x61, 0x62, 0x69, 0x6A, 0x85 };

        /// <summary>
        /// Waits for the read-back that ends every write.
        /// </summary>
        private void StartWrite()
        {
            Click("buttonWR_Click");
            WaitStatus("Reading complete");
        }

        [Fact]
        public void AutoReadAndReadButton_ShowWhatTheModuleHolds()
        {
            OpenAndRead(null, m =>
            {
                m.Memory[0x46][3] = 0x13; // CH2 Kronos, CH1 SIA
                m.Memory[0x4E][0] = 0x1D; // 7507 s = 2 h 5 min 7 s
                m.Memory[0x4E][1] = 0x53;
                m.Memory[0x4D][0] = 2;
                m.Memory[0x69][0] = 1; // DSC
                // The field value 3, shifted into place and stored big-endian at offset 4, must
                // show as comboBox_ASPERIOD index 3.
                BE(m.Memory[0x60], 4, 3u << AllData.KRAS_LanPeriodicalShift);
                // Four fields OR'd into one big-endian word at offset 12; each combo index must
                // equal its field value: 2, 1, 4, 5.
                BE(m.Memory[0x60], 12, 2u << AllData.KRAS_Rez_EvLogP_Shift | 1u << AllData.KRAS_Rez_TechInfoP_Shift | 4u << AllData.KRAS_Rez_MoDetP_Shift | 5u << AllData.KRAS_Rez_PingP_Shift);
            });
            Assert.Equal(ReadCmds, Sent().Select(f => f[0]));
            // Every read frame carries 0 in the byte after the command.
            Assert.All(Sent(), f => Assert.Equal(0, f[1]));
            // 0x13 splits into nibbles: low 3 gives CH1 index 3 and high 1 gives CH2 index 1;
            // later 0x02 gives 2 and 0.
            Assert.Equal(3, Cbx("comboBoxCH1protocol").SelectedIndex);
            Assert.Equal(1, Cbx("comboBoxCH2protocol").SelectedIndex);
            // 7507 s is 2 * 3600 + 5 * 60 + 7, so the h, m and s boxes show 2, 5 and 7.
            Assert.Equal(new[] { 2, 5, 7 }, new[] { Cbx("comboBoxHB_h").SelectedIndex, Cbx("comboBoxHB_m").SelectedIndex, Cbx("comboBoxHB_s").SelectedIndex });
            Assert.Equal(2, Cbx("comboBoxCommCP").SelectedIndex);
            Assert.Equal(1, Cbx("comboBoxCpSetup").SelectedIndex);
            Assert.Equal(3, Cbx("comboBox_ASPERIOD").SelectedIndex);
            Assert.Equal(new[] { 2, 1, 4, 5 }, new[] { "comboBoxAsPerEv", "comboBoxAsPerTI", "comboBoxAsPerZ", "comboBox_ASPINGPERIOD" }.Select(n => Cbx(n).SelectedIndex));
            C<TabControl>("tabControl1").SelectedTab = C<TabPage>("tabPage3");
            // With all-zero memory the names test shows all six panels; this preset hides pnl_o_n
            // and pnl_t_n.
            Assert.Equal(new[] { true, false, true, true, true, false }, new[] { "pnl_z_n", "pnl_o_n", "pnl_m_n", "pnl_u_n", "pnl_p_n", "pnl_t_n" }.Select(n => C<Panel>(n).Visible));

            // Changed between the two reads, so the new CH values can only come from the Read
            // button's fresh read.
            Module.Memory[0x46][3] = 0x02;
            Click("buttonRD_Click");
            WaitStatus("Reading complete");
            // The Read button sends the same 22 commands again, 44 frames in all.
            Assert.Equal(2 * ReadCmds.Length, Sent().Count);
            Assert.Equal(2, Cbx("comboBoxCH1protocol").SelectedIndex);
            Assert.Equal(0, Cbx("comboBoxCH2protocol").SelectedIndex);
        }

        [Fact]
        public void Write_SendsEveryItemAndReadsBackTheSameValues()
        {
            OpenAndRead();
            Cbx("comboBoxCH1protocol").SelectedIndex = 3;
            Cbx("comboBoxHB_h").SelectedIndex = 2;
            Cbx("comboBoxHB_m").SelectedIndex = 5;
            Cbx("comboBoxHB_s").SelectedIndex = 7;
            Cbx("comboBoxCpSetup").SelectedIndex = 1;
            Cbx("comboBoxAsPerEv").SelectedIndex = 2;
            int n = Sent().Count;
            // SiustiData sets the bar before each frame it sends; one DoEvents may run the whole write.
            var progress = new HashSet<int>();
            // OnDataSend is raised in Send right after the module takes the frame, so the bar
            // value is recorded at each send while SiustiFlags is non-zero.
            Usb.OnDataSend += (s, e) => { if (C<ulong>("SiustiFlags") != 0) progress.Add(C<ProgressBar>("progressBar1").Value); };
            Click("buttonWR_Click");
            // Checked right after the click, before any pumping, while the write is under way.
            Assert.Equal("Writing...", Status);
            Assert.True(C<Button>("buttonCANCEL").Enabled);
            Assert.True(Pump(() => Status == "Reading complete"));
            // At least one recorded value lies strictly between 0 and 100, so the bar moved during
            // the write.
            Assert.Contains(progress, v => v > 0 && v < 100);

            // Each write command is its read command less 0x10, for example 0x40 to 0x30 and 0x85
            // to 0x75; all writes go out before all reads, in the same order.
            byte[] writes = ReadCmds.Select(c => (byte)(c - 0x10)).ToArray();
            Assert.Equal(writes.Concat(ReadCmds), Sent().Skip(n).Select(f => f[0]));
            // CH1 index 3 and CH2 index 0 pack into 0x03 in byte 3, the same nibble layout as
            // 0x13.
            Assert.Equal(new byte[] { 0, 0, 0, 3 }, Module.Memory[0x46].Take(4));
            // h, m and s of 2, 5 and 7 give 7507 = 0x1D53, stored big-endian in the first two
            // bytes.
            Assert.Equal(new byte[] { 0x1D, 0x53, 0, 0 }, Module.Memory[0x4E].Take(4));
            Assert.Equal(new byte[] { 1, 0, 0, 0 }, Module.Memory[0x69].Take(4));
            Assert.Equal(new byte[] { 0x08, 0, 0, 0 }, Module.Memory[0x60].Skip(12).Take(4));
            Assert.Equal(3, Cbx("comboBoxCH1protocol").SelectedIndex);
            Assert.Equal(new[] { 2, 5, 7 }, new[] { Cbx("comboBoxHB_h").SelectedIndex, Cbx("comboBoxHB_m").SelectedIndex, Cbx("comboBoxHB_s").SelectedIndex });
            Assert.Equal(1, Cbx("comboBoxCpSetup").SelectedIndex);
            Assert.Equal(2, Cbx("comboBoxAsPerEv").SelectedIndex);
        }

        [Fact]
        public void Defaults_ResetControlsAndAreWritten()
        {
            // Non-zero values are preset so the reset to defaults is visible.
            OpenAndRead(null, m => { m.Memory[0x46][3] = 0x13; m.Memory[0x69][0] = 1; });
            Click("buttonDefault_Click");
            Assert.Equal(0, Cbx("comboBoxCH1protocol").SelectedIndex);
            Assert.Equal(0, Cbx("comboBoxCH2protocol").SelectedIndex);
            Assert.Equal(0, Cbx("comboBoxCpSetup").SelectedIndex);
            StartWrite();
            Assert.Equal(new byte[] { 0, 0, 0, 0 }, Module.Memory[0x46].Take(4));
            Assert.Equal(0, Module.Memory[0x69][0]);
            // BitConverter uses the machine's byte order, little-endian on x86 and x64: 1500 =
            // 0x05DC gives 0xDC, 0x05.
            Assert.Equal(BitConverter.GetBytes((ushort)1500), Module.Memory[0x6A].Take(2));
        }

        [Fact]
        public void Cancel_StopsTransferAndIgnoresLateAnswers()
        {
            OpenAndRead(null, m => m.Memory[0x40][0] = 7);
            int n = Sent().Count;
            Click("buttonRD_Click");
            // Cancel is clicked before any pumping, so the answer to the first read command has
            // not been handled yet.
            Click("buttonCANCEL_Click");
            Assert.Equal("Cancelled", Status);
            Assert.True(C<Button>("buttonRD").Enabled);
            Assert.False(C<Button>("buttonCANCEL").Enabled);
            // The wait must time out: within 1 s no frame goes out beyond the first read command
            // and the status stays "Cancelled".
            Assert.False(Pump(() => Sent().Count > n + 1 || Status != "Cancelled", 1000));
            // The module's 0x40 payload starts with 7, yet priimami.MAC[0] stays 0 after the
            // cancel.
            Assert.Equal(0, C<AllData>("priimami").MAC[0]);
            Assert.Equal(0ul, C<ulong>("PriimtiFlags"));
        }

        [Fact]
        public void NoAnswer_ResendsThreeTimesThenStops()
        {
            OpenAndRead();
            int n = Sent().Count;
            // Puts the form in the state of a running write before a single command goes out.
            Call(form, "SetButtons", false);
            SetF(form, "SiustiFlags", 1ul);
            // The module does not know 0x99, so Answer returns null and no reply ever arrives.
            form.WR_USB(new byte[] { 0x99 });
            C<Timer>("timerCmdTimeOut").Enabled = true;
            WaitStatus("No answer from the module");
            // 4 frames: the first send plus three resends, after which the flags are cleared and
            // the timer stops.
            Assert.Equal(4, Sent().Skip(n).Count(f => f[0] == 0x99));
            Assert.Equal(0ul, C<ulong>("SiustiFlags"));
            Assert.False(C<Timer>("timerCmdTimeOut").Enabled);
        }

        [Fact]
        public void NoModule_ReadAndWriteSayNotPresentOnceAndStop()
        {
            Open();
            Usb.Unplug();
            // After Unplug the automatic read timer must stop, and no dialog may appear.
            Assert.True(Pump(() => !C<Timer>("timerAutoUsbReadDelay").Enabled));
            Assert.Empty(messages);
            int n = Sent().Count;
            foreach (string button in new[] { "buttonRD_Click", "buttonWR_Click" })
            {
                Click(button);
                // Each button shows "device is not present" once and ends with no cancel button
                // and no timeout timer.
                WaitStatus("No answer from the module");
                Assert.False(C<Button>("buttonCANCEL").Enabled);
                Assert.False(C<Timer>("timerCmdTimeOut").Enabled);
            }
            Assert.Equal(2, messages.Count);
            Assert.All(messages, m => Assert.Contains("device is not present", m));
            // No frame goes out while the module is unplugged.
            Assert.Equal(n, Sent().Count);
        }

        [Fact]
        public void ModuleEvent_IsLoggedInDebugTabAndMessagesWindow()
        {
            Open("DEBUG\n");
            RichTextBox debug = C<RichTextBox>("richTextBox1");
            // RegisterHandle reports the power-on reset once; the debug tab numbers entries with
            // three digits and Form2's list with five.
            Assert.True(Pump(() => debug.Text.Length > 0));
            Assert.Equal("001) Power-on reset\n", debug.Text);
            Assert.Equal("00001) Power-on reset", C<Form2>("secondForm").listBox1.Items[0]);
            // Opening the main window creates its handle again; the module does not reset again.
            Form4 status = C<Form4>("frm4");
            // The button shows the main window; the wait must time out after 500 ms with no second
            // entry.
            Call(status, "button1_Click", status, EventArgs.Empty);
            Assert.False(Pump(() => C<Form2>("secondForm").listBox1.Items.Count > 1, 500));
            // A code with no description gets generic text containing the decimal code.
            Assert.Equal("Unknown error, error code: 99", Call(form, "getEventDescription", (byte)99));
        }

        [Fact]
        public void UsbLog_LogsFramesBothWaysAndSaves()
        {
            OpenAndRead("USBLOG\n");
            Assert.True(C<Button>("btn_save_usblog").Visible);
            List<string> log = C<List<string>>("USBLOG");
            // Sent frames are logged ending in " > 40"; answers are logged as hex bytes joined by
            // dashes, and the 0x40 answer echoes its command followed by a zeroed payload.
            Assert.Contains(log, l => l.EndsWith(" > 40"));
            Assert.Contains(log, l => l.Contains(" < 40-00-00"));
            Click("btn_save_usblog_Click");
            // Saving writes exactly the log lines to usblog.txt in Dir, and the status ends with
            // that name.
            Assert.Equal(log, File.ReadAllLines(Path.Combine(Dir, "usblog.txt")));
            Assert.EndsWith("usblog.txt", Status);
        }

        [Fact]
        public void CidFiltersAndRemoteServer_AreReadAndWrittenBack()
        {
            // Two 8-byte filters, the size the module copies for each filter.
            byte[] first = { 1, 2, 3, 4, 5, 6, 7, 8 }, second = { 9, 10, 11, 12, 13, 14, 15, 16 };
            OpenAndRead("CIDFIL\nREMOTE\n", m =>
            {
                // The module answers 0x83 frame 254 with count 2, max 16 and the UTF-16 name, and
                // frames 0 and 1 with each filter's bytes.
                m.CidFilterName = "Office";
                m.CidFilters.Add(first);
                m.CidFilters.Add(second);
                m.Memory[0x87][0] = (byte)'h';
            });
            AllData read = C<AllData>("priimami");
            Assert.Equal("Office", read.cidfiltainame);
            Assert.Equal(16, read.cidfiltraimax);
            Assert.Equal(new[] { first, second }, read.cidfiltrai);
            Assert.Equal((byte)'h', read.RemoteServerAddr[0]);

            // The module is emptied so the write must restore everything from the form's data.
            Module.CidFilters.Clear();
            Module.CidFilterName = "";
            Module.Memory[0x87][0] = 0;
            int n = Sent().Count;
            StartWrite();
            // Filter writes go as 0x73 frames: 255 clears all, 254 sets the name, then one frame
            // for each filter index, 0 and 1.
            Assert.Equal(new byte[] { 255, 254, 0, 1 }, Sent().Skip(n).Where(f => f[0] == 0x73).Select(f => f[1]));
            Assert.Equal("Office", Module.CidFilterName);
            Assert.Equal(new[] { first, second }, Module.CidFilters);
            Assert.Equal((byte)'h', Module.Memory[0x87][0]);

            // With no filters in the form, the write still clears and names but sends no filter
            // frames, leaving the module's list empty.
            C<AllData>("priimami").cidfiltrai.Clear();
            n = Sent().Count;
            StartWrite();
            Assert.Equal(new byte[] { 255, 254 }, Sent().Skip(n).Where(f => f[0] == 0x73).Select(f => f[1]));
            Assert.Empty(Module.CidFilters);
        }

        [Fact]
        public void AlarmServerOneShots_AreSentOnceAfterTheWrite()
        {
            // Three KRAS flags OR'd into the big-endian word at offset 4.
            OpenAndRead(null, m => BE(m.Memory[0x60], 4, AllData.KRAS_SendEvents | AllData.KRAS_SendProject | AllData.KRAS_RemoteControlEnabled));
            int n = Sent().Count;
            Click("buttonWR_Click");
            // The condition also waits for 0x56, the last one-shot, as well as the final status.
            Assert.True(Pump(() => Sent().Any(f => f[0] == 0x56) && Status == "Reading complete" && C<Button>("buttonRD").Enabled));
            List<byte> cmds = Sent().Skip(n).Select(f => f[0]).ToList();
            // Each one-shot is sent exactly once, in the order 0x53, 0x55, 0x56.
            Assert.Equal(new byte[] { 0x53, 0x55, 0x56 }, cmds.Where(c => c == 0x53 || c == 0x55 || c == 0x56));
            // 0x53 follows 0x75, the write for 0x85 and the last write command.
            Assert.True(cmds.IndexOf(0x53) > cmds.IndexOf(0x75));
            // Every one-shot frame carries 1 in the byte after the command.
            Assert.All(Sent().Where(f => f[0] == 0x53 || f[0] == 0x55 || f[0] == 0x56), f => Assert.Equal(1, f[1]));
        }
    }
}
