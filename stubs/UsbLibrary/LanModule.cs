// Stand-in for the LAN communicator module (a device, not available here). It keeps the settings
// the program writes in memory (zeroed at start) and answers the program's frames as the protocol in
// the README says, one at a time on its own thread, as a HID read thread would deliver them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace UsbLibrary
{
    public class LanModule
    {
        public const byte EventReport = 0x90;
        public const byte EventPowerOnReset = 29;
        public const byte ThermostatSlots = 4;
        public const byte CidFilterMax = 16;
        private const byte CidNameFrame = 254, CidDeleteFrame = 255;
        private const int FrameLength = 63;

        // Read commands whose answer is [R, stored payload]; W = R - 0x10 stores the payload.
        private static readonly byte[] Items = { 0x40, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49, 0x4A, 0x4B, 0x4C, 0x4D, 0x4E, 0x4F, 0x60, 0x61, 0x62, 0x69, 0x6A, 0x85, 0x86, 0x87, 0x88 };
        // Commands that only act and are acknowledged.
        private static readonly byte[] OneShots = { 0x53, 0x55, 0x56 };

        private readonly UsbHidPort port;
        private readonly BlockingCollection<byte[]> inbox = new BlockingCollection<byte[]>();
        private Thread thread;

        /// <summary>Payload of each item, keyed by its read command.</summary>
        public readonly Dictionary<byte, byte[]> Memory = new Dictionary<byte, byte[]>();
        /// <summary>Thermostat frames, keyed by slot * 256 + part.</summary>
        public readonly Dictionary<int, byte[]> Thermostats = new Dictionary<int, byte[]>();
        public readonly List<byte[]> CidFilters = new List<byte[]>();
        public string CidFilterName = "";
        /// <summary>Every frame the program sent, in order.</summary>
        public readonly List<byte[]> Received = new List<byte[]>();

        internal LanModule(UsbHidPort port)
        {
            this.port = port;
            foreach (byte cmd in Items) Memory[cmd] = new byte[FrameLength - 1];
        }

        internal void Receive(byte[] report)
        {
            byte[] frame = new byte[FrameLength];
            Array.Copy(report, 1, frame, 0, Math.Min(FrameLength, report.Length - 1));
            lock (Received) Received.Add(frame);
            Post(frame);
        }

        /// <summary>Sends an unprompted event report [0x90, code].</summary>
        internal void ReportEvent(byte code)
        {
            Post(new byte[] { EventReport, code });
        }

        internal void Stop()
        {
            inbox.CompleteAdding();
        }

        private void Post(byte[] frame)
        {
            lock (inbox)
            {
                if (inbox.IsAddingCompleted) return;
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = "LAN module" };
                    thread.Start();
                }
                inbox.Add(frame);
            }
        }

        private void Run()
        {
            foreach (byte[] frame in inbox.GetConsumingEnumerable())
            {
                // An event report is posted as it goes out; every other frame gets its answer.
                byte[] answer = frame.Length == 2 ? frame : Answer(frame);
                if (answer == null) continue;
                byte[] report = new byte[FrameLength + 1];
                Array.Copy(answer, 0, report, 1, Math.Min(answer.Length, FrameLength));
                try { port.Deliver(report); }
                catch (Exception) { } // the program's window is gone
            }
        }

        /// <summary>The answer to one frame, or null for a command the module does not know.</summary>
        private byte[] Answer(byte[] frame)
        {
            byte cmd = frame[0];
            byte[] answer = new byte[FrameLength];
            answer[0] = cmd;
            if (Array.IndexOf(OneShots, cmd) >= 0) return answer;
            if (Array.IndexOf(Items, cmd) >= 0)
            {
                Array.Copy(Memory[cmd], 0, answer, 1, FrameLength - 1);
            }
            else if (Array.IndexOf(Items, (byte)(cmd + 0x10)) >= 0)
            {
                Array.Copy(frame, 1, Memory[(byte)(cmd + 0x10)], 0, FrameLength - 1);
            }
            else if (cmd == 0x82)
            {
                if (frame[1] >= ThermostatSlots) return new byte[] { cmd, 0xFF };
                byte[] stored;
                if (Thermostats.TryGetValue(frame[1] * 256 + frame[2], out stored)) Array.Copy(stored, answer, FrameLength);
                answer[0] = cmd;
                answer[1] = frame[1];
                answer[2] = frame[2];
            }
            else if (cmd == 0x72)
            {
                if (frame[1] < ThermostatSlots) Thermostats[frame[1] * 256 + frame[2]] = frame;
            }
            else if (cmd == 0x83)
            {
                answer[1] = frame[1];
                if (frame[1] == CidNameFrame)
                {
                    answer[2] = (byte)CidFilters.Count;
                    answer[3] = CidFilterMax;
                    byte[] name = Encoding.Unicode.GetBytes(CidFilterName);
                    Array.Copy(name, 0, answer, 4, Math.Min(name.Length, FrameLength - 4));
                }
                else if (frame[1] < CidFilters.Count)
                {
                    Array.Copy(CidFilters[frame[1]], 0, answer, 4, 8);
                }
                else return null;
            }
            else if (cmd == 0x73)
            {
                if (frame[1] == CidDeleteFrame) CidFilters.Clear();
                else if (frame[1] == CidNameFrame) CidFilterName = Encoding.Unicode.GetString(frame, 4, 36).TrimEnd('\0');
                else if (frame[1] < CidFilterMax)
                {
                    while (CidFilters.Count <= frame[1]) CidFilters.Add(new byte[8]);
                    Array.Copy(frame, 4, CidFilters[frame[1]], 0, 8);
                }
            }
            else return null;
            return answer;
        }
    }
}
