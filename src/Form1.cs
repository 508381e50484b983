/*
 * Main window of a configuration tool for a LAN module that connects over USB. The constructor
 * reads a settings.ini file to pick the UI language and feature flags, then builds the localizer,
 * fills every combo box, creates the name rows for each kind of system object, hides tabs that are
 * turned off, opens Form4 and sets the USB vendor and product IDs. USB arrival and removal events
 * come back through the usb component and are moved onto the UI thread. On arrival, the firmware
 * version is parsed from the product string and decides which features are shown. Every window
 * message goes through usb.ParseMessages and then through three process methods before normal
 * handling.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.IO;
using UsbLibrary;
using System.Globalization;
using System.Resources;
using System.Reflection;

namespace CommunicatorCS
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Shared settings path. The constructor reads it first and uses settings_path_local only
        /// if this file does not exist.
        /// </summary>
        private string settings_path_appdata = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CommunicatorCS\settings.ini";
        /// <summary>
        /// Fallback settings path beside the executable. It is also the only path the constructor
        /// writes a default file to.
        /// </summary>
        private string settings_path_local = Application.StartupPath + @"\settings.ini";

        private ResourceManager ResMan = new ResourceManager("CommunicatorCS.Properties.Res", Assembly.GetExecutingAssembly());
        /// <summary>
        /// Placeholder culture. The constructor replaces it with the culture for the language read
        /// from the settings file.
        /// </summary>
        private CultureInfo Cult = CultureInfo.CreateSpecificCulture("en");

        /// <summary>
        /// Filled with four localized protocol names in a fixed order, so a protocol combo box
        /// index equals the array index.
        /// </summary>
        private string[] protocol = new string[4];
        private string[] CommCPTypes = new string[5];
        private string[] CpBusTypes = new string[2];
        /// <summary>
        /// Four rows of two flags each. The row count matches the four entries of protocol.
        /// </summary>
        private bool[,] TCP_UDP = new bool[,] { {true, true },  {true, false},  {false, true},  {true, false} };

        private bool[] PassNaudojamas = { false, false, true, true };

        private string[] AS_PeriodiskumoLaikai = new string[7];

        private string[] AS_PeriodiskumoLaikai2 = new string[5];

        private string[] AS_PeriodiskumoLaikai3 = new string[7];

        /// <summary>
        /// Sizes set how many name rows each panel gets: 64 zones, 64 users, 16 PGMs, 16 modules, 8
        /// partitions and 16 timers.
        /// </summary>
        private ParamPair[] z_names = new ParamPair[64];
        private ParamPair[] u_names = new ParamPair[64];
        private ParamPair[] o_names = new ParamPair[16];
        private ParamPair[] m_names = new ParamPair[16];
        private ParamPair[] p_names = new ParamPair[8];
        private ParamPair[] t_names = new ParamPair[16];

        /// <summary>
        /// These lists are parallel by index to sys_names, in the order z, o, m, u, p, t. The
        /// offset is added to the row index to form the two-digit number. Zones, PGMs, partitions
        /// and timers start at "01"; modules and users start at "00".
        /// </summary>
        private List<int> sys_names_idx_ofset = new List<int>() { 1, 1, 0, 0, 1, 1 };
        private List<string> sys_names_default = new List<string>() { "str_zone", "str_pgm", "str_module", "str_user", "str_partition", "str_timer" };
        private List<string> sys_names_type = new List<string>() { "z", "o", "m", "u", "p", "t" };
        private List<int> sys_names_fdnr = new List<int>() { 1, 2, 3, 4, 5, 6 };
        /// <summary>
        /// Three rows (enigma, kronos, risco), each with six columns in the same z, o, m, u, p, t
        /// order as the lists above.
        /// </summary>
        private bool[,] sys_names_pnl_for_cp = new bool[,] { //enigma, kronos, risco
            { true, true, true, true, true, true },  //z,o,m,u,p,t
            { true, false, true, true, true, false },
            { false, false, false, false, false, false }
        };

        private List<UserPnl> TcpUserPanels = new List<UserPnl>();
        /// <summary>
        /// Starting values only. The constructor recomputes tabPage3Idx and tabPage5Idx after tabs
        /// are removed, but tabPage6Idx and tabPage8Idx keep these literals.
        /// </summary>
        private int tabPage3Idx = 2;
        private int tabPage5Idx = 3;
        private int tabPage6Idx = 6;
        private int tabPage8Idx = 8;

        private List<string> USBLOG = new List<string>();

        private AllData siunciami = new AllData();
        private AllData priimami = new AllData();
        private UInt32[] TroublesRAM = new UInt32[2];

        private DataSet DS = new DataSet();

        /// <summary>
        /// One 64-byte buffer for a USB command.
        /// </summary>
        byte[] ActiveUsbCmd = new byte[64];

        private List<byte[]> inreps = new List<byte[]>();

        private bool cidfil_del = true;
        private bool cidfil_nam = true;

        private int last_th_idx = -1;


        /// <summary>
        /// The order of steps matters. Settings are read first because the language chooses Cult
        /// and Loc, and localized strings are built before InitializeComponent. Every control
        /// access comes after InitializeComponent.
        /// </summary>
        public Form1()
        {
            bool found = false;
            string line = "";
            string lng = "en";
            try
            {
                // Prefer the shared settings file and fall back to the one in the startup folder.
                var settings_path = settings_path_appdata;
                if(!File.Exists(settings_path))
                    settings_path = settings_path_local;

                if (File.Exists(settings_path))
                {
                    using (StreamReader sr = new StreamReader(settings_path))
                    {
                        // Every line is tested against every keyword on its own, as a
                        // case-insensitive substring. One line can therefore turn on several
                        // flags, and flags are only ever set to true, never cleared.
                        while (sr.Peek() >= 0)
                        {
                            line = sr.ReadLine();
                            if (line.ToUpper().Contains("LANG"))
                            {
                                // The language code is taken from fixed columns 5–6. For example,
                                // "LANG LT" gives "lt". If several lines contain LANG, the last
                                // one wins. A LANG line shorter than seven characters throws, and
                                // control goes to the catch below.
                                lng = line.Substring(5, 2).ToLower();
                                found = true;
                            }
                            if (line.ToUpper().Contains("DEBUG"))
                            {
                                DEBUG = true;
                            }


                            if (line.ToUpper().Contains("DIRECT"))
                            {
                                Feature_DirectEnabled = true;
                            }

                            if (line.ToUpper().Contains("CIDFIL"))
                            {
                                Feature_CidFilterEdit = true;
                            }

                            if (line.ToUpper().Contains("THERMO"))
                            {
                                Feature_ThermoEdit = true;
                            }

                            if (line.ToUpper().Contains("USBLOG"))
                            {
                                Feature_UsbLoggingEn = true;
                            }

                            if (line.ToUpper().Contains("REMOTE"))
                            {
                                Feature_RemoteServerEdit = true;
                            }
                        }
                    }
                }
                else
                {
                    // If neither settings file exists, a local default holding "LANG EN" is
                    // created, and the language stays "en".
                    StreamWriter settings_w = new StreamWriter(settings_path_local);
                    settings_w.WriteLine("LANG EN");
                    settings_w.Dispose();
                    settings_w.Close();
                }
            }
            catch
            {
                // Any exception while reading rewrites the local file with the default. Flags
                // already set before the exception stay set, and a failure while writing is
                // ignored.
                try
                {
                    StreamWriter settings_w = new StreamWriter(settings_path_local);
                    settings_w.WriteLine("LANG EN");
                    settings_w.Dispose();
                    settings_w.Close();
                }
                catch
                {
                }
            }
            // Without a LANG line the language falls back to English, whatever lng held before.
            if (!found) lng = "en";

            Cult = CultureInfo.CreateSpecificCulture(lng);


            Loc = new Localizer(ResMan, Cult, lng);

            Logas = new LogData(Loc);
            secondForm = new Form2(Loc);


            // The array order here fixes the meaning of each combo box index.
            protocol[0] = Loc.Get("str_enigma_ii");
            protocol[1] = Loc.Get("str_kronos");
            protocol[2] = Loc.Get("str_fibro");
            protocol[3] = Loc.Get("str_sia");

            CommCPTypes[0] = Loc.Get("str_automatic_get_from_cp");
            CommCPTypes[1] = Loc.Get("str_byte_slow_without_rft_ready_check");
            CommCPTypes[2] = Loc.Get("str_byte_slow_with_rft_ready_check");
            CommCPTypes[3] = Loc.Get("str_baud_serial_without_rft_ready_check");
            CommCPTypes[4] = Loc.Get("str_baud_serial_with_rft_ready_check");

            CpBusTypes[0] = Loc.Get("str_bus_type_lanlenix");
            CpBusTypes[1] = Loc.Get("str_bus_type_dsc");

            AS_PeriodiskumoLaikai[0] = Loc.Get("str_not_used");
            AS_PeriodiskumoLaikai[1] = Loc.Get("str_every_min1");
            AS_PeriodiskumoLaikai[2] = Loc.Get("str_every_min");
            AS_PeriodiskumoLaikai[3] = Loc.Get("str_every3");
            AS_PeriodiskumoLaikai[4] = Loc.Get("str_every2");
            AS_PeriodiskumoLaikai[5] = Loc.Get("str_every1");
            AS_PeriodiskumoLaikai[6] = Loc.Get("str_every");

            AS_PeriodiskumoLaikai2[0] = Loc.Get("str_per_off");
            AS_PeriodiskumoLaikai2[1] = Loc.Get("str_per_10m");
            AS_PeriodiskumoLaikai2[2] = Loc.Get("str_per_1h");
            AS_PeriodiskumoLaikai2[3] = Loc.Get("str_per_1d");
            AS_PeriodiskumoLaikai2[4] = Loc.Get("str_per_1w");

            AS_PeriodiskumoLaikai3[0] = Loc.Get("str_default_ping");
            AS_PeriodiskumoLaikai3[1] = Loc.Get("str_every_1min");
            AS_PeriodiskumoLaikai3[2] = Loc.Get("str_every_2min"); 
            AS_PeriodiskumoLaikai3[3] = Loc.Get("str_every_3min"); 
            AS_PeriodiskumoLaikai3[4] = Loc.Get("str_every_5min"); 
            AS_PeriodiskumoLaikai3[5] = Loc.Get("str_every_min1"); 
            AS_PeriodiskumoLaikai3[6] = Loc.Get("str_every_15min"); 

            InitializeComponent();

            btn_save_usblog.Visible = Feature_UsbLoggingEn;

            comboBoxLang.Items.Add("EN");
            comboBoxLang.Items.Add("LT");
            comboBoxLang.Items.Add("HU");

            // Cult's name is cut to two uppercase letters, so "lt-LT" gives "LT" and selects item
            // 1. If nothing matches, SelectedIndex is left unchanged.
            lng = Cult.ToString().Substring(0, 2).ToUpper();

            for (int i = 0; i < comboBoxLang.Items.Count; i++)
            {
                if (String.Compare(lng, comboBoxLang.Items[i].ToString()) == 0)
                {
                    comboBoxLang.SelectedIndex = i;
                }
            }

            langCmbxEn = true;

            for (int i = 0; i < protocol.Length; i++)
            {
                comboBoxCH1protocol.Items.Add(protocol[i]);
                comboBoxCH2protocol.Items.Add(protocol[i]);
            }

            foreach (string i in AS_PeriodiskumoLaikai2)
            {
                comboBoxAsPerEv.Items.Add(i);
                comboBoxAsPerTI.Items.Add(i);
                comboBoxAsPerZ.Items.Add(i);
            }
            foreach (string i in AS_PeriodiskumoLaikai3)
            {
                comboBox_ASPINGPERIOD.Items.Add(i);
            }

            // Both protocol combo boxes start with nothing selected.
            comboBoxCH1protocol.SelectedIndex = -1;
            comboBoxCH2protocol.SelectedIndex = -1;

            // Hours run 0–18 with 1 preselected. Minutes and seconds run 0–59 with 0 preselected.
            for (int i = 0; i < 19; i++)
            {
                comboBoxHB_h.Items.Add(i.ToString());
            }
            comboBoxHB_h.SelectedIndex = 1;
            for (int i = 0; i < 60; i++)
            {
                comboBoxHB_m.Items.Add(i.ToString());
                comboBoxHB_s.Items.Add(i.ToString());
            }

            comboBoxHB_m.SelectedIndex = 0;
            comboBoxHB_s.SelectedIndex = 0;

            for (int i = 0; i < CommCPTypes.Length; i++)
            {
                comboBoxCommCP.Items.Add(CommCPTypes[i]);
            }
            comboBoxCommCP.SelectedIndex = 0;

            for (int i = 0; i < CpBusTypes.Length; i++)
            {
                comboBoxCpSetup.Items.Add(CpBusTypes[i]);
            }
            comboBoxCpSetup.SelectedIndex = 0;

            foreach (string i in AS_PeriodiskumoLaikai)
            {
                comboBox_ASPERIOD.Items.Add(i);
            }
            comboBox_ASPERIOD.SelectedIndex = 0;

            // Index i in these three lists lines up with index i in sys_names_default,
            // sys_names_type and sys_names_idx_ofset. All six lists must keep the same length and
            // order.
            sys_names = new List<ParamPair[]>() { z_names, o_names, m_names, u_names, p_names, t_names };
            sys_names_panels = new List<Panel>() { pnl_z_n, pnl_o_n, pnl_m_n, pnl_u_n, pnl_p_n, pnl_t_n };
            sys_names_labels = new List<Label>() { lb_zones, lb_pgms, lb_modules, lb_users, lb_partitions, lb_timers };
    
            //creates panels for zone, module, pgm, partition names
            for (int i = 0; i < sys_names.Count; i++)
            {
                for (int j = 0; j < sys_names[i].Length; j++)
                {
                    // Each row gets the localized default name, the type letter, a two-digit
                    // number and its parent panel, with a vertical position of j * 21 px. For
                    // example, zone j = 9 gets "10" at y = 189, and module j = 9 gets "09".
                    sys_names[i][j] = new ParamPair(Loc.Get(sys_names_default[i]), sys_names_type[i], (j + sys_names_idx_ofset[i]).ToString("D2"),  sys_names_panels[i], j * 21);
                }
            }

            // Tabs are removed unless their flag is set. The indices are read again afterwards, so
            // IndexOf returns -1 for tabPage5 when thermostat editing is off.
            if (!DEBUG)
                tabControl1.TabPages.Remove(tabPage4);
            if (!Feature_ThermoEdit)
                tabControl1.TabPages.Remove(tabPage5);



            tabPage3Idx = tabControl1.TabPages.IndexOf(tabPage3);
            tabPage5Idx = tabControl1.TabPages.IndexOf(tabPage5);


            try
            {
                System.Reflection.AssemblyName info = System.Reflection.Assembly.GetExecutingAssembly().GetName();

                //Set the data in controls.
                if (info != null)
                {
                    // The title shows only the major and minor version, for example "  Name v1.2".
                    this.Text = "  " + info.Name + " v" + info.Version.Major + "." + info.Version.Minor;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }


            // Form4 gets a reference to this form and the localizer, and is shown right after the
            // main form is built.
            frm4 = new Form4(this, Loc);
            frm4.Show();

            try
            {
                // Vendor and product IDs are given as hex strings and parsed with HexNumber before
                // the presence check runs.
                usb.ProductId = Int32.Parse("4850", System.Globalization.NumberStyles.HexNumber);
                usb.VendorId = Int32.Parse("6B72", System.Globalization.NumberStyles.HexNumber);
                usb.CheckDevicePresent();

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            // Zone items Z01–Z64 sit at indices 0–63.
            for (int i = 1; i < 65; i++)
            {
                cbx_th_t_z.Items.Add("Z" + i.ToString("D2"));
            }

            // "NU" takes index 0 in these three lists, so PGMn is at index n there. In
            // cbx_th_pgm_add, which has no "NU", PGMn is at index n−1.
            cbx_th_ms_pgm.Items.Add("NU");
            cbx_th_ma_pgm.Items.Add("NU");
            cbx_th_mn_pgm.Items.Add("NU");
            for (int i = 1; i < 33; i++)
            {
                cbx_th_pgm_add.Items.Add("PGM" + i.ToString("D2"));
                cbx_th_ms_pgm.Items.Add("PGM" + i.ToString("D2"));
                cbx_th_ma_pgm.Items.Add("PGM" + i.ToString("D2"));
                cbx_th_mn_pgm.Items.Add("PGM" + i.ToString("D2"));
            }

            Loc.AllControls(this);

            // Items 0–255 are added in order, so each item's index equals its value.
            for (int i = 0; i < 256; i++)
            {
                cbx_th_pmc_del.Items.Add(i.ToString());
                cbx_th_bypass_n_trig_times.Items.Add(i.ToString());
                cbx_th_bypass_n_trig_period.Items.Add(i.ToString());
            }
        }

        /// <summary>
        /// Turns a one-byte event code into localized text. Codes 11–29 cover module faults and
        /// resets, 31–38 channel 2, 41–48 channel 1, 51–58 a channel with no number, and 81–87 TCP
        /// stack errors. Any other code, such as 20 or 99, falls to the default branch.
        /// </summary>
        private string getEventDescription(byte code)
        {
            string desc = "";

            switch (code)
            {
                //info
                case 11: { desc = Loc.Get("str_lan_cable_unplugged"); break; }

                //critical 
                case 12: { desc = Loc.Get("str_mcu_hard_fault_error"); break; }
                case 13: { desc = Loc.Get("str_mcu_memory_manage_error"); break; }
                case 14: { desc = Loc.Get("str_mcu_bus_fault_error"); break; }
                case 15: { desc = Loc.Get("str_wdt_reset"); break; }
                case 16: { desc = Loc.Get("str_pwr_reset"); break; }
                case 17: { desc = Loc.Get("str_serial_discard"); break; }
                case 18: { desc = Loc.Get("str_wwdt_reset"); break; }
                case 19: { desc = Loc.Get("str_sw_reset"); break; }
                case 21: { desc = Loc.Get("str_dhcp_error"); break; }

                //info
                case 25: { desc = Loc.Get("str_krbus_not_connected"); break; }

                //critical
                case 26: { desc = Loc.Get("str_krbus_timer_fault"); break; }
                case 27: { desc = Loc.Get("str_krbus_extInt_fault"); break; }

                //info
                case 28: { desc = Loc.Get("str_pin_reset"); break; }
                case 29: { desc = Loc.Get("str_por_reset"); break; }

                //channel 2
                case 31: { desc = Loc.Get("str_no_protocol_report_chan2"); break; }
                case 32: { desc = Loc.Get("str_dns_error_incorrect_server_name_report_chan2"); break; }
                case 33: { desc = Loc.Get("str_dns_time_out_can_found_dns_server_report_chan2"); break; }
                case 34: { desc = Loc.Get("str_connection_time_out_can_reach_alarm_server_report_chan2"); break; }
                case 35: { desc = Loc.Get("str_ack_time_out_report_chan2"); break; }
                case 36: { desc = Loc.Get("str_wrong_ack_report_chan"); break; }
                case 37: { desc = Loc.Get("str_report_buffer_overrun_report_chan2"); break; }
                case 38: { desc = Loc.Get("str_data_not_send_chan2"); break; }

                //channel1
                case 41: { desc = Loc.Get("str_no_protocol_report_chan1"); break; }
                case 42: { desc = Loc.Get("str_dns_error_incorrect_server_name_report_chan1"); break; }
                case 43: { desc = Loc.Get("str_dns_time_out_can_found_dns_server_report_chan1"); break; }
                case 44: { desc = Loc.Get("str_connection_time_out_can_reach_alarm_server_report_chan1"); break; }
                case 45: { desc = Loc.Get("str_ack_time_out_report_chan1"); break; }
                case 46: { desc = Loc.Get("str_wrong_ack_selected_report_chan1"); break; }
                case 47: { desc = Loc.Get("str_report_buffer_overrun_report_chan1"); break; }
                case 48: { desc = Loc.Get("str_data_not_send_chan1"); break; }

                //channel 
                case 51: { desc = Loc.Get("str_no_protocol_report_chan"); break; }
                case 52: { desc = Loc.Get("str_dns_error_incorrect_server_name_report_chan"); break; }
                case 53: { desc = Loc.Get("str_dns_time_out_can_found_dns_server_report_chan"); break; }
                case 54: { desc = Loc.Get("str_connection_time_out_can_reach_alarm_server_report_chan"); break; }
                case 55: { desc = Loc.Get("str_ack_time_out_report_chan"); break; }
                case 56: { desc = Loc.Get("str_wrong_ack_selected_report_chan"); break; }
                case 57: { desc = Loc.Get("str_report_buffer_overrun_report_chan"); break; }
                case 58: { desc = Loc.Get("str_data_not_send_chan"); break; }

                //LWip errors
                case 81: { desc = Loc.Get("str_tcp_new_returned_null"); break; }
                case 82: { desc = Loc.Get("str_tcp_bind_ip_is_already_bind_with_port"); break; }
                case 83: { desc = Loc.Get("str_tcp_connect_returned_error"); break; }
                case 84: { desc = Loc.Get("str_tcp_write_returned_mem_error"); break; }
                case 85: { desc = Loc.Get("str_tcp_write_returned_connection_aborted"); break; }
                case 86: { desc = Loc.Get("str_tcp_write_returned_null_buffer"); break; }
                case 87: { desc = Loc.Get("str_tcp_output_returned_buffer_error"); break; }

                // Unknown codes get their decimal value appended. For example, code 99 gives the
                // localized prefix followed by "99".
                default: { desc = Loc.Get("str_unknown_error_error_code") + code.ToString(); break; }
            }

            return desc;

        }  
        private void usb_OnDeviceArrived(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only moves the call onto the UI thread. Once there, it does nothing.
        /// </summary>
        private void usb_OnDeviceRemoved(object sender, EventArgs e)
        {
            if (InvokeRequired)
                this.Invoke(new EventHandler(usb_OnDeviceRemoved), new object[] { sender, e });
        }

        /// <summary>
        /// May be raised off the UI thread. Invoke calls this method again on the UI thread, and
        /// the else branch runs there.
        /// </summary>
        private void usb_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                this.Invoke(new EventHandler(usb_OnSpecifiedDeviceArrived), new object[] { sender, e });
            }
            else
            {
                UsbConnected = true;

                // A product string means a USB connection. Without one, the module is shown as LAN
                // connected and versionIn16 keeps whatever value it held before.
                if (usb.Product_String != null)
                {
                    string ver;
                    // Four characters after the first 'v' are read as "M.mm". The major digit is
                    // shifted into the high byte and the two-digit minor is parsed as decimal into
                    // the low byte. For example, "v1.39" gives (1 << 8) | 39 = 0x0127.
                    int idx = usb.Product_String.IndexOf('v');
                    ver = usb.Product_String.Substring(idx + 1, 4);
                    versionIn16 = Convert.ToInt16(ver.Substring(0, 1));
                    versionIn16 = (short)(versionIn16 << 8);
                    versionIn16 |= Convert.ToInt16(ver.Substring(2, 2));

                    label1.Text = usb.Product_String.Trim() + "  SN: " + usb.SerialNumber_String.Trim();

                    // A serial string that is not numeric gives SerNum = 0.
                    try { SerNum = Convert.ToUInt32(usb.SerialNumber_String); }
                    catch { SerNum = 0; }

                    this.frm4.label3.Text = label1.Text;
                    this.frm4.label3.ForeColor = Color.LimeGreen;
                    // Centres the status label horizontally on Form4 and keeps its vertical
                    // position.
                    Point centred = new Point(this.frm4.Width / 2 - frm4.label3.Width / 2, this.frm4.label3.Location.Y);
                    this.frm4.label3.Location = centred;

                }
                else
                {
                    label1.Text = Loc.Get("str_lan_connected");
                    this.frm4.label3.Text = label1.Text;
                    Point centred = new Point(this.frm4.Width / 2 - frm4.label3.Width / 2, this.frm4.label3.Location.Y);
                    this.frm4.label3.Location = centred;
                }

                label1.ForeColor = Color.Green;
                panel1.BackColor = Color.Green;

                // 0x010F is version "1.15". Older firmware gets a warning and the automatic read
                // timer is not started.
                if (versionIn16 < 0x010F)
                {
                    MessageBox.Show(Loc.Get("str_communicatorcs_software_is_incompatible_with_this_version_of_lan_module_upgrade_lan_to_or_higher"));
                }
                else
                {
                    timerAutoUsbReadDelay.Enabled = true;
                }
                // The period combo boxes are shown only from 0x0127, which is "1.39". Otherwise
                // they are hidden again on every arrival.
                Feature_PERIODS_SETUP = false;
                if (versionIn16 >= 0x0127)
                {
                    Feature_PERIODS_SETUP = true;

                }
                comboBoxAsPerTI.Visible = Feature_PERIODS_SETUP;
                comboBoxAsPerEv.Visible = Feature_PERIODS_SETUP;
                comboBoxAsPerZ.Visible = Feature_PERIODS_SETUP;
                comboBox_ASPINGPERIOD.Visible = Feature_PERIODS_SETUP;
                

                // Object names are reset to their defaults on every arrival, before the panels are
                // hidden.
                SysNames_SetDefault(true, true);
                SysNames_ShowHidePanels(false);
            }
        }

        /// <summary>
        /// Clears the connection state, stops the two timers and tidies the other windows. Each
        /// window step has its own try, so a failure in one does not skip the rest.
        /// </summary>
        private void usb_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                this.Invoke(new EventHandler(usb_OnSpecifiedDeviceRemoved), new object[] { sender, e });
            }
            else
            {
                label1.Text = Loc.Get("str_lan_disconnected");
                label1.ForeColor = SystemColors.ControlText;
                UsbConnected = false;
                panel1.BackColor = SystemColors.Control;
                lb_as_reg_stat.Text = "";

                tmr_read_usr_reg_allowed.Enabled = false;
                tmr_fw_upg.Enabled = false;

                try
                {
                if (secondForm != null)
                {
                    secondForm.WindowState = FormWindowState.Minimized;
                    secondForm.ShowInTaskbar = false;
                }
                }
                catch { }

                try
                {
                if (thirdForm != null)
                {
                    thirdForm.Close();
                }
                }
                catch { }

                try
                {
                // When _canShow is set, it is cleared, the main window is hidden, and a new Form4
                // replaces the frm4 reference. Otherwise the existing Form4 only gets the
                // reconnect prompt.
                if (_canShow)
                {
                    _canShow = false;
                    this.WindowState = FormWindowState.Minimized;
                    this.ShowInTaskbar = false;
                    frm4 = new Form4(this, Loc);
                    frm4.Show();
                    frm4.Activate();

                }
                else
                {
                    this.frm4.label3.Text = Loc.Get("str_connect_lan_to_usb_port");
                    this.frm4.label3.ForeColor = SystemColors.ControlText;
                    Point centred = new Point(this.frm4.Width / 2 - frm4.label3.Width / 2, this.frm4.label3.Location.Y);
                    this.frm4.label3.Location = centred;

                }
                }
                catch { }
            }
        }

        /// <summary>
        /// The usb component can only be given the window handle once the handle exists. After
        /// that, device messages reach WndProc below.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            usb.RegisterHandle(Handle);
        }

        /// <summary>
        /// Runs for every window message, not only USB ones. usb.ParseMessages sees each message
        /// first, then the three process methods run, and base handling comes last.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            usb.ParseMessages(ref m);
            processPanelSendEvents();
            processPanelSendProject();
            processRemoteControlOn();
            
             
            base.WndProc(ref m);
        }

    }
}
