// Stand-in for the RFID reader device: one simulated Gen2 tag in the stand-in's field.
using System.Collections.Generic;
using System.Linq;

namespace ReaderStandIn
{
    public class SimulatedTag
    {
        /// <summary>
        /// Memory banks in 16-bit words: 0 reserved (kill then access password), 1 EPC (CRC, PC,
        /// EPC words), 2 TID, 3 user.
        /// </summary>
        public readonly ushort[][] Banks;
        public readonly byte Antenna;
        /// <summary>Tenths of a dBm.</summary>
        public readonly short Rssi;
        /// <summary>The ten action bits of the Gen2 lock payload now in force.</summary>
        public int LockWord;
        public bool Killed;

        public SimulatedTag(byte antenna, short rssi, uint killPassword, uint accessPassword, ushort[] epc, ushort[] tid, ushort[] user)
        {
            Antenna = antenna;
            Rssi = rssi;
            Banks = new ushort[][] {
                new ushort[] { (ushort)(killPassword >> 16), (ushort)killPassword, (ushort)(accessPassword >> 16), (ushort)accessPassword },
                new ushort[] { 0, (ushort)(epc.Length << 11) }.Concat(epc).ToArray(),
                tid,
                user
            };
        }

        public uint KillPassword { get { return (uint)(Banks[0][0] << 16 | Banks[0][1]); } }
        public uint AccessPassword { get { return (uint)(Banks[0][2] << 16 | Banks[0][3]); } }
        public ushort PC { get { return Banks[1][1]; } }

        public byte[] Epc
        {
            get { return Bytes(Banks[1].Skip(2).Take(PC >> 11)); }
        }

        /// <summary>
        /// The inventory record: PC, EPC, RSSI (signed tenths of a dBm) and antenna.
        /// </summary>
        public byte[] Record()
        {
            return new byte[] { (byte)(PC >> 8), (byte)PC }.Concat(Epc)
                .Concat(new byte[] { (byte)(Rssi >> 8), (byte)Rssi, Antenna }).ToArray();
        }

        /// <summary>
        /// True when the bank's bits from bitOffset on equal the first bitLength bits of
        /// bits[at..], most significant bit first; a zero length matches every tag.
        /// </summary>
        public bool Matches(int bank, int bitOffset, int bitLength, byte[] bits, int at)
        {
            if (bitLength == 0)
                return true;
            if (bank > 3 || bitOffset + bitLength > Banks[bank].Length * 16)
                return false;
            for (int i = 0; i < bitLength; i++)
            {
                int bit = bitOffset + i;
                bool tagBit = ((Banks[bank][bit / 16] >> (15 - bit % 16)) & 1) != 0;
                bool filterBit = ((bits[at + i / 8] >> (7 - i % 8)) & 1) != 0;
                if (tagBit != filterBit)
                    return false;
            }
            return true;
        }

        /// <summary>Null when the words lie outside the bank.</summary>
        public ushort[] Read(int bank, int start, int count)
        {
            if (bank > 3 || start + count > Banks[bank].Length)
                return null;
            return Banks[bank].Skip(start).Take(count).ToArray();
        }

        public bool Write(int bank, int start, ushort[] words)
        {
            if (bank > 3 || start + words.Length > Banks[bank].Length)
                return false;
            words.CopyTo(Banks[bank], start);
            return true;
        }

        /// <summary>
        /// Applies a Gen2 lock payload: each mask bit (19..10) lets its action bit (9..0) through.
        /// </summary>
        public void Lock(int payload)
        {
            for (int bit = 0; bit < 10; bit++)
            {
                if (((payload >> (bit + 10)) & 1) != 0)
                    LockWord = (LockWord & ~(1 << bit)) | (payload & (1 << bit));
            }
        }

        /// <summary>
        /// A bank whose write-lock bit is set needs the access password: kill or access password
        /// (bits 9, 7) for the reserved bank, then EPC (5), TID (3) and user (1).
        /// </summary>
        public bool IsLocked(int bank)
        {
            int mask = new int[] { 0x280, 0x20, 0x08, 0x02 }[bank & 3];
            return (LockWord & mask) != 0;
        }

        public static byte[] Bytes(IEnumerable<ushort> words)
        {
            return words.SelectMany(w => new byte[] { (byte)(w >> 8), (byte)w }).ToArray();
        }

        /// <summary>The tags in the stand-in's field when it starts, one on each antenna.</summary>
        public static List<SimulatedTag> StartingTags()
        {
            List<SimulatedTag> tags = new List<SimulatedTag>();
            ushort[][] epcs = {
                new ushort[] { 0xE200, 0x0017, 0x220B, 0x0123, 0x4567, 0x89AB },
                new ushort[] { 0x3008, 0x33B2, 0xDDD9, 0x0140, 0x0000, 0x0002 },
                new ushort[] { 0x3034, 0x257B, 0xF719, 0x4E40, 0x0000, 0x0003 },
                new ushort[] { 0xE280, 0x1160, 0x6000, 0x0209, 0x1234, 0x5678 }
            };
            short[] rssi = { -555, -610, -702, -483 };
            for (int i = 0; i < epcs.Length; i++)
            {
                ushort[] tid = { 0xE280, 0x1105, 0x2000, (ushort)(0x7A10 + i), 0x0000, (ushort)(0x1000 + i) };
                ushort[] user = Enumerable.Range(0, 8).Select(k => (ushort)(0x1000 * (i + 1) + k)).ToArray();
                uint access = i == 0 ? 0x12345678u : 0u;
                tags.Add(new SimulatedTag((byte)i, rssi[i], 0x87654320u + (uint)i, access, epcs[i], tid, user));
            }
            return tags;
        }
    }
}
