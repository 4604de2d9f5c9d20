using System;
using Stubs;
using Xunit;

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Tests {
    public class CradleTests {
        [Fact]
        public void findCradleTakesAnEmptyCradleAndPassesOverASilentPort() {
            Worker worker = new Worker();
            Assert.True(worker.findCradle(new DevicePort(new CradleDevice("none").receive), "device"));
            Assert.False(worker.findCradle(new DevicePort((data, size) => new byte[0]), "silent"));
        }

        [Fact]
        public void answersThatBreakTheLinkRulesThrow() {
            byte[] badChecksum = Protocol.build(0x10, 0x00, 1, 0, 0, 0xA1, 0);
            // Length-2 is the low checksum byte, so flipping it breaks only the checksum while the
            // framing stays intact.
            badChecksum[badChecksum.Length - 2] ^= 0xFF;

            // Command byte 0x11 differs from the 0x10 the other answers carry.
            Assert.IsType<EchoCommandException>(getIdAnswered(Protocol.build(0x11, 0x00)));
            Assert.IsType<BadChecksumException>(getIdAnswered(badChecksum));
            // Starts with 0x00 where every built packet starts with 0xFE.
            Assert.IsType<OutOfSyncException>(getIdAnswered(new byte[] { 0x00, 0x06, 0x10, 0x00, 0x00, 0xEF }));
            Assert.IsType<NoAcPowerException>(getIdAnswered(Protocol.build(0x10, 0x21)));
        }

        private static Exception getIdAnswered(byte[] answer) {
            int keyId;
            string mls;
            return Record.Exception(() => new Cradle(new DevicePort((data, size) => answer)).getId(out keyId, out mls));
        }
    }
}
