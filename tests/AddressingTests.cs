/*
 * Checks two mappings: the detector picks the platform from the aid's enum name and the protocol
 * from the SDA flag, and the I2C port formatter builds the read and write headers.
 */
using System;
using DORRAVEL.Comms.AutoDetect;
using DynamicHearing.Eulear.EulearApi;
using Xunit;

namespace DORRAVEL.Comms.Managed.Tests
{
    public class AddressingTests
    {
        [Theory]
        [InlineData(DetectedHearingAid.Wolverine, false, HearingAidPlatform.Wolverine, CommsProtocol.I2C)]
        [InlineData(DetectedHearingAid.Voyageur, true, HearingAidPlatform.Voyageur, CommsProtocol.SDA)]
        public void DetectorMapsTheAidToItsPlatformAndProtocol(DetectedHearingAid aid, bool enforceSda, HearingAidPlatform platform, CommsProtocol protocol)
        {
            Assert.Equal(Tuple.Create(platform, protocol), HearingAidDetector.GetPlatformAndProtocol(aid, enforceSda));
        }

        [Fact]
        public void I2cFormatterSetsTheReadWriteBitAndTheHeaderCounts()
        {
            var formatter = I2cCommandFormatter.CreatePortFormatter(EzairoI2cPortKind.ePxU);
            var address = (byte)((int)EzairoI2cPortKind.ePxU << 1);

            // A read sets bit 0 of the shifted address, gives the read count 0x103 as bytes 03 01
            // and a zero send count. A write keeps bit 0 clear, reads nothing, sends 2 bytes and
            // carries the data after the header.
            Assert.Equal(new byte[] { (byte)(address | 1), 0x03, 0x01, 0x00, 0x00 }, formatter.CreateReadCommand(0x103));
            Assert.Equal(new byte[] { address, 0x00, 0x00, 0x02, 0x00, 0xAA, 0xBB }, formatter.CreateWriteCommand(new byte[] { 0xAA, 0xBB }));
            Assert.Throws<ArgumentOutOfRangeException>(() => I2cCommandFormatter.CreatePortFormatter((EzairoI2cPortKind)256));
        }
    }
}
