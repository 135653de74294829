/*
 * Checks the data helpers without any reader connection: Gen2Params and SJC_Parameters decode
 * reply bytes into fields and pack them back, and RFIDReader's static region tables map codes,
 * names and module types to each other.
 */
using RFID.Reader;
using Xunit;

namespace RFID.Tests
{
    public class DataTests
    {
        [Fact]
        public void Gen2ParamsDecodesReplyAndPacksItBack()
        {
            byte[] reply = { 0x45, 0x30, 0xFB, 0x5A, 0, 0, 0, 0 };
            Gen2Params p = new Gen2Params(reply);
            Assert.Equal(2, p.SelectSession);
            Assert.Equal(1, p.Action);
            Assert.Equal(1, p.QAlgorithm);
            Assert.Equal(3, p.StartQ);
            Assert.Equal(0, p.MinQ);
            Assert.Equal(15, p.MaxQ);
            Assert.Equal(1, p.Select);
            Assert.Equal(1, p.QuerySession);
            Assert.Equal(1, p.QueryTarget);
            // Packing the decoded fields must rebuild all eight bytes, including the four trailing
            // zeros, so every field is checked in both directions.
            Assert.Equal(reply, p.ToBinary());
        }

        [Fact]
        public void SjcParametersDecodeRegisterReplyAndPackTheSameFields()
        {
            byte[] reply = new byte[16];
            // Only bytes 7 to 9 are set, and ToString shows bytes 7 to 10, so the fields sit at
            // those offsets of the reply.
            reply[7] = 0x51; reply[8] = 0x26; reply[9] = 0x01;
            SJC_Parameters p = new SJC_Parameters(reply);
            Assert.True(p.SJC_Enabled);
            Assert.Equal(5, p.CoarseScanSize);
            Assert.Equal(6, p.CoarseScanStep);
            Assert.Equal(2, p.FineScanCount);
            Assert.True(p.RSSI_ReportingEnabled);
            Assert.Equal("51-26-01-00", p.ToString());
        }

        [Fact]
        public void RegionTablesMapNamesCodesAndModuleTypes()
        {
            Assert.Equal("US/Canada/Mexico", RFIDReader.GetRegionName(0x08));
            // An unknown code gives an empty name and an unknown name gives 0xFF; the lookup of
            // "europe" shows that names match regardless of case.
            Assert.Equal("", RFIDReader.GetRegionName(0x99));
            Assert.Equal(0x04, RFIDReader.GetRegionCode("europe"));
            Assert.Equal(0xFF, RFIDReader.GetRegionCode("Atlantis"));
            string[] m701 = RFIDReader.GetRegionNameList(MODULE_TYPE.MTYPE_01);
            string[] m200 = RFIDReader.GetRegionNameList(MODULE_TYPE.MTYPE_02);
            Assert.Contains("Bangladesh", m701);
            Assert.DoesNotContain("Brazil", m701);
            Assert.Contains("Brazil", m200);
            Assert.DoesNotContain("Bangladesh", m200);
            Assert.Contains("Europe", m701);
            Assert.Contains("Europe", m200);
        }
    }
}
