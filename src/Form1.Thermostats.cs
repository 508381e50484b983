/*
 * Moves one thermostat record at a time between the shared priimami.termostatai list and the
 * thermostat controls on the form. When the selection changes, the controls are first written back
 * into the previously shown record through SaveFromIf, and then the newly selected record is
 * decoded into checkboxes, combo indexes and label text. last_th_idx records which record the
 * controls currently hold, and -1 means none. Program numbers and mode schedule times live only as
 * "; "-separated label text, which the add and remove button handlers edit and SaveFromIf parses
 * back, so that text format links all three. The remaining handlers show, hide, enable or clear
 * dependent controls.
 */
using System;
using System.Windows.Forms;
using UsbLibrary;

namespace CommunicatorCS
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Order matters here: the old record is saved before any control is overwritten, otherwise
        /// edits made for the previous thermostat would be lost. A selection of -1 leaves the
        /// enable checkbox hidden and only records -1 in last_th_idx.
        /// </summary>
        private void cbx_th_sel_SelectedIndexChanged(object sender, EventArgs e)
        {
            CheckBox[] th_chb_pts;
            int i;

            // -1 means no record is loaded into the controls yet, so there is nothing to save
            // back.
            if (last_th_idx != -1)
            {
                SaveFromIf(last_th_idx);
            }

            // Clearing the checkbox hides pnl_th through chb_th_en_CheckedChanged when the value
            // changes, so with no selection the whole thermostat panel stays hidden.
            chb_th_en.Checked = false;
            chb_th_en.Visible = false;
            if (cbx_th_sel.SelectedIndex >= 0)
            {
                chb_th_en.Visible = true;
                i = cbx_th_sel.SelectedIndex;

                // Setting Checked from the record raises chb_th_en_CheckedChanged, which shows or
                // hides pnl_th to match.
                chb_th_en.Checked = priimami.termostatai[i].f_Enabled;

                if (priimami.termostatai[i].f_Heating)
                {
                    rb_th_heat.Checked = true;
                }
                else
                {
                    rb_th_cool.Checked = true;
                }

                sbyte temperature;

                // The stored byte is read as signed, and the combo index is t/2+10, so -20 gives
                // index 0, 0 gives 10 and 24 gives 22. Integer division truncates toward zero, so
                // 5 shows as index 12 like 4, and -5 shows as index 8 like -4. This range stops
                // below 60, while the mode temperatures below accept 60.
                temperature = (sbyte)(priimami.termostatai[i].VacantionTemperature);
                // Clearing first means an out-of-range value shows no selection instead of the
                // previous thermostat's value.
                cbx_th_vac_t.SelectedIndex = -1;
                if ((temperature >= -20) && (temperature < 60))
                {
                    cbx_th_vac_t.SelectedIndex = ((temperature) / 2) + 10;
                }

                // Reading the zone as sbyte turns stored values 128 to 255 negative, so they fail
                // the check; 0 to 63 map directly to the combo index.
                sbyte zone = (sbyte)priimami.termostatai[i].Zone;
                cbx_th_t_z.SelectedIndex = -1;
                if ((zone >= 0) && (zone < 64))
                {
                    cbx_th_t_z.SelectedIndex = zone;
                }
                byte th_partitions;
                th_partitions = priimami.termostatai[i].Partitions;
                // Checkbox j stands for bit j of Partitions, so chb_th_p1 is bit 0 and chb_th_p8
                // is bit 7; for example 0x05 checks p1 and p3.
                th_chb_pts = new CheckBox[] { chb_th_p1, chb_th_p2, chb_th_p3, chb_th_p4, chb_th_p5, chb_th_p6, chb_th_p7, chb_th_p8, };
                foreach (CheckBox chb_p in th_chb_pts)
                {
                    chb_p.Checked = false;
                }

                for (int j = 0; j < th_chb_pts.Length; j++)
                {
                    if ((th_partitions & (1 << j)) != 0)
                    {
                        th_chb_pts[j].Checked = true;
                    }
                }

                lb_th_pgm.Text = "";
                // Bit j of Pgms is shown as the two-digit number j+1, in ascending order; for
                // example Pgms 0x00000009 gives "01; 04". SaveFromIf parses this exact text back
                // into the mask.
                for (int j = 0; j < 32; j++)
                {
                    if ((priimami.termostatai[i].Pgms & (1 << j))!=0)
                    {
                        if (lb_th_pgm.Text.Length!=0)
                        {
                            lb_th_pgm.Text += "; ";
                        }
                        lb_th_pgm.Text += (j + 1).ToString("D2");
                    }
                }

                chb_th_pgm_invert.Checked = priimami.termostatai[i].f_Pgm_inverted;
                chb_th_utc.Checked = priimami.termostatai[i].f_UseUtcTime;
                chb_th_pgm_rep.Checked = priimami.termostatai[i].f_ReportPgm;

                cbx_th_hister.SelectedIndex = -1;
                {
                    byte th_hister;

                    th_hister = priimami.termostatai[i].Hister;
                    // Values 0 to 20 map straight to the combo index; anything larger leaves no
                    // selection.
                    if (th_hister <= 20)
                    {
                        cbx_th_hister.SelectedIndex = th_hister;
                    }
                }

                chb_th_pmc.Checked = priimami.termostatai[i].f_PreventModeChangeIfArmedAway;
                // These three indexes come straight from stored bytes. Their lists hold every byte
                // value from 0 to 255, so each stored byte has its item.
                cbx_th_pmc_del.SelectedIndex = priimami.termostatai[i].ModeChangePreventionDelay;
                chb_th_bypas_night.Checked = priimami.termostatai[i].f_UseMovementDetection;
                cbx_th_bypass_n_trig_period.SelectedIndex = priimami.termostatai[i].MovementDetectionPeriod;
                cbx_th_bypass_n_trig_times.SelectedIndex = priimami.termostatai[i].MovementDetctionSensitivity;

                // The three blocks for Modes[0], Modes[1] and Modes[2] are the same apart from
                // their controls, the ms, mn and ma sets.
                chb_th_ms_en.Checked = priimami.termostatai[i].Modes[0].f_Enabled;
                temperature = (sbyte)(priimami.termostatai[i].Modes[0].temp);
                cbx_th_ms_t.SelectedIndex = -1;
                if ((temperature >= -20) && (temperature <= 60))
                {
                    // Same index formula as the vacation temperature, but 60 is accepted here and
                    // gives index 40.
                    cbx_th_ms_t.SelectedIndex = ((temperature) / 2) + 10;
                }
                chb_th_ms_link_armstatus.Checked = priimami.termostatai[i].Modes[0].f_LinkToArmStatus;
                chb_th_ms_vacation_ctrl.Checked = priimami.termostatai[i].Modes[0].f_ControlVacationMode;

                byte th_mode_pgm;
                th_mode_pgm = priimami.termostatai[i].Modes[0].pgmForModeActivation;
                // The stored program number is shifted up by one so index 0 is kept for the stored
                // value 255: the byte increment wraps 255 to 0. Stored 2 gives index 3. SaveFromIf
                // undoes this by subtracting one.
                th_mode_pgm++;
                cbx_th_ms_pgm.SelectedIndex = -1;
                // A shifted value past the end of the list leaves no selection.
                if (th_mode_pgm < (cbx_th_ms_pgm.Items.Count))
                {
                    cbx_th_ms_pgm.SelectedIndex = th_mode_pgm;
                }

                lb_th_ms_times.Text = "";
                string th_ms_times;
                th_ms_times = "";
                // Only entries whose Valid() is true are shown. Each becomes "HH:MM (day, day)",
                // for example hh 7, mm 5 and wd 0x03 give "07:05 (" plus the texts of items 0 and
                // 1 of the day list plus ")". Entries are joined with "; ".
                for (int th = 0; th < priimami.termostatai[i].Modes[0].EntryPts.Count; th++)
                {
                    if (priimami.termostatai[i].Modes[0].EntryPts[th].Valid())
                    {
                        if (th_ms_times.Length > 0)
                        {
                            th_ms_times += "; ";
                        }
                        th_ms_times += priimami.termostatai[i].Modes[0].EntryPts[th].hh.ToString("D2") + ":" + priimami.termostatai[i].Modes[0].EntryPts[th].mm.ToString("D2");
                        th_ms_times += " (";
                        string th_ms_wdda;
                        th_ms_wdda = "";
                        // Bit wdc of wd names item wdc of the day list; only bits 0 to 6 are read.
                        for (int wdc = 0; wdc < 7; wdc++)
                        {
                            if ((priimami.termostatai[i].Modes[0].EntryPts[th].wd & (1 << wdc)) != 0)
                            {
                                if (th_ms_wdda.Length != 0)
                                {
                                    th_ms_wdda += ", ";
                                }
                                th_ms_wdda += (chbl_th_ms_wd.Items[wdc]).ToString();
                            }
                        }
                        th_ms_times += th_ms_wdda + ")";
                    }
                }
                lb_th_ms_times.Text = th_ms_times;


                chb_th_mn_en.Checked = priimami.termostatai[i].Modes[1].f_Enabled;
                temperature = (sbyte)(priimami.termostatai[i].Modes[1].temp);
                cbx_th_mn_t.SelectedIndex = -1;
                if ((temperature >= -20) && (temperature <= 60))
                {
                    cbx_th_mn_t.SelectedIndex = ((temperature) / 2) + 10;
                }
                chb_th_mn_link_armstatus.Checked = priimami.termostatai[i].Modes[1].f_LinkToArmStatus;
                chb_th_mn_vacation_ctrl.Checked = priimami.termostatai[i].Modes[1].f_ControlVacationMode;


                th_mode_pgm = priimami.termostatai[i].Modes[1].pgmForModeActivation;
                th_mode_pgm++;
                cbx_th_mn_pgm.SelectedIndex = -1;
                if (th_mode_pgm < (cbx_th_mn_pgm.Items.Count))
                {
                    cbx_th_mn_pgm.SelectedIndex = th_mode_pgm;
                }

                lb_th_mn_times.Text = "";
                th_ms_times = "";
                for (int th = 0; th < priimami.termostatai[i].Modes[1].EntryPts.Count; th++)
                {
                    if (priimami.termostatai[i].Modes[1].EntryPts[th].Valid())
                    {
                        if (th_ms_times.Length > 0)
                        {
                            th_ms_times += "; ";
                        }
                        th_ms_times += priimami.termostatai[i].Modes[1].EntryPts[th].hh.ToString("D2") + ":" + priimami.termostatai[i].Modes[1].EntryPts[th].mm.ToString("D2");
                        th_ms_times += " (";
                        string th_ms_wdda;
                        th_ms_wdda = "";
                        for (int wdc = 0; wdc < 7; wdc++)
                        {
                            if ((priimami.termostatai[i].Modes[1].EntryPts[th].wd & (1 << wdc)) != 0)
                            {
                                if (th_ms_wdda.Length != 0)
                                {
                                    th_ms_wdda += ", ";
                                }
                                th_ms_wdda += (chbl_th_mn_wd.Items[wdc]).ToString();
                            }
                        }
                        th_ms_times += th_ms_wdda + ")";
                    }
                }
                lb_th_mn_times.Text = th_ms_times;

                chb_th_ma_en.Checked = priimami.termostatai[i].Modes[2].f_Enabled;
                temperature = (sbyte)(priimami.termostatai[i].Modes[2].temp);
                cbx_th_ma_t.SelectedIndex = -1;
                if ((temperature >= -20) && (temperature <= 60))
                {
                    cbx_th_ma_t.SelectedIndex = ((temperature) / 2) + 10;
                }
                chb_th_ma_link_armstatus.Checked = priimami.termostatai[i].Modes[2].f_LinkToArmStatus;
                chb_th_ma_vacation_ctrl.Checked = priimami.termostatai[i].Modes[2].f_ControlVacationMode;

                th_mode_pgm = priimami.termostatai[i].Modes[2].pgmForModeActivation;
                th_mode_pgm++;
                cbx_th_ma_pgm.SelectedIndex = -1;
                if (th_mode_pgm < (cbx_th_ma_pgm.Items.Count))
                {
                    cbx_th_ma_pgm.SelectedIndex = th_mode_pgm;
                }

                lb_th_ma_times.Text = "";
                th_ms_times = "";
                for (int th = 0; th < priimami.termostatai[i].Modes[2].EntryPts.Count; th++)
                {
                    if (priimami.termostatai[i].Modes[2].EntryPts[th].Valid())
                    {
                        if (th_ms_times.Length > 0)
                        {
                            th_ms_times += "; ";
                        }
                        th_ms_times += priimami.termostatai[i].Modes[2].EntryPts[th].hh.ToString("D2") + ":" + priimami.termostatai[i].Modes[2].EntryPts[th].mm.ToString("D2");
                        th_ms_times += " (";
                        string th_ms_wdda;
                        th_ms_wdda = "";
                        for (int wdc = 0; wdc < 7; wdc++)
                        {
                            if ((priimami.termostatai[i].Modes[2].EntryPts[th].wd & (1 << wdc)) != 0)
                            {
                                if (th_ms_wdda.Length != 0)
                                {
                                    th_ms_wdda += ", ";
                                }
                                th_ms_wdda += (chbl_th_ma_wd.Items[wdc]).ToString();
                            }
                        }
                        th_ms_times += th_ms_wdda + ")";
                    }
                }
                lb_th_ma_times.Text = th_ms_times;
            }

            // Recorded after loading so the next selection change saves into this record; it
            // becomes -1 when nothing is selected.
            last_th_idx = cbx_th_sel.SelectedIndex;
        }

        /// <summary>
        /// Writes the controls back into record th_idx. f_Enabled is always written, but when the
        /// thermostat is unchecked every other field keeps its old value. A combo with no selection
        /// (-1) also leaves its field unchanged, while partitions, programs and mode times are
        /// rebuilt from the controls.
        /// </summary>
        private void SaveFromIf(int th_idx)
        {
            CheckBox[] th_chb_pts;

            priimami.termostatai[th_idx].f_Enabled = chb_th_en.Checked;
            if (chb_th_en.Checked)
            {
                priimami.termostatai[th_idx].f_Heating = rb_th_heat.Checked;
                if (cbx_th_vac_t.SelectedIndex != -1)
                {
                    // Inverse of the load formula: index 22 gives 24, and index 0 gives -20, which
                    // the byte cast wraps to 236 and which reads back as -20 through the sbyte
                    // cast on load.
                    priimami.termostatai[th_idx].VacantionTemperature = (byte)((cbx_th_vac_t.SelectedIndex - 10) * 2);
                }

                if (cbx_th_t_z.SelectedIndex != -1)
                {
                    priimami.termostatai[th_idx].Zone = Convert.ToByte(cbx_th_t_z.SelectedIndex);
                }

                byte th_partitions;

                // Rebuilt from zero so unchecked boxes clear their bits; for example p1 and p3
                // checked give 0x05.
                th_partitions = 0;
                th_chb_pts = new CheckBox[] { chb_th_p1, chb_th_p2, chb_th_p3, chb_th_p4, chb_th_p5, chb_th_p6, chb_th_p7, chb_th_p8 };

                for (int j = 0; j < th_chb_pts.Length; j++)
                {
                    if (th_chb_pts[j].Checked)
                    {
                        th_partitions |= (byte)(1 << j);
                    }
                }
                priimami.termostatai[th_idx].Partitions = th_partitions;
                uint th_pgm;
                string[] th_pgm_sts;
                th_pgm = 0;
                // The label text such as "01; 04" is split on ';', each trimmed number n sets bit
                // n-1, giving 0x09 here. An empty label gives 0. Convert.ToByte throws on text
                // that is not a number, so the label must keep the format written on load and by
                // btn_th_pgm_add_Click.
                th_pgm_sts = lb_th_pgm.Text.Split(';');
                foreach (string th_pgm_st in th_pgm_sts)
                {
                    if (th_pgm_st.Trim().Length > 0)
                    {
                        byte th_pgm_n;
                        th_pgm_n = Convert.ToByte(th_pgm_st.Trim());
                        th_pgm |= ((uint)1 << (th_pgm_n - 1));
                    }
                }
                priimami.termostatai[th_idx].Pgms = th_pgm;
                priimami.termostatai[th_idx].f_Pgm_inverted = chb_th_pgm_invert.Checked;
                priimami.termostatai[th_idx].f_UseUtcTime = chb_th_utc.Checked;
                priimami.termostatai[th_idx].f_ReportPgm = chb_th_pgm_rep.Checked;

                if (cbx_th_hister.SelectedIndex != -1)
                {
                    byte th_hister;
                    th_hister = (byte)(cbx_th_hister.SelectedIndex);
                    priimami.termostatai[th_idx].Hister = th_hister;
                }

                priimami.termostatai[th_idx].f_PreventModeChangeIfArmedAway = chb_th_pmc.Checked;
                if (cbx_th_pmc_del.SelectedIndex != -1)
                {
                    byte th_pmc_del;
                    th_pmc_del = (byte)(cbx_th_pmc_del.SelectedIndex);
                    priimami.termostatai[th_idx].ModeChangePreventionDelay = th_pmc_del;
                }

                priimami.termostatai[th_idx].f_UseMovementDetection = chb_th_bypas_night.Checked;
                if(cbx_th_bypass_n_trig_period.SelectedIndex != -1)
                {
                    byte th_mde_period;
                    th_mde_period = (byte)(cbx_th_bypass_n_trig_period.SelectedIndex);
                    priimami.termostatai[th_idx].MovementDetectionPeriod = th_mde_period;
                }
                if (cbx_th_bypass_n_trig_times.SelectedIndex != -1)
                {
                    byte th_mde_sens;
                    th_mde_sens = (byte)(cbx_th_bypass_n_trig_times.SelectedIndex);
                    priimami.termostatai[th_idx].MovementDetctionSensitivity = th_mde_sens;
                }

                priimami.termostatai[th_idx].Modes[0].f_Enabled = chb_th_ms_en.Checked;
                // Mode details are only written back when the mode is enabled; otherwise the
                // record keeps its previous temperature, flags, program and times.
                if (chb_th_ms_en.Checked)
                {
                    if (cbx_th_ms_t.SelectedIndex != -1)
                    {
                        byte th_mode_temp;
                        // Same conversion as the vacation temperature: index 10 gives 0 and index
                        // 15 gives 10.
                        th_mode_temp = (byte)((cbx_th_ms_t.SelectedIndex - 10) * 2);
                        priimami.termostatai[th_idx].Modes[0].temp = th_mode_temp;
                    }
                    priimami.termostatai[th_idx].Modes[0].f_LinkToArmStatus = chb_th_ms_link_armstatus.Checked;
                    priimami.termostatai[th_idx].Modes[0].f_ControlVacationMode = chb_th_ms_vacation_ctrl.Checked;

                    if (cbx_th_ms_pgm.SelectedIndex != -1)
                    {
                        byte th_mode_pgm;
                        // Index 0 gives -1, which the byte cast turns into 255, matching the shift
                        // by one done on load.
                        th_mode_pgm = (byte)(cbx_th_ms_pgm.SelectedIndex - 1);
                        priimami.termostatai[th_idx].Modes[0].pgmForModeActivation = th_mode_pgm;
                    }

                    string[] th_ms_subsist_times;
                    // Parses the "HH:MM (day, day)" label text back into entry points. The list is
                    // cleared first, so it ends up holding exactly the entries in the label, in
                    // label order.
                    th_ms_subsist_times = lb_th_ms_times.Text.Split(';');
                    priimami.termostatai[th_idx].Modes[0].EntryPts.Clear();
                    foreach (string th_ms_subsist_time in th_ms_subsist_times)
                    {
                        // Splitting "a; b" gives "a" and " b"; an empty label gives one empty
                        // string, which this check skips.
                        if (th_ms_subsist_time.Length > 0)
                        {
                            // Text before '(' is the time and text after it holds the days; "07:05
                            // (x, y)" gives hours 7 and minutes 5.
                            string th_ms_subsist_time_t = th_ms_subsist_time.Split('(')[0].Trim();
                            byte hh, mm, wd;
                            hh = Convert.ToByte(th_ms_subsist_time_t.Split(':')[0].Trim());
                            mm = Convert.ToByte(th_ms_subsist_time_t.Split(':')[1].Trim());
                            wd = 0;
                            string[] th_ms_subsist_time_d;
                            th_ms_subsist_time_d = th_ms_subsist_time.Split('(')[1].Trim().Split(',');

                            // Each day piece sets every bit whose item text it contains. The ")"
                            // stays attached to the last piece but does not stop the match.
                            foreach (string th_ms_subsist_time_day in th_ms_subsist_time_d)
                            {
                                for (int wdc = 0; wdc < 7; wdc++)
                                {
                                    if (th_ms_subsist_time_day.Contains((chbl_th_ms_wd.Items[wdc]).ToString()))
                                    {
                                        wd |= (byte)(1 << wdc);
                                    }
                                }
                            }
                            // The bytes go to the constructor in the order wd, hh, mm.
                            byte[] wd_hm = new byte[3] { wd, hh, mm };
                            priimami.termostatai[th_idx].Modes[0].EntryPts.Add(new ThermostatModeEntryPoint(wd_hm));
                        }
                    }
                }

                priimami.termostatai[th_idx].Modes[1].f_Enabled = chb_th_mn_en.Checked;
                if (chb_th_mn_en.Checked)
                {
                    if (cbx_th_mn_t.SelectedIndex != -1)
                    {
                        byte th_mode_temp;
                        th_mode_temp = (byte)((cbx_th_mn_t.SelectedIndex - 10) * 2);
                        priimami.termostatai[th_idx].Modes[1].temp = th_mode_temp;
                    }
                    priimami.termostatai[th_idx].Modes[1].f_LinkToArmStatus = chb_th_mn_link_armstatus.Checked;
                    priimami.termostatai[th_idx].Modes[1].f_ControlVacationMode = chb_th_mn_vacation_ctrl.Checked;

                    if (cbx_th_mn_pgm.SelectedIndex != -1)
                    {
                        byte th_mode_pgm;
                        th_mode_pgm = (byte)(cbx_th_mn_pgm.SelectedIndex - 1);
                        priimami.termostatai[th_idx].Modes[1].pgmForModeActivation = th_mode_pgm;
                    }

                    string[] th_ms_subsist_times;
                    th_ms_subsist_times = lb_th_mn_times.Text.Split(';');
                    priimami.termostatai[th_idx].Modes[1].EntryPts.Clear();
                    foreach (string th_ms_subsist_time in th_ms_subsist_times)
                    {
                        if (th_ms_subsist_time.Length > 0)
                        {
                            string th_ms_subsist_time_t = th_ms_subsist_time.Split('(')[0].Trim();
                            byte hh, mm, wd;
                            hh = Convert.ToByte(th_ms_subsist_time_t.Split(':')[0].Trim());
                            mm = Convert.ToByte(th_ms_subsist_time_t.Split(':')[1].Trim());
                            wd = 0;
                            string[] th_ms_subsist_time_d;
                            th_ms_subsist_time_d = th_ms_subsist_time.Split('(')[1].Trim().Split(',');

                            foreach (string th_ms_subsist_time_day in th_ms_subsist_time_d)
                            {
                                for (int wdc = 0; wdc < 7; wdc++)
                                {
                                    if (th_ms_subsist_time_day.Contains((chbl_th_mn_wd.Items[wdc]).ToString()))
                                    {
                                        wd |= (byte)(1 << wdc);
                                    }
                                }
                            }
                            byte[] wd_hm = new byte[3] { wd, hh, mm };
                            priimami.termostatai[th_idx].Modes[1].EntryPts.Add(new ThermostatModeEntryPoint(wd_hm));
                        }
                    }
                }

                priimami.termostatai[th_idx].Modes[2].f_Enabled = chb_th_ma_en.Checked;
                if (chb_th_ma_en.Checked)
                {
                    if (cbx_th_ma_t.SelectedIndex != -1)
                    {
                        byte th_mode_temp;
                        th_mode_temp = (byte)((cbx_th_ma_t.SelectedIndex - 10) * 2);
                        priimami.termostatai[th_idx].Modes[2].temp = th_mode_temp;
                    }
                    priimami.termostatai[th_idx].Modes[2].f_LinkToArmStatus = chb_th_ma_link_armstatus.Checked;
                    priimami.termostatai[th_idx].Modes[2].f_ControlVacationMode = chb_th_ma_vacation_ctrl.Checked;

                    if (cbx_th_ma_pgm.SelectedIndex != -1)
                    {
                        byte th_mode_pgm;
                        th_mode_pgm = (byte)(cbx_th_ma_pgm.SelectedIndex - 1);
                        priimami.termostatai[th_idx].Modes[2].pgmForModeActivation = th_mode_pgm;
                    }
                    string[] th_ms_subsist_times;
                    th_ms_subsist_times = lb_th_ma_times.Text.Split(';');
                    priimami.termostatai[th_idx].Modes[2].EntryPts.Clear();
                    foreach (string th_ms_subsist_time in th_ms_subsist_times)
                    {
                        if (th_ms_subsist_time.Length > 0)
                        {
                            string th_ms_subsist_time_t = th_ms_subsist_time.Split('(')[0].Trim();
                            byte hh, mm, wd;
                            hh = Convert.ToByte(th_ms_subsist_time_t.Split(':')[0].Trim());
                            mm = Convert.ToByte(th_ms_subsist_time_t.Split(':')[1].Trim());
                            wd = 0;

                            string[] th_ms_subsist_time_d;
                            th_ms_subsist_time_d = th_ms_subsist_time.Split('(')[1].Trim().Split(',');

                            foreach (string th_ms_subsist_time_day in th_ms_subsist_time_d)
                            {
                                for (int wdc = 0; wdc < 7; wdc++)
                                {
                                    if (th_ms_subsist_time_day.Contains((chbl_th_ma_wd.Items[wdc]).ToString()))
                                    {
                                        wd |= (byte)(1 << wdc);
                                    }
                                }
                            }
                            byte[] wd_hm = new byte[3] { wd, hh, mm };
                            priimami.termostatai[th_idx].Modes[2].EntryPts.Add(new ThermostatModeEntryPoint(wd_hm));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// The thermostat's whole settings panel is visible only while the thermostat is enabled.
        /// </summary>
        private void chb_th_en_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                pnl_th.Visible = true;
            }
            else
            {
                pnl_th.Visible = false;
            }
        }

        /// <summary>
        /// The delay is editable only while mode-change prevention is on; SaveFromIf still writes
        /// any selected delay.
        /// </summary>
        private void chb_th_pmc_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                cbx_th_pmc_del.Enabled = true;
            }
            else
            {
                cbx_th_pmc_del.Enabled = false;
            }
        }

        /// <summary>
        /// Both movement detection settings are editable only while the option is on.
        /// </summary>
        private void chb_th_bypas_night_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                
                cbx_th_bypass_n_trig_times.Enabled = true;
                cbx_th_bypass_n_trig_period.Enabled = true;
            }
            else
            {
                cbx_th_bypass_n_trig_times.Enabled = false;
                cbx_th_bypass_n_trig_period.Enabled = false;
            }
        }

        /// <summary>
        /// Unlinking from the arm status also unchecks vacation control, so SaveFromIf then stores
        /// false for f_ControlVacationMode.
        /// </summary>
        private void chb_th_ms_link_armstatus_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                chb_th_ms_vacation_ctrl.Enabled = true;
            }
            else
            {
                chb_th_ms_vacation_ctrl.Enabled = false;
                chb_th_ms_vacation_ctrl.Checked = false;
            }
        }

        private void chb_th_mn_link_armstatus_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                chb_th_mn_vacation_ctrl.Enabled = true;
            }
            else
            {
                chb_th_mn_vacation_ctrl.Enabled = false;
                chb_th_mn_vacation_ctrl.Checked = false;
            }
        }

        private void chb_th_ma_link_armstatus_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                chb_th_ma_vacation_ctrl.Enabled = true;
            }
            else
            {
                chb_th_ma_vacation_ctrl.Enabled = false;
                chb_th_ma_vacation_ctrl.Checked = false;
            }
        }

        /// <summary>
        /// Index n adds the two-digit number n+1, so index 0 adds "01". A new number is appended at
        /// the end with a "; " separator, and a number already in the text is not added twice.
        /// Insertion order is kept until the next load rebuilds the text in ascending order.
        /// </summary>
        private void btn_th_pgm_add_Click(object sender, EventArgs e)
        {
            if (cbx_th_pgm_add.SelectedIndex >= 0)
            {
                string pgm_no;
                pgm_no = (cbx_th_pgm_add.SelectedIndex + 1).ToString("D2");
                string pgm_no_all;
                pgm_no_all = lb_th_pgm.Text;
                if (pgm_no_all.Length != 0)
                {
                    if (pgm_no_all.Contains(pgm_no)==false)
                    {
                        pgm_no_all += "; ";
                    }
                }
                if (pgm_no_all.Contains(pgm_no) == false)
                {
                    pgm_no_all += pgm_no;
                }
                lb_th_pgm.Text = pgm_no_all;
            }
        }

        /// <summary>
        /// Drops the last program number from the label; the mask changes only when SaveFromIf
        /// runs.
        /// </summary>
        private void btn_th_pgm_rem_Click(object sender, EventArgs e)
        {
            lb_th_pgm.Text = th_remove_last_item(lb_th_pgm.Text);
        }

        /// <summary>
        /// Builds one schedule entry as "HH:mm (a, b)" from the picker time and the checked day
        /// items in list order. With no day checked it returns an empty string. The trailing ", "
        /// after the last day is cut off before ")" is added.
        /// </summary>
        private string th_entry_pt_text(CheckedListBox wd, DateTimePicker t)
        {
            string thms_entry_pt;
            thms_entry_pt = "";
            if (wd.CheckedItems.Count != 0)
            {
                thms_entry_pt = t.Value.ToString("HH:mm") + " (";
                for (int i = 0; i < wd.CheckedItems.Count; i++)
                {
                    thms_entry_pt += wd.CheckedItems[i].ToString() + ", ";
                }
                thms_entry_pt = thms_entry_pt.Substring(0, thms_entry_pt.Length - 2);
                thms_entry_pt += ")";
            }
            return thms_entry_pt;
        }

        /// <summary>
        /// Splits on ';', blanks the last non-empty piece and joins the trimmed remainder with ";
        /// ". For example "01; 04; 07" becomes "01; 04". A separator is only added before a
        /// non-empty piece once the result already has text, so blank pieces leave no stray
        /// separators. Empty input is returned as it is.
        /// </summary>
        private string th_remove_last_item(string input)
        {
            string thms_entry_pt;
            thms_entry_pt = input;
            if (thms_entry_pt.Length != 0)
            {
                string[] temp = thms_entry_pt.Split(';');
                for (int i = temp.Length - 1; i >= 0; i--)
                {
                    if (temp[i].Length != 0)
                    {
                        temp[i] = "";
                        break;
                    }
                }

                thms_entry_pt = "";
                foreach (string pt in temp)
                {
                    if (thms_entry_pt.Length != 0)
                    {
                        if (pt.Trim().Length != 0)
                        {
                            thms_entry_pt += "; ";
                        }
                    }
                    thms_entry_pt += pt.Trim();
                }
            }
            return thms_entry_pt;
        }

        /// <summary>
        /// Appends one schedule entry for the first mode, skipping text that already appears in the
        /// label.
        /// </summary>
        private void btn_th_ms_tim_add_Click(object sender, EventArgs e)
        {
            string thms_entry_pt;
            thms_entry_pt = th_entry_pt_text(chbl_th_ms_wd, dtp_th_ms_time);
            string thms_times;
            thms_times = lb_th_ms_times.Text;
            if (thms_times.Length != 0)
            {
                if (thms_entry_pt.Length != 0)
                {
                    if (thms_times.Contains(thms_entry_pt) == false)
                    {
                        thms_times += "; ";
                    }
                }
            }
            // Contains("") is true, so an entry with no days checked appends nothing and the label
            // is unchanged.
            if (thms_times.Contains(thms_entry_pt) == false)
            {
                thms_times += thms_entry_pt;
            }
            lb_th_ms_times.Text = thms_times;
        }

        /// <summary>
        /// Removes the last schedule entry of the first mode.
        /// </summary>
        private void btn_th_ms_tim_rem_Click(object sender, EventArgs e)
        {
            lb_th_ms_times.Text = th_remove_last_item(lb_th_ms_times.Text);
        }

        /// <summary>
        /// Same as btn_th_ms_tim_add_Click but for the second mode's controls.
        /// </summary>
        private void btn_th_mn_tim_add_Click(object sender, EventArgs e)
        {
            string thms_entry_pt;
            thms_entry_pt = th_entry_pt_text(chbl_th_mn_wd, dtp_th_mn_time);
            string thms_times;
            thms_times = lb_th_mn_times.Text;
            if (thms_times.Length != 0)
            {
                if (thms_entry_pt.Length != 0)
                {
                    if (thms_times.Contains(thms_entry_pt) == false)
                    {
                        thms_times += "; ";
                    }
                }
            }
            if (thms_times.Contains(thms_entry_pt) == false)
            {
                thms_times += thms_entry_pt;
            }
            lb_th_mn_times.Text = thms_times;
        }

        private void btn_th_mn_tim_rem_Click(object sender, EventArgs e)
        {
            lb_th_mn_times.Text = th_remove_last_item(lb_th_mn_times.Text);
        }

        /// <summary>
        /// Same as btn_th_ms_tim_add_Click but for the third mode's controls.
        /// </summary>
        private void btn_th_ma_tim_add_Click(object sender, EventArgs e)
        {
            string thms_entry_pt;
            thms_entry_pt = th_entry_pt_text(chbl_th_ma_wd, dtp_th_ma_time);
            string thms_times;
            thms_times = lb_th_ma_times.Text;
            if (thms_times.Length != 0)
            {
                if (thms_entry_pt.Length != 0)
                {
                    if (thms_times.Contains(thms_entry_pt) == false)
                    {
                        thms_times += "; ";
                    }
                }
            }
            if (thms_times.Contains(thms_entry_pt) == false)
            {
                thms_times += thms_entry_pt;
            }
            lb_th_ma_times.Text = thms_times;
        }

        private void btn_th_ma_tim_rem_Click(object sender, EventArgs e)
        {
            lb_th_ma_times.Text = th_remove_last_item(lb_th_ma_times.Text);
        }

        /// <summary>
        /// Shows the first mode's detail controls only while that mode is enabled; the two handlers
        /// after it do the same for the other two modes.
        /// </summary>
        private void chb_th_ms_en_CheckedChanged(object sender, EventArgs e)
        {
            bool th_vsb = chb_th_ms_en.Checked;
            chb_th_ms_link_armstatus.Visible = th_vsb;
            chb_th_ms_vacation_ctrl.Visible = th_vsb;
            cbx_th_ms_t.Visible = th_vsb;
            cbx_th_ms_pgm.Visible = th_vsb;
            lb_th_ms_1.Visible = th_vsb;
            lb_th_ms_2.Visible = th_vsb;
            lb_th_ms_times.Visible = th_vsb;
            dtp_th_ms_time.Visible = th_vsb;
            chbl_th_ms_wd.Visible = th_vsb;
            btn_th_ms_tim_add.Visible = th_vsb;
            btn_th_ms_tim_rem.Visible = th_vsb;
        }

        private void chb_th_mn_en_CheckedChanged(object sender, EventArgs e)
        {
            bool th_vsb = chb_th_mn_en.Checked;
            chb_th_mn_link_armstatus.Visible = th_vsb;
            chb_th_mn_vacation_ctrl.Visible = th_vsb;
            cbx_th_mn_t.Visible = th_vsb;
            cbx_th_mn_pgm.Visible = th_vsb;
            lb_th_mn_1.Visible = th_vsb;
            lb_th_mn_2.Visible = th_vsb;
            lb_th_mn_times.Visible = th_vsb;
            dtp_th_mn_time.Visible = th_vsb;
            chbl_th_mn_wd.Visible = th_vsb;
            btn_th_mn_tim_add.Visible = th_vsb;
            btn_th_mn_tim_rem.Visible = th_vsb;
        }

        private void chb_th_ma_en_CheckedChanged(object sender, EventArgs e)
        {
            bool th_vsb = chb_th_ma_en.Checked;
            chb_th_ma_link_armstatus.Visible = th_vsb;
            chb_th_ma_vacation_ctrl.Visible = th_vsb;
            cbx_th_ma_t.Visible = th_vsb;
            cbx_th_ma_pgm.Visible = th_vsb;
            lb_th_ma_1.Visible = th_vsb;
            lb_th_ma_2.Visible = th_vsb;
            lb_th_ma_times.Visible = th_vsb;
            dtp_th_ma_time.Visible = th_vsb;
            chbl_th_ma_wd.Visible = th_vsb;
            btn_th_ma_tim_add.Visible = th_vsb;
            btn_th_ma_tim_rem.Visible = th_vsb;
        }
    }
}
