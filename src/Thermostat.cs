/*
 * Holds one thermostat and its three modes and converts them to and from the fixed 63-byte frames
 * the module exchanges. The frame constructor reads frame 0 for the thermostat's own fields and
 * frames 1 to 3 for the modes, each through ThermostatMode's frame constructor, and GetData builds
 * the same four frames in that order. Flags and Flag pack and unpack the bit fields, and entry
 * points are kept only when Valid() accepts them.
 */
using System;
using System.Collections.Generic;

namespace CommunicatorCS
{
    /// <summary>
    /// One thermostat of the module. GetData packs it into the frames the module stores (bytes 0-2
    /// of each frame are the header that SiustiData writes); the constructor taking frames reads
    /// them back.
    /// </summary>
    public class Thermostat
    {
        /// <summary>
        /// One thermostat frame followed by one frame per mode.
        /// </summary>
        public const int FrameCount = 4;
        public const int FrameLength = 63;

        public bool f_Enabled;
        public bool f_Heating;
        public bool f_Pgm_inverted;
        public bool f_UseUtcTime;
        public bool f_ReportPgm;
        public bool f_PreventModeChangeIfArmedAway;
        public bool f_UseMovementDetection;
        public byte VacantionTemperature;
        public byte Zone;
        public byte Partitions;
        public byte Hister;
        public byte ModeChangePreventionDelay;
        public byte MovementDetectionPeriod;
        public byte MovementDetctionSensitivity;
        public uint Pgms;
        /// <summary>Stay, night and away mode.</summary>
        public ThermostatMode[] Modes = new ThermostatMode[] { new ThermostatMode(), new ThermostatMode(), new ThermostatMode() };

        public Thermostat()
        {
        }

        public Thermostat(List<byte[]> frames)
        {
            // Byte 3 of frame 0 holds seven flag bits, bit 0 first, in the order Flags packs them.
            byte[] f = frames[0];
            f_Enabled = Flag(f[3], 0);
            f_Heating = Flag(f[3], 1);
            f_Pgm_inverted = Flag(f[3], 2);
            f_UseUtcTime = Flag(f[3], 3);
            f_ReportPgm = Flag(f[3], 4);
            f_PreventModeChangeIfArmedAway = Flag(f[3], 5);
            f_UseMovementDetection = Flag(f[3], 6);
            VacantionTemperature = f[4];
            Zone = f[5];
            Partitions = f[6];
            Hister = f[7];
            ModeChangePreventionDelay = f[8];
            MovementDetectionPeriod = f[9];
            MovementDetctionSensitivity = f[10];
            // Pgms is stored most significant byte first in bytes 11 to 14.
            Pgms = (uint)(f[11] << 24 | f[12] << 16 | f[13] << 8 | f[14]);
            for (int i = 0; i < Modes.Length; i++)
            {
                // Frames 1 to 3 are the modes, so the list needs at least FrameCount frames.
                Modes[i] = new ThermostatMode(frames[i + 1]);
            }
        }

        public List<byte[]> GetData()
        {
            // Bytes 0 to 2 and every unused byte stay zero.
            byte[] f = new byte[FrameLength];
            f[3] = Flags(f_Enabled, f_Heating, f_Pgm_inverted, f_UseUtcTime, f_ReportPgm, f_PreventModeChangeIfArmedAway, f_UseMovementDetection);
            f[4] = VacantionTemperature;
            f[5] = Zone;
            f[6] = Partitions;
            f[7] = Hister;
            f[8] = ModeChangePreventionDelay;
            f[9] = MovementDetectionPeriod;
            f[10] = MovementDetctionSensitivity;
            f[11] = (byte)(Pgms >> 24);
            f[12] = (byte)(Pgms >> 16);
            f[13] = (byte)(Pgms >> 8);
            f[14] = (byte)Pgms;
            List<byte[]> frames = new List<byte[]>() { f };
            foreach (ThermostatMode mode in Modes)
            {
                frames.Add(mode.GetData());
            }
            return frames;
        }

        internal static byte Flags(params bool[] flags)
        {
            byte b = 0;
            for (int i = 0; i < flags.Length; i++)
            {
                // Argument i becomes bit i: (true, false, true) gives 5; at most eight flags fit
                // in the byte.
                if (flags[i]) b |= (byte)(1 << i);
            }
            return b;
        }

        internal static bool Flag(byte b, int bit)
        {
            return (b & (1 << bit)) != 0;
        }
    }

    /// <summary>
    /// One mode of a thermostat. Its frame holds the flags, temperature, activation pgm and a fixed
    /// number of entry-point slots; unused slots are zero and fail Valid().
    /// </summary>
    public class ThermostatMode
    {
        public const int EntryPointSlots = 16;

        public bool f_Enabled;
        public bool f_LinkToArmStatus;
        public bool f_ControlVacationMode;
        public byte temp;
        public byte pgmForModeActivation;
        public List<ThermostatModeEntryPoint> EntryPts = new List<ThermostatModeEntryPoint>();

        public ThermostatMode()
        {
        }

        public ThermostatMode(byte[] f)
        {
            f_Enabled = Thermostat.Flag(f[3], 0);
            f_LinkToArmStatus = Thermostat.Flag(f[3], 1);
            f_ControlVacationMode = Thermostat.Flag(f[3], 2);
            temp = f[4];
            pgmForModeActivation = f[5];
            // Slots sit three bytes apart from byte 6, so slot 15 ends at byte 53, inside the
            // 63-byte frame.
            for (int i = 0; i < EntryPointSlots; i++)
            {
                byte[] wd_hm = new byte[3];
                Array.Copy(f, 6 + i * 3, wd_hm, 0, 3);
                ThermostatModeEntryPoint pt = new ThermostatModeEntryPoint(wd_hm);
                // Invalid slots are skipped, which compacts the list; GetData then writes the kept
                // points from slot 0, moving any later point into a gap.
                if (pt.Valid()) EntryPts.Add(pt);
            }
        }

        public byte[] GetData()
        {
            byte[] f = new byte[Thermostat.FrameLength];
            f[3] = Thermostat.Flags(f_Enabled, f_LinkToArmStatus, f_ControlVacationMode);
            f[4] = temp;
            f[5] = pgmForModeActivation;
            // At most 16 points are written; the remaining slots stay zero, which Valid() rejects
            // when they are read back.
            for (int i = 0; i < EntryPts.Count && i < EntryPointSlots; i++)
            {
                f[6 + i * 3] = EntryPts[i].wd;
                f[7 + i * 3] = EntryPts[i].hh;
                f[8 + i * 3] = EntryPts[i].mm;
            }
            return f;
        }
    }

    /// <summary>
    /// A time at which a mode starts: weekday bits (bit 0 = Monday), hour and minute.
    /// </summary>
    public class ThermostatModeEntryPoint
    {
        public byte wd;
        public byte hh;
        public byte mm;

        public ThermostatModeEntryPoint(byte[] wd_hm)
        {
            wd = wd_hm[0];
            hh = wd_hm[1];
            mm = wd_hm[2];
        }

        public bool Valid()
        {
            // Needs a weekday in the low seven bits and a real time: wd 0x05 (Monday and
            // Wednesday) at 7:30 passes, while wd 0x80 or 24:00 fails.
            return (wd & 0x7F) != 0 && hh < 24 && mm < 60;
        }
    }
}
