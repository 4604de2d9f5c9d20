/*
 * Writes a two-section stunnel configuration, then reads and rewrites the connect value of one
 * section. It checks that the other section still remains in the file afterwards.
 */
using System.IO;
using Xunit;

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Tests {
    public class SslTunnelTests {
        [Fact]
        public void theConnectLineOfASectionIsReadAndRepointed() {
            Directory.CreateDirectory("tunnel");
            File.WriteAllLines("tunnel/stunnel.conf", new[] { "[DIRECT]", "accept=8302", "connect=old.test:443", "[PROXY]", "accept=8303", "client=yes" });
            SslTunnel tunnel = new SslTunnel("stunnel", "tunnel/stunnel.conf");

            Assert.Equal("old.test:443", tunnel.getConnectIp("DIRECT"));
            tunnel.updateConnectIp("DIRECT", "new.test:443");
            Assert.Equal("new.test:443", tunnel.getConnectIp("DIRECT"));
            Assert.Contains("[PROXY]", File.ReadAllLines("tunnel/stunnel.conf"));
            // The PROXY section has accept and client lines but no connect line.
            Assert.Throws<ConfFileFormatException>(() => tunnel.getConnectIp("PROXY"));
            // Construction itself throws for this conf path.
            Assert.Throws<BadConfFileNameException>(() => new SslTunnel("stunnel", "tunnel/other.conf"));
        }
    }
}
