/*
 * Holds the settings data that the form edits: AllData gathers network addresses, two receiver
 * channels, alarm server options, bus setup, CID filters and the thermostat list, with the bit
 * constants for its flag words declared beside each word. TcpUser and Receiver are the nested
 * records AllData creates up front. isvalytiAllData resets an AllData in place, calling the reset
 * methods of both Receiver objects and of each TcpUser. The Form1 part only declares three
 * delegate types.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;
using System.Collections.Generic;

namespace CommunicatorCS
{
    public partial class Form1 : Form
    {
        public delegate void AddnewTextDelegate(string str);
        public delegate void PriimtiDataDelegate();
        public delegate void SiustiDataDelegate();
    }
    /// <summary>
    /// Most uint and byte flag fields are read through the constants declared next to them. Masked
    /// fields are shifted down; for example AlarmServerSettings 0x3000 gives (0x3000 &amp;
    /// KRAS_GsvPeriodicalMask) &gt;&gt; KRAS_GsvPeriodicalShift = 3, a value from 0 to 7.
    /// </summary>
    public class AllData
    {
        public byte[] MAC = new byte[6];

        public byte DHCP_SR;
        public const byte DHCP_SR_DHCPON = 0x01;
        public const byte DHCP_SR_DNSAUTO = 0x02;
        public const byte DHCP_SR_MACDEFAULT = 0x04;
        public byte[] MAC_DEFAULT = new byte[6];
        public byte[] IP = new byte[4];
        public byte[] SNM = new byte[4];
        public byte[] GW = new byte[4];
        public byte[] DNS = new byte[4];
        public byte[] DNS2 = new byte[4];

        public uint TCP_CONTROL_FLAGS;
        public const uint TCF_ServerEnabled = 0x01;
        public const uint TCF_ServerHomeOnly = 0x02;
        public ushort TCP_SERV_PORT;

        public uint TCPCR;
        /// <summary>
        /// The low nibble of TCPCR holds the first channel protocol and the next nibble the second;
        /// the single-bit flags start at 0x100.
        /// </summary>
        public const uint CH1protocolMask = 0x0000000f;
        public const uint CH2protocolMask = 0x000000f0;
        public const uint CH2used = 0x100;
        public const uint CH2asRez = 0x200;
        public const uint CH2useSysAc = 0x400;
        public const uint CH1used = 0x800;
        public const uint CH1useSysAc = 0x1000;
        public const uint HBenabled = 0x2000;
        public const uint CH2_UDP = 0x4000;
        public const uint CH1_UDP = 0x8000;
        public const uint CH2_pass = 0x10000;
        public const uint CH1_pass = 0x20000;
        public const uint CH1_PstnBcp = 0x40000;
        public const uint CH2_PstnBcp = 0x80000;
        public const uint HbUseCustCidCode = 0x100000;

        public Receiver CH1 = new Receiver();
        public Receiver CH2 = new Receiver();

        public uint AlarmServerCMS;
        public uint AlarmServerClient;
        public uint AlarmServerSettings;
        public const uint KRAS_SendEvents = 0x00000002;
        public const uint KRAS_SendProject = 0x00000008;
        public const uint KRAS_RemoteControlEnabled = 0x00000010;
        public const uint KRAS_ViaGSV = 0x00000020;
        public const uint KRAS_ViaLAN = 0x00000040;
        public const uint KRAS_SaveUserNames = 0x00000080;
        public const uint KRAS_SaveSystemNames = 0x00000100;
        public const uint KRAS_SaveEventLog = 0x00000200;
        public const uint KRAS_GsvPeriodicalMask = 0x7000;
        public const uint KRAS_LanPeriodicalMask = 0x70000;
        public const byte KRAS_GsvPeriodicalShift = 12;
        public const byte KRAS_LanPeriodicalShift = 16;
        /// <summary>
        /// Ten users are created at construction; resetting clears each in place rather than
        /// replacing the objects.
        /// </summary>
        public TcpUser[] TcpUsers = new TcpUser[] { new TcpUser(), new TcpUser(), new TcpUser(), new TcpUser(), new TcpUser(), new TcpUser(), new TcpUser(), new TcpUser(), new TcpUser(), new TcpUser() };

        public uint AlarmServerRezerved;
        /// <summary>
        /// Only bit positions are declared for these AlarmServerRezerved fields, with no masks,
        /// beside two single-bit flags.
        /// </summary>
        public const int KRAS_Rez_TechInfoP_Shift = 29;
        public const int KRAS_Rez_EvLogP_Shift = 26;
        public const int KRAS_Rez_MoDetP_Shift = 23;
        public const uint KRAS_RezSendEveryEvent = 0x400000;
        public const int KRAS_Rez_HeartBtP_Shift = 19;
        public const uint KRAS_RezUseGprsBackup = 0x00040000;
        public const uint KRAS_RezStayConnected = 0x00020000;
        public const int KRAS_Rez_PingP_Shift = 14;

        public uint BUS_SETUP;
        public const uint BusSetup_BusMsk = 0x0F;
        public const uint BusSetup_BusLanlenix = 0x00;
        public const uint BusSetup_BusDsc = 0x01;
        public const uint BusSetup_BusParadox = 0x02;
        public byte[] HBCID = new byte[3];
        public ushort DTMF_KOT;

        public byte DSC_CR;
        public const byte DscCr_QuickArm = 0x01;

        public uint KRAS_BI;

        /// <summary>
        /// Starts empty; the thermostat handlers index into it with the selected combo index.
        /// </summary>
        public List<Thermostat> termostatai = new List<Thermostat>();
        public byte cidfiltraimax;
        public List<byte[]> cidfiltrai = new List<byte[]>();
        public string cidfiltainame;
        public byte[] RemoteServerAddr = new byte[50];
        public byte[] RemoteServerSett = new byte[32];
        public byte[] RemoteServerPass = new byte[16];

        /// <summary>
        /// Zeroes the addresses, flag words, users, receivers and remote server buffers in place
        /// and empties both lists. DTMF_KOT is set to 1500 rather than zero. MAC_DEFAULT,
        /// AlarmServerClient, HBCID, DSC_CR and cidfiltainame's list size limit other than
        /// cidfiltraimax are the fields this method does not zero, apart from cidfiltainame, which
        /// becomes an empty string.
        /// </summary>
        public void isvalytiAllData()
        {
            // A byte counter is enough here because the longest array cleared has 50 elements.
            byte i;
            for (i = 0; i < MAC.Length; i++)
            {
                MAC[i] = 0;
            }
            DHCP_SR = 0;
            for (i = 0; i < 4; i++)
            {
                IP[i] = 0;
                SNM[i] = 0;
                GW[i] = 0;
                DNS[i] = 0;
                DNS2[i] = 0;
            }
            TCPCR = 0;
            CH1.isvalytiReceiver();
            CH2.isvalytiReceiver();
            AlarmServerCMS = 0;
            AlarmServerSettings = 0;
            AlarmServerRezerved = 0;
            TCP_CONTROL_FLAGS = 0;
            TCP_SERV_PORT = 0;
            for (i = 0; i < TcpUsers.Length; i++)
            {
                TcpUsers[i].isvalytiTcpUser();
            }
            BUS_SETUP = 0;
            DTMF_KOT = 1500;
            KRAS_BI = 0;
            termostatai.Clear();
            cidfiltrai.Clear();
            cidfiltraimax = 0;
            cidfiltainame = "";
            foreach (Thermostat th in termostatai)
            {
                th.f_Enabled = false;
            }
            for (i = 0; i < RemoteServerAddr.Length; i++)
            {
                RemoteServerAddr[i] = 0;
            }
            for (i = 0; i < RemoteServerSett.Length; i++)
            {
                RemoteServerSett[i] = 0;
            }
            for (i = 0; i < RemoteServerPass.Length; i++)
            {
                RemoteServerPass[i] = 0;
            }
        }
    }

    public class TcpUser
    {
        public byte[] Id = new byte[8];
        public string Name;
        public uint Flags;
        /// <summary>
        /// Clears the name and flags and zeroes Id in place, so the same array object stays in use.
        /// </summary>
        public void isvalytiTcpUser()
        {
            Name = "";
            Flags = 0;
            for (int i = 0; i < Id.Length; i++)
            {
                Id[i] = 0;
            }
        }
    }
    public class Receiver
    {
        public byte[] address = new byte[50];
        public ushort port;
        public byte[] acount = new byte[4];
        public byte[] password = new byte[16];

        /// <summary>
        /// Zeroes the receiver.
        /// </summary>
        public void isvalytiReceiver()
        {
            // The buffers are zeroed in place, so any reference to these arrays sees the zeros.
            byte i;
            for (i = 0; i < address.Length; i++)
            {
                address[i] = 0;
            }
            port = 0;
            for (i = 0; i < acount.Length; i++)
            {
                acount[i] = 0;
            }
            for (i = 0; i < password.Length; i++)
            {
                password[i] = 0;
            }
        }
    }
}
