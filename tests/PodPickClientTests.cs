/*
 * Checks that PodPickClient lower-cases the system code in its query URL and gets a pod address
 * through MockPodSession. A two-character code such as "A1" is refused with
 * MlsCodeFormatException.
 */
using Xunit;

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Tests {
    public class PodPickClientTests {
        [Fact]
        public void aLookupAsksWithTheLowerCaseSystemCodeAndRefusesABadOne() {
            PodPickClient client = new PodPickClient("picker.test", "proxy.test:8080", new MockPodSession());

            Assert.Equal("http://picker.test/podselect.asp?syscode=00a1&keyId=10123", client.buildQueryString("00A1", 10123));
            Assert.Equal("203.0.113.177", client.getPod("00A1", 10123));
            Assert.Throws<MlsCodeFormatException>(() => client.getPod("A1", 10123));
        }
    }
}
