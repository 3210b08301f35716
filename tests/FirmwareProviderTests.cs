/*
 * Checks that each embedded firmware image is cut into 128-byte pages keyed by flash address, and
 * that its version is read back.
 */
using System.Linq;
using Xunit;

namespace DORRAVEL.Comms.Managed.Tests
{
    public class FirmwareProviderTests
    {
        [Fact]
        public void Ahpro3ProviderPagesTheWholeBinaryAndReadsItsVersion()
        {
            using (var provider = new AHPro3.AHPro3FirmwareProvider())
            {
                var pages = provider.FirmwarePages.ToList();

                // 128 pages of 128 bytes run from 0x0000 to 0x3FFF, the whole 16 KiB flash.
                Assert.Equal(Enumerable.Range(0, 128).Select(i => i * 128), pages.Select(p => p.Key));
                Assert.All(pages, p => Assert.Equal(128, p.Value.Length));
                Assert.Equal(1, provider.EmbeddedFirmwareVersion);
            }
        }

        [Fact]
        public void IncusProviderPagesTheHexFromItsBaseAddressAndReadsItsVersion()
        {
            var provider = new Incus.IncusFirmwareProvider();
            var pages = provider.FirmwarePages.ToList();

            // Incus pages start at 0x1C00; 56 pages end at 0x1C00 + 56 × 128 = 0x3800.
            Assert.Equal(Enumerable.Range(0, 56).Select(i => 0x1C00 + i * 128), pages.Select(p => p.Key));
            Assert.All(pages, p => Assert.Equal(128, p.Value.Length));
            Assert.Equal(1, provider.EmbeddedFirmwareVersion);
            // A page with bytes 6E 74 50 72 at offset 124 must be read as version 10.
            Assert.Equal(10, provider.ParseFirmwareVersion(new byte[124].Concat(new byte[] { 0x6E, 0x74, 0x50, 0x72 })));
        }
    }
}
