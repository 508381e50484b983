/*
 * Runs the USB exchange with the module from the main form: a read asks for each item in turn and
 * stores the answers, and a write sends the edited settings. FillActiveUsbCmd orders the commands,
 * and the PriimtiFlags or SiustiFlags bitmask marks which items are still pending, with
 * CurrentFlag and LastUsbCmd naming the request in flight. Each answer arrives in
 * usb_OnDataRecieved, which clears the item's bit and calls PriimtiData or SiustiData for the next
 * step, while timerCmdTimeOut resends a request that gets no answer. After a read ShowData fills
 * the controls, and before a write ApplyControls takes them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using UsbLibrary;

namespace CommunicatorCS
{
    public partial class Form1 : Form
    {
        private bool DEBUG;
        /// <summary>
        /// Feature flags decide which optional items FillActiveUsbCmd adds; Feature_UsbLoggingEn
        /// also turns on the USBLOG lines.
        /// </summary>
        private bool Feature_DirectEnabled;
        private bool Feature_CidFilterEdit;
        private bool Feature_ThermoEdit;
        private bool Feature_UsbLoggingEn;
        private bool Feature_RemoteServerEdit;
        private bool Feature_PERIODS_SETUP;
        /// <summary>
        /// UsbConnected gates both the delayed automatic read and every one-shot send.
        /// </summary>
        private bool UsbConnected;
        /// <summary>
        /// Set by Cancel and cleared at each start; while it is set, a read that runs out of
        /// pending items does not show its data.
        /// </summary>
        private bool aborted;
        private bool langCmbxEn;
        internal bool _canShow;
        private short versionIn16;
        private UInt32 SerNum;
        private Localizer Loc;
        private LogData Logas;
        private Form4 frm4;
        internal Form2 secondForm;
        private Form thirdForm;

        /// <summary>
        /// The frame last sent; an answer counts only when its first byte matches this, and a
        /// timeout resends it unchanged.
        /// </summary>
        private byte[] LastUsbCmd;
        /// <summary>
        /// Number of valid entries at the start of ActiveUsbCmd, set by FillActiveUsbCmd.
        /// </summary>
        private int ActiveUsbCmdCnt;
        /// <summary>
        /// Resends of the current request, reset to zero each time PriimtiData sends a new one.
        /// </summary>
        private int RetryCnt;
        /// <summary>
        /// progressCurrent over progressMax gives the bar's percentage.
        /// </summary>
        private int progressCurrent;
        private int progressMax;
        /// <summary>
        /// Index of the next caller ID filter frame to request or store.
        /// </summary>
        private int cidfil_nr;
        private int frm1PranCnt;
        /// <summary>
        /// Bit i set in SiustiFlags or PriimtiFlags means the item at ActiveUsbCmd index i still
        /// waits to be written or read.
        /// </summary>
        private UInt64 SiustiFlags;
        private UInt64 PriimtiFlags;
        /// <summary>
        /// The bit of the item now in flight; usb_OnDataRecieved clears it from the pending mask
        /// once the item is done.
        /// </summary>
        private UInt64 CurrentFlag;
        /// <summary>
        /// Thermostat number and frame part sent with the next 0x82 request.
        /// </summary>
        private byte th_nr;
        private byte th_prt;
        /// <summary>
        /// CommCP and HBInt are kept apart from priimami; PriimtiItem fills them, and ShowData and
        /// ApplyControls use them.
        /// </summary>
        private byte CommCP;
        private ushort HBInt;
        // One-shot commands asked for by the last write, sent once no transfer runs.
        private bool sendEventsReq;
        private bool sendProjectReq;
        private bool remoteControlReq;

        /// <summary>
        /// Parallel lists: sys_names_panels[i] and sys_names_labels[i] are shown or hidden
        /// together.
        /// </summary>
        private List<ParamPair[]> sys_names;
        private List<Panel> sys_names_panels;
        private List<Label> sys_names_labels;

        /// <summary>
        /// Puts the default names back: in the user rows when users is set, in all the other rows
        /// when system is set.
        /// </summary>
        private void SysNames_SetDefault(bool users, bool system)
        {
            foreach (ParamPair[] rows in sys_names)
            {
                foreach (ParamPair row in rows)
                {
                    // Rows of type u are user rows; all others count as system rows.
                    if (row.type == "u" ? users : system)
                    {
                        row.textBox.Text = row.defaultName;
                    }
                }
            }
        }

        /// <summary>
        /// Shows the name panels that the panel bus type read from the module has, or hides them all.
        /// </summary>
        private void SysNames_ShowHidePanels(bool show)
        {
            // The bus field picks a row of sys_names_pnl_for_cp; a value past its first dimension
            // hides every panel.
            uint bus = priimami.BUS_SETUP & AllData.BusSetup_BusMsk;
            for (int i = 0; i < sys_names_panels.Count; i++)
            {
                bool visible = show && bus < sys_names_pnl_for_cp.GetLength(0) && sys_names_pnl_for_cp[bus, i];
                sys_names_panels[i].Visible = visible;
                sys_names_labels[i].Visible = visible;
            }
        }

        private void comboBoxLang_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only acts while langCmbxEn is set, so selection changes made while it is clear write
            // nothing.
            if (langCmbxEn)
            {
                // Prefers the settings file in the application data folder and falls back to the
                // local one when that does not exist; a missing file gives an empty list.
                var settings_path = settings_path_appdata;
                if (!File.Exists(settings_path))
                    settings_path = settings_path_local;
                List<string> lines = new List<string>();
                if (File.Exists(settings_path))
                    lines.AddRange(File.ReadAllLines(settings_path));
                // Every line holding LANG in any letter case is dropped, so the file keeps exactly
                // one LANG line, placed first.
                lines.RemoveAll(l => l.ToUpper().Contains("LANG"));
                lines.Insert(0, "LANG " + comboBoxLang.SelectedItem);
                File.WriteAllLines(settings_path, lines);
                MessageBox.Show(Loc.Get("str_the_language_changes_at_the_next_start"));
            }
        }

        /// <summary>
        /// Lists the items of a transfer: the read commands first, then the one-shots, which are
        /// never read. An item's bit in SiustiFlags and PriimtiFlags is its index here.
        /// </summary>
        private void FillActiveUsbCmd()
        {
            // The read items in request order; 0x63, 0x65 and 0x66 go last because ReadItemCnt and
            // the flag masks count only what precedes 0x63. With no features there are 22 read
            // items, with all of them 27, so the list holds at most 30 entries.
            List<byte> cmds = new List<byte>() { 0x40, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4A, 0x4B, 0x4C, 0x4D, 0x4E, 0x4F, 0x60, 0x61, 0x62, 0x69, 0x6A, 0x85 };
            if (Feature_ThermoEdit) cmds.Add(0x82);
            if (Feature_CidFilterEdit) cmds.Add(0x83);
            if (Feature_RemoteServerEdit) cmds.AddRange(new byte[] { 0x86, 0x87, 0x88 });
            cmds.AddRange(new byte[] { 0x63, 0x65, 0x66 });
            // Entries of ActiveUsbCmd past ActiveUsbCmdCnt are left as they were.
            cmds.CopyTo(ActiveUsbCmd);
            ActiveUsbCmdCnt = cmds.Count;
        }

        /// <summary>The number of read items, that is the index of the first one-shot.</summary>
        private int ReadItemCnt()
        {
            // Relies on 0x63 being first after the read items: with no features it sits at index
            // 22, so 22 items are read.
            return GetActiveUsbCmdIdxByCMD(0x63);
        }

        private void SetButtons(bool idle)
        {
            buttonWR.Enabled = idle;
            buttonRD.Enabled = idle;
            buttonDefault.Enabled = idle;
            // Cancel is enabled only while a transfer runs.
            buttonCANCEL.Enabled = !idle;
        }

        private void buttonRD_Click(object sender, EventArgs e)
        {
            FillActiveUsbCmd();
            // Clears the previous data so that multi-frame lists such as thermostats and caller ID
            // filters are built afresh.
            priimami.isvalytiAllData();
            last_th_idx = -1;
            cbx_th_sel.Items.Clear();
            // The frame counters, the frame buffer and cidfil_nam are reset so the 0x82 and 0x83
            // requests start from thermostat 0, frame 0 and the name frame.
            th_nr = 0;
            th_prt = 0;
            inreps.Clear();
            cidfil_nr = 0;
            cidfil_nam = true;
            aborted = false;
            progressCurrent = 0;
            progressMax = ReadItemCnt();
            // One bit per read item: for 22 items, (1 << 22) - 1 = 0x3FFFFF.
            PriimtiFlags = ((UInt64)1 << progressMax) - 1;
            SetButtons(false);
            labelStatus.Text = Loc.Get("str_reading");
            PriimtiData();
        }

        /// <summary>
        /// Requests the lowest pending item in PriimtiFlags and arms the timeout timer. When nothing
        /// is pending and the run was not aborted, it shows what was read.
        /// </summary>
        public void PriimtiData()
        {
            byte ii = 0;
            // Controls may only be touched on the UI thread, so a call from another thread re-runs
            // there and returns.
            if (progressBar1.InvokeRequired)
            {
                this.Invoke(new PriimtiDataDelegate(PriimtiData));
                return;
            }
            if (progressMax != 0)
            {
                // Example: 11 of 22 items done gives 50.
                progressBar1.Value = progressCurrent * 100 / progressMax;
            }
            // Turning the timer off and on again starts a fresh timeout for the new request; with
            // nothing left it stays off.
            timerCmdTimeOut.Enabled = false;
            if (PriimtiFlags != 0)
            {
                timerCmdTimeOut.Enabled = true;
                RetryCnt = 0;
                // Finds the lowest pending bit; the loop ends because PriimtiFlags is nonzero. For
                // 0x3FFFFC, ii stops at 2.
                while (((PriimtiFlags >> ii) & 1ul) == 0) { ii++; }
                CurrentFlag = GetActiveUsbCmdFlgByCMD(ActiveUsbCmd[ii]);
                switch (ActiveUsbCmd[ii])
                {
                    // Thermostats are read frame by frame, naming the thermostat and the part
                    // wanted.
                    case 0x82: WR_USB(new byte[] { 0x82, th_nr, th_prt }); break;
                    // The first caller ID filter request asks for the name frame (254), later ones
                    // for filter cidfil_nr.
                    case 0x83: WR_USB(cidfil_nam ? (byte)254 : (byte)cidfil_nr, 0x83); break;
                    default: WR_USB(ActiveUsbCmd[ii]); break;
                }
            }
            else if (aborted == false)
            {
                CurrentFlag = 0;
                SetButtons(true);
                labelStatus.Text = Loc.Get("str_reading_complete");
                ShowData();
                SysNames_ShowHidePanels(true);
                // WndProc polls these too, but no window message may follow the end of a transfer.
                processPanelSendEvents();
                processPanelSendProject();
                processRemoteControlOn();
            }
        }

        private static uint BigEndian32(byte[] d, int i)
        {
            // Reads four bytes most significant first: 01 02 03 04 gives 0x01020304.
            return (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);
        }

        /// <summary>
        /// Stores one read answer (frame without report ID) into priimami, the reverse of
        /// SiustiData's packing. Returns true once the item's last frame is in.
        /// </summary>
        private bool PriimtiItem(byte[] d)
        {
            // d[0] echoes the command, so each payload starts at d[1].
            switch (d[0])
            {
                case 0x40: Array.Copy(d, 1, priimami.MAC, 0, 6); break;
                case 0x44: priimami.DHCP_SR = d[1]; break;
                case 0x41: Array.Copy(d, 1, priimami.IP, 0, 4); break;
                case 0x42: Array.Copy(d, 1, priimami.SNM, 0, 4); break;
                case 0x43: Array.Copy(d, 1, priimami.GW, 0, 4); break;
                case 0x45:
                    Array.Copy(d, 1, priimami.DNS, 0, 4);
                    Array.Copy(d, 5, priimami.DNS2, 0, 4);
                    break;
                // TCPCR and the alarm server words are big-endian, while 0x62, 0x69 and 0x6A are
                // read with BitConverter in the host's byte order.
                case 0x46: priimami.TCPCR = BigEndian32(d, 1); break;
                case 0x49: Array.Copy(d, 1, priimami.CH1.acount, 0, 4); break;
                case 0x47: Array.Copy(d, 1, priimami.CH1.address, 0, 50); break;
                // Ports are two bytes, high byte first.
                case 0x48: priimami.CH1.port = (ushort)(d[1] << 8 | d[2]); break;
                case 0x4c: Array.Copy(d, 1, priimami.CH2.acount, 0, 4); break;
                case 0x4a: Array.Copy(d, 1, priimami.CH2.address, 0, 50); break;
                case 0x4b: priimami.CH2.port = (ushort)(d[1] << 8 | d[2]); break;
                case 0x4d: CommCP = d[1]; break;
                case 0x4e: HBInt = (ushort)(d[1] << 8 | d[2]); break;
                case 0x4F:
                    Array.Copy(d, 1, priimami.CH1.password, 0, 16);
                    Array.Copy(d, 17, priimami.CH2.password, 0, 16);
                    break;
                case 0x60:
                    priimami.AlarmServerCMS = BigEndian32(d, 1);
                    priimami.AlarmServerSettings = BigEndian32(d, 5);
                    priimami.AlarmServerClient = BigEndian32(d, 9);
                    priimami.AlarmServerRezerved = BigEndian32(d, 13);
                    break;
                case 0x61: Array.Copy(d, 1, priimami.HBCID, 0, 3); break;
                case 0x62:
                    priimami.TCP_CONTROL_FLAGS = BitConverter.ToUInt32(d, 1);
                    priimami.TCP_SERV_PORT = BitConverter.ToUInt16(d, 5);
                    break;
                case 0x69: priimami.BUS_SETUP = BitConverter.ToUInt32(d, 1); break;
                case 0x6A: priimami.DTMF_KOT = BitConverter.ToUInt16(d, 1); break;
                case 0x85: priimami.DSC_CR = d[1]; break;
                case 0x86: Array.Copy(d, 1, priimami.RemoteServerSett, 0, 32); break;
                case 0x87: Array.Copy(d, 1, priimami.RemoteServerAddr, 0, 50); break;
                case 0x88: Array.Copy(d, 1, priimami.RemoteServerPass, 0, 16); break;
                case 0x82:
                    // [0x82, 0xFF] follows the module's last thermostat; each one has FrameCount frames.
                    if (d[1] == 0xFF) return true;
                    // Returning false keeps the 0x82 bit set, so PriimtiData asks again with the
                    // next th_nr and th_prt; two thermostats take eight frame requests plus the
                    // end request.
                    inreps.Add(d);
                    th_prt++;
                    if (th_prt >= Thermostat.FrameCount)
                    {
                        // After FrameCount frames the collected frames become one Thermostat and
                        // collection starts over for the next one.
                        priimami.termostatai.Add(new Thermostat(inreps));
                        inreps = new List<byte[]>();
                        th_nr++;
                        th_prt = 0;
                    }
                    return false;
                case 0x83:
                    // The name frame [0x83, 254, count, max, name] comes first, then one frame per filter.
                    if (cidfil_nam)
                    {
                        priimami.cidfiltraimax = d[3];
                        // Bytes 4 to 39 hold the name as UTF-16, 18 characters, padded with zeros.
                        priimami.cidfiltainame = Encoding.Unicode.GetString(d, 4, 36).TrimEnd('\0');
                        // One empty 8-byte slot per filter is added for the following frames to
                        // fill.
                        for (int i = 0; i < d[2]; i++) priimami.cidfiltrai.Add(new byte[8]);
                        cidfil_nam = false;
                    }
                    else
                    {
                        Array.Copy(d, 4, priimami.cidfiltrai[cidfil_nr], 0, 8);
                        cidfil_nr++;
                    }
                    // With a count of zero this is already true after the name frame, so no filter
                    // frames are asked for.
                    return cidfil_nr == priimami.cidfiltrai.Count;
            }
            // Single-frame items and unlisted commands are complete after one answer.
            return true;
        }

        private void usb_OnDataRecieved(object sender, DataRecievedEventArgs args)
        {
            if (InvokeRequired)
            {
                this.Invoke(new DataRecievedEventHandler(usb_OnDataRecieved), new object[] { sender, args });
            }
            else
            {
                // The report ID comes first; the frame starts after it.
                byte[] d = new byte[args.data.Length - 1];
                Array.Copy(args.data, 1, d, 0, d.Length);
                if (Feature_UsbLoggingEn)
                {
                    // Each received frame is logged in hex with a millisecond timestamp.
                    USBLOG.Add(DateTime.Now.ToString("HH:mm:ss.fff") + " < " + BitConverter.ToString(d));
                }
                // Event frames (0x90) are shown whenever they come, even during a transfer, and
                // never count as an answer.
                if (d[0] == 0x90)
                {
                    AddTextToTextBox(getEventDescription(d[1]) + "\n");
                }
                else if (LastUsbCmd != null && d[0] == LastUsbCmd[0])
                {
                    // A write in progress takes precedence over a read.
                    if (SiustiFlags != 0)
                    {
                        SiustiFlags &= ~CurrentFlag;
                        // A CurrentFlag of zero clears no bit and adds no progress, and SiustiData
                        // is still called again.
                        if (CurrentFlag != 0) progressCurrent++;
                        SiustiData();
                    }
                    else if (PriimtiFlags != 0)
                    {
                        // The read bit is cleared only on an item's last frame; PriimtiData runs
                        // either way, for the next frame of the same item or for the next item.
                        if (PriimtiItem(d))
                        {
                            PriimtiFlags &= ~CurrentFlag;
                            progressCurrent++;
                        }
                        PriimtiData();
                    }
                }
            }
        }

        /// <summary>Ends a transfer that did not complete: nothing more is sent or taken in.</summary>
        private void StopTransfer(string status)
        {
            // With both masks zero, late answers fall through usb_OnDataRecieved without effect.
            SiustiFlags = 0;
            PriimtiFlags = 0;
            timerCmdTimeOut.Enabled = false;
            // Restores the read timeout; buttonWR_Click raises it to 1000 ms.
            timerCmdTimeOut.Interval = 250;
            SetButtons(true);
            labelStatus.Text = Loc.Get(status);
        }

        private void timerCmdTimeOut_Tick(object sender, EventArgs e)
        {
            // With no device WR_USB has shown its message once; a resend would only show it again.
            if (RetryCnt < 3 && usb.SpecifiedDevice != null)
            {
                // Up to three resends; the fourth tick without an answer stops the transfer, about
                // four intervals after the request, one second when reading at 250 ms.
                RetryCnt++;
                WR_USB(LastUsbCmd);
            }
            else
            {
                StopTransfer("str_no_answer_from_the_module");
            }
        }

        private void timerAutoUsbReadDelay_Tick(object sender, EventArgs e)
        {
            // The timer turns itself off, and the read runs only if the module is still connected.
            timerAutoUsbReadDelay.Enabled = false;
            if (UsbConnected) buttonRD_Click(this, null);
        }

        private void buttonCANCEL_Click(object sender, EventArgs e)
        {
            aborted = true;
            // Clearing the one-shot requests keeps them from going out after the cancel.
            sendEventsReq = false;
            sendProjectReq = false;
            remoteControlReq = false;
            StopTransfer("str_cancelled");
        }

        private void buttonDefault_Click(object sender, EventArgs e)
        {
            // Only the form is reset; nothing is sent until Write.
            priimami.isvalytiAllData();
            ShowData();
        }

        private void buttonWR_Click(object sender, EventArgs e)
        {
            // last_th_idx is -1 when no thermostat is shown, so SaveFromIf is given an index only
            // when one is.
            if (last_th_idx != -1)
            {
                SaveFromIf(last_th_idx);
            }
            // Controls go into priimami first; siunciami then names the data SiustiData packs.
            ApplyControls();
            siunciami = priimami;
            FillActiveUsbCmd();
            progressMax = ReadItemCnt();
            // One-shots are left out of this mask; they go out later through SendOneShot when
            // their alarm server bits are set.
            SiustiFlags = ((UInt64)1 << progressMax) - 1;
            // SiustiData indexes the thermostat list, so an empty one is not sent.
            if (siunciami.termostatai.Count == 0 && Feature_ThermoEdit)
            {
                SiustiFlags &= ~GetActiveUsbCmdFlgByCMD(0x82);
                progressMax--;
            }
            th_nr = 0;
            th_prt = 0;
            cidfil_nr = 0;
            // Counters and name flags restart so thermostats and caller ID filters are sent from
            // their first frame.
            cidfil_del = true;
            cidfil_nam = true;
            progressCurrent = 0;
            // Each one-shot is requested when its bit is set in the alarm server settings being
            // written.
            sendEventsReq = (siunciami.AlarmServerSettings & AllData.KRAS_SendEvents) != 0;
            sendProjectReq = (siunciami.AlarmServerSettings & AllData.KRAS_SendProject) != 0;
            remoteControlReq = (siunciami.AlarmServerSettings & AllData.KRAS_RemoteControlEnabled) != 0;
            aborted = false;
            SetButtons(false);
            labelStatus.Text = Loc.Get("str_writing");
            // Writes wait 1000 ms per try; StopTransfer puts 250 back.
            timerCmdTimeOut.Interval = 1000;
            SiustiData();
        }

        /// <summary>
        /// Sends a one-shot that the last write asked for, once it is pending and no transfer runs.
        /// </summary>
        private void SendOneShot(ref bool request, byte cmd)
        {
            // Runs only with the request pending, the module connected and both masks clear, so it
            // never interrupts a transfer.
            if (request && UsbConnected && SiustiFlags == 0 && PriimtiFlags == 0)
            {
                // The request is cleared before sending, so each one goes out at most once.
                request = false;
                SiustiFlags = GetActiveUsbCmdFlgByCMD(cmd);
                progressCurrent = 0;
                // The bar counts just this single item.
                progressMax = 1;
                aborted = false;
                SetButtons(false);
                labelStatus.Text = Loc.Get("str_writing");
                SiustiData();
            }
        }

        private void processPanelSendEvents()
        {
            SendOneShot(ref sendEventsReq, 0x63);
        }

        private void processPanelSendProject()
        {
            SendOneShot(ref sendProjectReq, 0x65);
        }

        private void processRemoteControlOn()
        {
            SendOneShot(ref remoteControlReq, 0x66);
        }

        private static void SetIndex(ComboBox cbx, uint value)
        {
            // Out-of-range values leave the box unselected instead of throwing.
            cbx.SelectedIndex = value < cbx.Items.Count ? (int)value : -1;
        }

        /// <summary>The value with the masked field set to the combo box's index; at -1 it is unchanged.</summary>
        private static uint SetField(uint value, uint mask, int shift, ComboBox cbx)
        {
            // Example: value 0x12, mask 0xF0, shift 4 and index 3 give 0x32; an index wider than
            // the field is cut off by the mask.
            if (cbx.SelectedIndex == -1) return value;
            return (value & ~mask) | (((uint)cbx.SelectedIndex << shift) & mask);
        }

        /// <summary>Shows priimami (and CommCP, HBInt) in the controls.</summary>
        private void ShowData()
        {
            SetIndex(comboBoxCH1protocol, priimami.TCPCR & AllData.CH1protocolMask);
            SetIndex(comboBoxCH2protocol, (priimami.TCPCR & AllData.CH2protocolMask) >> 4);
            // HBInt counts seconds: 3725 shows as 1 h, 2 min, 5 s.
            SetIndex(comboBoxHB_h, HBInt / 3600u);
            SetIndex(comboBoxHB_m, HBInt % 3600u / 60);
            SetIndex(comboBoxHB_s, HBInt % 60u);
            SetIndex(comboBoxCommCP, CommCP);
            SetIndex(comboBoxCpSetup, priimami.BUS_SETUP & AllData.BusSetup_BusMsk);
            // Each period field is three bits wide, matching the 7u masks ApplyControls uses.
            SetIndex(comboBox_ASPERIOD, (priimami.AlarmServerSettings & AllData.KRAS_LanPeriodicalMask) >> AllData.KRAS_LanPeriodicalShift);
            SetIndex(comboBoxAsPerEv, (priimami.AlarmServerRezerved >> AllData.KRAS_Rez_EvLogP_Shift) & 7);
            SetIndex(comboBoxAsPerTI, (priimami.AlarmServerRezerved >> AllData.KRAS_Rez_TechInfoP_Shift) & 7);
            SetIndex(comboBoxAsPerZ, (priimami.AlarmServerRezerved >> AllData.KRAS_Rez_MoDetP_Shift) & 7);
            SetIndex(comboBox_ASPINGPERIOD, (priimami.AlarmServerRezerved >> AllData.KRAS_Rez_PingP_Shift) & 7);
            // The thermostat list is rebuilt from priimami, and -1 marks none as shown until the
            // first is selected.
            last_th_idx = -1;
            cbx_th_sel.Items.Clear();
            for (int i = 0; i < priimami.termostatai.Count; i++)
            {
                cbx_th_sel.Items.Add(Loc.Get("str_thermostat") + " " + (i + 1));
            }
            if (cbx_th_sel.Items.Count > 0) cbx_th_sel.SelectedIndex = 0;
        }

        /// <summary>Applies the controls to priimami (and CommCP, HBInt) before a write.</summary>
        private void ApplyControls()
        {
            priimami.TCPCR = SetField(priimami.TCPCR, AllData.CH1protocolMask, 0, comboBoxCH1protocol);
            priimami.TCPCR = SetField(priimami.TCPCR, AllData.CH2protocolMask, 4, comboBoxCH2protocol);
            // The interval changes only when all three parts are chosen, so a blank box keeps the
            // value read.
            if (comboBoxHB_h.SelectedIndex != -1 && comboBoxHB_m.SelectedIndex != -1 && comboBoxHB_s.SelectedIndex != -1)
            {
                // 1 h, 2 min and 5 s give 3725.
                HBInt = (ushort)(comboBoxHB_h.SelectedIndex * 3600 + comboBoxHB_m.SelectedIndex * 60 + comboBoxHB_s.SelectedIndex);
            }
            if (comboBoxCommCP.SelectedIndex != -1) CommCP = (byte)comboBoxCommCP.SelectedIndex;
            priimami.BUS_SETUP = SetField(priimami.BUS_SETUP, AllData.BusSetup_BusMsk, 0, comboBoxCpSetup);
            priimami.AlarmServerSettings = SetField(priimami.AlarmServerSettings, AllData.KRAS_LanPeriodicalMask, AllData.KRAS_LanPeriodicalShift, comboBox_ASPERIOD);
            priimami.AlarmServerRezerved = SetField(priimami.AlarmServerRezerved, 7u << AllData.KRAS_Rez_EvLogP_Shift, AllData.KRAS_Rez_EvLogP_Shift, comboBoxAsPerEv);
            priimami.AlarmServerRezerved = SetField(priimami.AlarmServerRezerved, 7u << AllData.KRAS_Rez_TechInfoP_Shift, AllData.KRAS_Rez_TechInfoP_Shift, comboBoxAsPerTI);
            priimami.AlarmServerRezerved = SetField(priimami.AlarmServerRezerved, 7u << AllData.KRAS_Rez_MoDetP_Shift, AllData.KRAS_Rez_MoDetP_Shift, comboBoxAsPerZ);
            priimami.AlarmServerRezerved = SetField(priimami.AlarmServerRezerved, 7u << AllData.KRAS_Rez_PingP_Shift, AllData.KRAS_Rez_PingP_Shift, comboBox_ASPINGPERIOD);
        }

        private void btn_save_usblog_Click(object sender, EventArgs e)
        {
            // The log goes next to the program and replaces any earlier file of that name; the
            // path is then shown as the status.
            string path = Application.StartupPath + @"\usblog.txt";
            File.WriteAllLines(path, USBLOG);
            labelStatus.Text = path;
        }
    }
}
