/*
 * Sends device settings over USB one command per call and echoes activity into two on-screen logs.
 * The WR_USB overloads build a frame whose first byte is a command code, keep a copy in
 * LastUsbCmd, and place the frame after the report id byte of an output report sized by the
 * device. SiustiData finds the lowest set bit in SiustiFlags, uses that position in ActiveUsbCmd
 * to choose a write code and payload, and sets CurrentFlag to that command's bit. It must run on
 * the UI thread and re-invokes itself otherwise. When SiustiFlags is zero and aborted is false, it
 * restores the buttons and starts a read through buttonRD_Click.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using System.Text;

using UsbLibrary;

namespace CommunicatorCS
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        private void usb_OnDataSend(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shows each message in two places: richTextBox1 with a three-digit counter, and
        /// secondForm.listBox1 with a five-digit counter and only the message's first line. If
        /// either control needs a cross-thread call, the whole method re-runs through Invoke, so
        /// each counter advances once per message.
        /// </summary>
        public void AddTextToTextBox(string str)
        {
            if (richTextBox1.InvokeRequired || secondForm.listBox1.InvokeRequired)
            {
                this.Invoke(new AddnewTextDelegate(AddTextToTextBox), new object[] { str });
                return;
            }
            frm1PranCnt++;
            secondForm.frm2PranCnt++;
            // Past 50 lines, the text up to and including the first newline is cut, so the box
            // holds about the last 50 entries. With no newline, IndexOf gives -1 and Remove(0, 0)
            // removes nothing.
            if (richTextBox1.Lines.Length > 50)
            {
                richTextBox1.Text = richTextBox1.Text.Remove(0, richTextBox1.Text.IndexOf("\n", 0) + 1);
                richTextBox1.ScrollToCaret();
            }
            // D3 pads the counter to three digits, so 7 prints as "007) ". Counts above 999 print
            // with more digits.
            richTextBox1.AppendText(frm1PranCnt.ToString("D3") + ") " + str);
            richTextBox1.ScrollToCaret();
            try
            {
                // Keeps the text before the first newline. With no newline, IndexOf gives -1,
                // Remove throws, and the empty catch leaves str whole.
                str = str.Remove(str.IndexOf("\n", 0), str.Length - str.IndexOf("\n", 0));
            }
            catch { }
            secondForm.listBox1.Items.Insert(secondForm.listBox1.Items.Count, secondForm.frm2PranCnt.ToString("D5") + ") " + str);
            // Selecting the new last item scrolls the list to it, and setting the index to -1
            // removes the highlight again.
            secondForm.listBox1.SelectedIndex = secondForm.listBox1.Items.Count - 1;
            secondForm.listBox1.SelectedIndex = -1;
        }

        /// <summary>
        /// Sends a frame made of the command code alone.
        /// </summary>
        public void WR_USB(byte komanda)
        {
            WR_USB(new byte[1] { komanda });

        }

        /// <summary>
        /// The command code comes first, then the value, so (0x01, 0x53) sends 53-01.
        /// </summary>
        public void WR_USB(byte value, byte komanda)
        {
            WR_USB(new byte[2] { komanda, value });
        }
        /// <summary>
        /// Builds a frame one byte longer than bytes, with komanda at index 0 and the payload from
        /// index 1. Bytes {A, B} with 0x30 give {0x30, A, B}.
        /// </summary>
        public void WR_USB(byte[] bytes, byte komanda)
        {
            byte[] frame = new byte[bytes.Length + 1];

            Array.Copy(bytes, 0, frame, 1, bytes.Length);
            frame[0] = komanda;
            WR_USB(frame);
        }

        /// <summary>
        /// Sends a complete frame. LastUsbCmd gets its own copy before the device check, so it
        /// holds the last attempted frame even when no device is present.
        /// </summary>
        public void WR_USB(byte[] bytes)
        {
            try
            {
                LastUsbCmd = new byte[bytes.Length];
                Array.Copy(bytes, LastUsbCmd, bytes.Length);
                if (usb.SpecifiedDevice != null)
                {
                    // The report length comes from the device. The frame plus the report id byte
                    // must fit in it, or Array.Copy throws and the exception is only written to
                    // the console.
                    byte[] OutData = new byte[usb.SpecifiedDevice.OutputReportLength];

                    if (Feature_UsbLoggingEn)
                    {
                        // Each log entry has a millisecond timestamp and the frame as hyphenated
                        // hex, without the report id byte or the padding.
                        USBLOG.Add(DateTime.Now.ToString("HH:mm:ss.fff") + " > " + BitConverter.ToString(bytes));
                    }

                    for (byte i = 0; i < usb.SpecifiedDevice.OutputReportLength; i++)
                    {
                        OutData[i] = 0x00;
                    }

                    // A 3-byte frame fills indices 1 to 3, and every later byte stays zero.
                    Array.Copy(bytes, 0, OutData, 1, bytes.Length); //Reportid yra OutData[0]

                    usb.SpecifiedDevice.SendData(OutData);
                }
                else
                {
                    MessageBox.Show(Loc.Get("str_sorry_but_your_device_is_not_present_plug_it_in")); ;
                }
            }
            catch (Exception ee)
            {
                Console.WriteLine(ee.ToString());
            }
        }

        /// <summary>
        /// Linear search over the first ActiveUsbCmdCnt entries. It returns the first match, so a
        /// duplicated code resolves to its earliest position, and it returns -1 when the code is
        /// absent.
        /// </summary>
        public int GetActiveUsbCmdIdxByCMD(byte cmd)
        {
            for (int i=0; i< ActiveUsbCmdCnt; i++)
            {
                if (ActiveUsbCmd[i] == cmd)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Turns the index into a one-bit mask, so index 3 gives 0x8. A missing command gives 0,
        /// which sets no bit.
        /// </summary>
        public UInt64 GetActiveUsbCmdFlgByCMD(byte cmd)
        {
            int index = GetActiveUsbCmdIdxByCMD(cmd);
            if (index != -1)
            {
                return (UInt64)1 << index;
            }
            return 0;
        }

        /// <summary>
        /// Sends the next pending command from SiustiFlags. Multi-part commands take several calls,
        /// one frame per call.
        /// </summary>
        public void SiustiData()
        {
            byte ii = 0;
            byte[] pointer32Convert = new byte[4];
            if (progressBar1.InvokeRequired)
            {
                this.Invoke(new SiustiDataDelegate(SiustiData));
                return;
            }
            if (progressMax!=0)
            {
                // Integer percentage: 3 of 8 gives 300 / 8 = 37. The update is skipped when
                // progressMax is zero, which avoids a division by zero.
                progressBar1.Value = progressCurrent*100 /progressMax;
            }
            // The timeout timer stops first and restarts only when a command is about to go out,
            // which restarts its interval for each new frame. RetryCnt is reset to 0 at the same
            // point.
            timerCmdTimeOut.Enabled = false;
            if (SiustiFlags != 0)
            {
                timerCmdTimeOut.Enabled = true;
                RetryCnt = 0;
                // Finds the lowest set bit, so SiustiFlags 0b1100 stops at ii = 2. The loop ends
                // only because SiustiFlags was checked to be nonzero above.
                while (((SiustiFlags >> ii) & 1ul) == 0) { ii++; }

                // A set bit at or beyond ActiveUsbCmdCnt sends nothing.
                if (ii < ActiveUsbCmdCnt)
                {
                    // This is 1 << ii unless an earlier ActiveUsbCmd entry holds the same code, in
                    // which case the earlier entry's bit is used.
                    CurrentFlag = GetActiveUsbCmdFlgByCMD(ActiveUsbCmd[ii]);
                    // Each case sends the write code 0x10 below its own code, for example 0x40
                    // sends 0x30, followed by that setting's payload.
                    switch (ActiveUsbCmd[ii])
                    {
                        case 0x40: WR_USB(siunciami.MAC, 0x30); break;
                        case 0x44: WR_USB(siunciami.DHCP_SR, 0x34); break;
                        case 0x41: WR_USB(siunciami.IP, 0x31); break;
                        case 0x42: WR_USB(siunciami.SNM, 0x32); break;
                        case 0x43: WR_USB(siunciami.GW, 0x33); break;
                        case 0x45:
                            // Joins two 4-byte DNS values into one 8-byte payload, so each source
                            // needs at least 4 bytes.
                            byte[] dns = new byte[8];
                            Array.Copy(siunciami.DNS, 0, dns, 0, 4);
                            Array.Copy(siunciami.DNS2, 0, dns, 4, 4);
                            WR_USB(dns, 0x35);
                            break;
                        case 0x46:
                            // Writes the 32-bit value big-endian, so 0x01020304 goes out as 01 02
                            // 03 04.
                            pointer32Convert[0] = (byte)((siunciami.TCPCR) >> 24);
                            pointer32Convert[1] = (byte)((siunciami.TCPCR) >> 16);
                            pointer32Convert[2] = (byte)((siunciami.TCPCR) >> 8);
                            pointer32Convert[3] = (byte)((siunciami.TCPCR));
                            WR_USB(pointer32Convert, 0x36);
                            break;
                        case 0x49: WR_USB(siunciami.CH1.acount, 0x39); break;
                        case 0x47: WR_USB(siunciami.CH1.address, 0x37); break;
                        case 0x48:
                            // Writes the port big-endian in two bytes and pads the payload to
                            // four, so port 0x1F90 gives 1F 90 00 00.
                            pointer32Convert[0] = (byte)((siunciami.CH1.port) >> 8);
                            pointer32Convert[1] = (byte)((siunciami.CH1.port));
                            pointer32Convert[2] = 0x00;
                            pointer32Convert[3] = 0x00;
                            WR_USB(pointer32Convert, 0x38); break;
                        case 0x4c: WR_USB(siunciami.CH2.acount, 0x3C); break;
                        case 0x4a: WR_USB(siunciami.CH2.address, 0x3a); break;
                        case 0x4b:
                            pointer32Convert[0] = (byte)((siunciami.CH2.port) >> 8);
                            pointer32Convert[1] = (byte)((siunciami.CH2.port));
                            pointer32Convert[2] = 0x00;
                            pointer32Convert[3] = 0x00;
                            WR_USB(pointer32Convert, 0x3b); break;
                        case 0x4d: WR_USB(CommCP, 0x3d); break;
                        case 0x4e:
                            // Same two-byte big-endian layout with zero padding as the port cases.
                            pointer32Convert[0] = (byte)((HBInt) >> 8);
                            pointer32Convert[1] = (byte)((HBInt));
                            pointer32Convert[2] = 0x00;
                            pointer32Convert[3] = 0x00;
                            WR_USB(pointer32Convert, 0x3e); break;

                        case 0x4F:
                            // Two 16-byte passwords become one 32-byte payload, the first channel
                            // before the second.
                            byte[] passwords = new byte[32];
                            Array.Copy(siunciami.CH1.password, 0, passwords, 0, 16);
                            Array.Copy(siunciami.CH2.password, 0, passwords, 16, 16);
                            WR_USB(passwords, 0x3f);
                            break;
                        //Specialus CMS
                        case 0x60:
                            // Packs four 32-bit values, each big-endian, into 16 bytes in the
                            // order shown.
                            byte[] alarmServer = new byte[16];
                            alarmServer[0] = (byte)((siunciami.AlarmServerCMS) >> 24);
                            alarmServer[1] = (byte)((siunciami.AlarmServerCMS) >> 16);
                            alarmServer[2] = (byte)((siunciami.AlarmServerCMS) >> 8);
                            alarmServer[3] = (byte)((siunciami.AlarmServerCMS));
                            alarmServer[4] = (byte)((siunciami.AlarmServerSettings) >> 24);
                            alarmServer[5] = (byte)((siunciami.AlarmServerSettings) >> 16);
                            alarmServer[6] = (byte)((siunciami.AlarmServerSettings) >> 8);
                            alarmServer[7] = (byte)((siunciami.AlarmServerSettings));
                            alarmServer[8] = (byte)((siunciami.AlarmServerClient) >> 24);
                            alarmServer[9] = (byte)((siunciami.AlarmServerClient) >> 16);
                            alarmServer[10] = (byte)((siunciami.AlarmServerClient) >> 8);
                            alarmServer[11] = (byte)((siunciami.AlarmServerClient));
                            alarmServer[12] = (byte)((siunciami.AlarmServerRezerved) >> 24);
                            alarmServer[13] = (byte)((siunciami.AlarmServerRezerved) >> 16);
                            alarmServer[14] = (byte)((siunciami.AlarmServerRezerved) >> 8);
                            alarmServer[15] = (byte)((siunciami.AlarmServerRezerved));
                            WR_USB(alarmServer, 0x50);
                            break;
                        case 0x61: WR_USB(siunciami.HBCID, 0x51); break;
                        case 0x62:
                            byte[] tcpServer = new byte[6];
                            // BitConverter uses machine byte order, unlike the manual shifts
                            // above, so on little-endian machines these values go out low byte
                            // first.
                            Array.Copy(BitConverter.GetBytes(siunciami.TCP_CONTROL_FLAGS), tcpServer, 4);
                            Array.Copy(BitConverter.GetBytes(siunciami.TCP_SERV_PORT), 0, tcpServer, 4, 2);
                            WR_USB(tcpServer, 0x52);
                            break;
                        // These codes carry a fixed one-byte payload of 1.
                        case 0x63: WR_USB(Convert.ToByte(1), 0x53); break;
                        case 0x65: WR_USB(Convert.ToByte(1), 0x55); break;
                        case 0x66: WR_USB(Convert.ToByte(1), 0x56); break;
                        case 0x67: WR_USB(Convert.ToByte(1), 0x57); break;
                        case 0x68: WR_USB(Convert.ToByte(1), 0x58); break;
                        case 0x6C: WR_USB(Convert.ToByte(1), 0x5C); break;
                        case 0x6D: WR_USB(Convert.ToByte(1), 0x5D); break;
                        case 0x6E: WR_USB(Convert.ToByte(1), 0x5E); break;
                        case 0x6F: WR_USB(Convert.ToByte(1), 0x5F); break;
                        case 0x80: WR_USB(Convert.ToByte(1), 0x70); break;
                        //Magistralinis
                        case 0x69: WR_USB(BitConverter.GetBytes(siunciami.BUS_SETUP), 0x59); break;
                        case 0x6A: WR_USB(BitConverter.GetBytes(siunciami.DTMF_KOT), 0x5A); break;
                        //CIDFIL
                        case 0x83:
                            // CurrentFlag is cleared so this command stays open across calls, each
                            // sending one 40-byte frame. A delete frame goes first when cidfil_del
                            // is set, then a name frame when cidfil_nam is set, then one filter
                            // entry per call.
                            CurrentFlag = 0;
                            byte[] cidFrame = new byte[40];
                            if (cidfil_del==true)
                            {
                                // Marker 255 in byte 0 identifies the delete frame, and the flag
                                // is cleared after sending.
                                cidFrame[0] = 255;
                                cidFrame[1] = 0;
                                WR_USB(cidFrame, 0x73);
                                cidfil_del = false;//Del kai nustatyta
                            }
                            else if (cidfil_nam == true)
                            {
                                cidFrame[0] = 254;
                                cidFrame[1] = 0;
                                cidFrame[2] = 0;
                                // The name is copied as UTF-16 from index 3. It must encode to at
                                // most 37 bytes (18 characters) to fit the 40-byte frame.
                                Array.Clear(cidFrame, 4, 32); //Prafilinam lauka
                                byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(siunciami.cidfiltainame);
                                Array.Copy(nameBytes, 0, cidFrame, 3, nameBytes.Length);
                                WR_USB(cidFrame, 0x73);
                                cidfil_nam = false;
                                // With no filter entries, the name frame completes the command.
                                if (siunciami.cidfiltrai.Count == 0) CurrentFlag = GetActiveUsbCmdFlgByCMD(ActiveUsbCmd[ii]);
                            }
                            else
                            {
                                cidFrame[0] = (byte)(cidfil_nr);
                                cidFrame[1] = 0;
                                cidFrame[2] = 0;
                                // Each entry adds 8 bytes at index 3, with its index in byte 0.
                                // cidfil_nr then advances, and the command completes after the
                                // last entry.
                                Array.Copy(siunciami.cidfiltrai[cidfil_nr], 0, cidFrame, 3, 8);
                                WR_USB(cidFrame, 0x73);
                                cidfil_nr++;
                                if (cidfil_nr == siunciami.cidfiltrai.Count) CurrentFlag = GetActiveUsbCmdFlgByCMD(ActiveUsbCmd[ii]);
                            }
                            break;
                        //Nuskaitymas
                        case 0x84:
                            // The payload is nine 0xFF bytes.
                            byte[] bytes3_2 = new byte[9] { 255, 255, 255, 255, 255, 255, 255, 255, 255 };
                            WR_USB(bytes3_2, 0x74);
                            break;
                        //termostatai
                        case 0x82:
                            CurrentFlag = 0;
                            // Sends one part of thermostat th_nr per call. Bytes 0 to 2 of the
                            // part are overwritten with the write code, the thermostat number and
                            // the part number, and the part goes out as a complete frame. After
                            // the last part, th_nr advances, and the command completes once every
                            // thermostat is sent.
                            List<byte[]> vieno_siuntimo = siunciami.termostatai[th_nr].GetData();
                            vieno_siuntimo[th_prt][0] = 0x72;
                            vieno_siuntimo[th_prt][1] = th_nr;
                            vieno_siuntimo[th_prt][2] = th_prt;
                            WR_USB(vieno_siuntimo[th_prt]);
                            th_prt++;
                            if (th_prt >= vieno_siuntimo.Count) { th_nr++; th_prt = 0; };
                            if (th_nr >= siunciami.termostatai.Count) CurrentFlag = GetActiveUsbCmdFlgByCMD(ActiveUsbCmd[ii]);
                            break;
                        //Aktyvacijos settingai
                        case 0x85:
                            WR_USB(siunciami.DSC_CR, 0x75);
                            break;
                        //Centralin serverio parametrai
                        case 0x86: WR_USB(siunciami.RemoteServerSett, 0x76); break;
                        case 0x87: WR_USB(siunciami.RemoteServerAddr, 0x77); break;
                        case 0x88: WR_USB(siunciami.RemoteServerPass, 0x78); break;
                        default: break;
                    }
                }
            }
            else if (aborted==false) //Jeigu aibrotas tuiu issisaukti
            {
                CurrentFlag = 0;
                buttonWR.Enabled = true;
                buttonRD.Enabled = true;
                buttonDefault.Enabled = true;
                buttonCANCEL.Enabled = false;
                labelStatus.Text = Loc.Get("str_writing_complete");
                timerCmdTimeOut.Interval = 250; //Suguzinam nuskaitymo laika
                buttonRD_Click(this, null);
            }
        }
    }
}
