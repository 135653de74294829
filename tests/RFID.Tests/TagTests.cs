/*
 * Checks RFIDReader's one-shot tag operations against the StandInReader: single reads, inventory
 * and post-inventory filters, reading and writing tag memory, locking, and killing. The tests rely
 * on the fixed tag set below, and FirstTag shows which tag a filter or operation leaves first in
 * the report order. A lock, write or kill changes the StandInReader only for the current test,
 * since each test gets a fresh instance.
 */
using System;
using RFID.Reader;
using Xunit;

namespace RFID.Tests
{
    public class TagTests : StandInTest
    {
        // The stand-in's tags, one on each antenna; the first has access password 0x12345678.
        private const string Tag0 = "E2-00-00-17-22-0B-01-23-45-67-89-AB";
        private const string Tag1 = "30-08-33-B2-DD-D9-01-40-00-00-00-02";
        private const string Tag2 = "30-34-25-7B-F7-19-4E-40-00-00-00-03";
        private const uint Tag0Access = 0x12345678;

        /// <summary>Selects tags whose EPC (from bit 32 of the EPC bank) starts with the bytes.</summary>
        private static TagFilter Epc(params byte[] prefix)
        {
            // The length is in bits, so a two-byte prefix gives 16, as InventoryFilters reads
            // back.
            return new TagFilter { memoryBankId = 1, offsetFromStartOfMemoryBankInBits = 32, lengthOfFilterInBits = (UInt16)(prefix.Length * 8), dataBits = prefix };
        }

        private string FirstTag()
        {
            string epc = "";
            double rssi = 0;
            byte antenna = 0;
            Assert.Equal(RFIDStatus.OK, reader.ReadTag(ref epc, ref rssi, ref antenna));
            return epc;
        }

        private UInt16[] ReadUser(TagFilter filter, int count)
        {
            UInt16[] words = new UInt16[count];
            byte errorCode;
            // Uses password 0 and starts at word 0 of bank 3; the caller sizes the array to the
            // number of words it expects.
            Assert.Equal(RFIDStatus.OK, reader.ReadTagData(0, filter, 3, 0, (UInt16)count, ref words, out errorCode));
            return words;
        }

        [Fact]
        public void ReadTagGivesTheFirstReportedTag()
        {
            string epc = "";
            double rssi = 0;
            // The antenna starts at 9, so the assertion proves ReadTag overwrote it with 0.
            byte antenna = 9;
            Assert.Equal(RFIDStatus.OK, reader.ReadTag(ref epc, ref rssi, ref antenna));
            Assert.Equal(Tag0, epc);
            Assert.Equal(-55.5, rssi);
            Assert.Equal(0, antenna);
        }

        [Fact]
        public void InventoryFilters()
        {
            Assert.Equal(RFIDStatus.OK, reader.SetInventoryFilter(Epc(0x30, 0x08), false));
            TagFilter back;
            Assert.Equal(RFIDStatus.OK, reader.GetInventoryFilter(out back));
            Assert.Equal(1, back.memoryBankId);
            Assert.Equal(32, back.offsetFromStartOfMemoryBankInBits);
            Assert.Equal(16, back.lengthOfFilterInBits);
            Assert.Equal(new byte[] { 0x30, 0x08 }, back.dataBits);
            // Only the tag whose EPC begins 30-08 passes, so Tag1 is reported first.
            Assert.Equal(Tag1, FirstTag());

            // Word 3 of bank 2 starts at bit 48, so bit 52 is four bits into it. The 12 bits A-1-2
            // from 0xA1 0x20 are therefore compared with the low three nibbles of 0x7A12.
            Assert.Equal(RFIDStatus.OK, reader.SetInventoryFilter(2, 52, 12, new byte[] { 0xA1, 0x20 }, true));
            byte bank;
            UInt16 offset, length;
            byte[] bits;
            reader.GetInventoryFilter(out bank, out offset, out length, out bits);
            Assert.Equal(2, bank);
            Assert.Equal(52, offset);
            Assert.Equal(12, length);
            Assert.Equal(new byte[] { 0xA1, 0x20 }, bits);
            Assert.Equal(Tag2, FirstTag());     // only its TID word 3 is 0x7A12

            Assert.Equal(RFIDStatus.OK, reader.ClearInventoryFilter(false));
            // Clearing the filter restores the unfiltered order, with Tag0 first.
            Assert.Equal(Tag0, FirstTag());

            // The post-inventory filter takes 16 bits at offset 0, and only Tag2's EPC starts with
            // 30-34.
            Assert.Equal(RFIDStatus.OK, reader.SetPostInventoryFilter(0, 16, new byte[] { 0x30, 0x34 }));
            Assert.Equal(Tag2, FirstTag());
            Assert.Equal(RFIDStatus.OK, reader.ClearPostInventoryFilter());
            Assert.Equal(Tag0, FirstTag());
        }

        [Fact]
        public void ReadTagData()
        {
            Assert.Equal(new UInt16[] { 0x2000, 0x2001, 0x2002 }, ReadUser(Epc(0x30, 0x08), 3));

            UInt16[] tid = new UInt16[4];
            byte errorCode = 0xFF;
            // Both values of this flag must return the same words and error code.
            foreach (bool original in new[] { true, false })
            {
                Assert.Equal(RFIDStatus.OK, reader.ReadTagData(0, 1, 32, 8, new byte[] { 0xE2 }, 2, 2, 4, ref tid, original, 3, true, false, out errorCode));
                Assert.Equal(new UInt16[] { 0x2000, 0x7A10, 0x0000, 0x1000 }, tid);
                Assert.Equal(0, errorCode);
            }

            // Tag0 rejects the wrong password with a nonzero error code but accepts Tag0Access.
            Assert.Equal(RFIDStatus.FAILED, reader.ReadTagData(0x11111111, Epc(0xE2, 0x00), 3, 0, 2, ref tid, out errorCode));
            Assert.NotEqual(0, errorCode);
            Assert.Equal(RFIDStatus.OK, reader.ReadTagData(Tag0Access, Epc(0xE2, 0x00), 3, 0, 2, ref tid, out errorCode));
        }

        [Fact]
        public void ReadRfMicronSensorData()
        {
            UInt16[] words = new UInt16[2];
            byte errorCode;
            Assert.Equal(RFIDStatus.OK, reader.ReadRfMicronSensorData(1, 2, 0, 1, 32, 16, new byte[] { 0x30, 0x34 }, 3, 6, 2, ref words, out errorCode));
            Assert.Equal(new UInt16[] { 0x3006, 0x3007 }, words);
            Assert.Equal(0, errorCode);
        }

        [Fact]
        public void WriteTagData()
        {
            byte errorCode;
            TagFilter tag1 = Epc(0x30, 0x08);
            Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0, tag1, 3, 1, 2, new UInt16[] { 0xAAAA, 0xBBBB }, out errorCode));
            // Writing two words at word 1 leaves words 0 and 3 unchanged at 0x2000 and 0x2003.
            Assert.Equal(new UInt16[] { 0x2000, 0xAAAA, 0xBBBB, 0x2003 }, ReadUser(tag1, 4));

            Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0, 1, 32, 8, new byte[] { 0x30 }, 3, 0, 1, new UInt16[] { 0x1111 }, RFIDWriteMethod.MultiWrite, 1, true, true, out errorCode));
            Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0, 1, 32, 8, new byte[] { 0x30 }, 3, 3, 1, new UInt16[] { 0x3333 }, RFIDWriteMethod.BlockWrite, 1, true, true, out errorCode));
            // MultiWrite replaced word 0 and BlockWrite replaced word 3, while words 1 and 2 keep
            // the earlier write.
            Assert.Equal(new UInt16[] { 0x1111, 0xAAAA, 0xBBBB, 0x3333 }, ReadUser(tag1, 4));
        }

        [Fact]
        public void LockTagData()
        {
            byte errorCode;
            TagFilter tag0 = Epc(0xE2, 0x00);
            UInt16[] word = { 0x5555 };
            Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0, tag0, 3, 0, 1, word, out errorCode));
            // After this lock, writes to bank 3 of Tag0 fail with password 0 or a wrong password
            // and succeed only with Tag0Access.
            Assert.Equal(RFIDStatus.OK, reader.LockTagData(Tag0Access, tag0, RFIDLockState.NoChange, RFIDLockState.NoChange, RFIDLockState.NoChange, RFIDLockState.Lock, out errorCode));
            Assert.Equal(RFIDStatus.FAILED, reader.WriteTagData(0, tag0, 3, 0, 1, word, out errorCode));
            Assert.Equal(RFIDStatus.FAILED, reader.WriteTagData(0x11111111, tag0, 3, 0, 1, word, out errorCode));
            Assert.Equal(RFIDStatus.OK, reader.WriteTagData(Tag0Access, tag0, 3, 0, 1, word, out errorCode));

            // PermaLock is refused before the request (which would also unlock user memory) goes out.
            Assert.Equal(RFIDStatus.FAILED, reader.LockTagData(Tag0Access, 0, 0, 0, null, RFIDLockState.NoChange, RFIDLockState.NoChange, RFIDLockState.PermaLock, RFIDLockState.Unlock, out errorCode));
            // Because the PermaLock request was refused, the earlier lock is still in place, so a
            // write with password 0 still fails.
            Assert.Equal(RFIDStatus.FAILED, reader.WriteTagData(0, tag0, 3, 0, 1, word, out errorCode));

            // Unlock in the same field lets a write with password 0 succeed again.
            Assert.Equal(RFIDStatus.OK, reader.LockTagData(Tag0Access, 0, 0, 0, null, RFIDLockState.NoChange, RFIDLockState.NoChange, RFIDLockState.NoChange, RFIDLockState.Unlock, out errorCode));
            Assert.Equal(RFIDStatus.OK, reader.WriteTagData(0, tag0, 3, 0, 1, word, out errorCode));
        }

        [Fact]
        public void KillTag()
        {
            byte errorCode;
            // With zeroed filter arguments and null bits, the kill reaches Tag0, after which Tag1
            // is reported first.
            Assert.Equal(RFIDStatus.OK, reader.KillTag(0x87654320, 0, 0, 0, null, out errorCode));
            Assert.Equal(Tag1, FirstTag());

            // A wrong kill password fails with a nonzero error code and Tag1 stays in the
            // inventory. The right password removes Tag1, leaving Tag2 first.
            Assert.Equal(RFIDStatus.FAILED, reader.KillTag(0x12345678, Epc(0x30, 0x08), out errorCode));
            Assert.NotEqual(0, errorCode);
            Assert.Equal(Tag1, FirstTag());
            Assert.Equal(RFIDStatus.OK, reader.KillTag(0x87654321, Epc(0x30, 0x08), out errorCode));
            Assert.Equal(Tag2, FirstTag());
        }
    }
}
