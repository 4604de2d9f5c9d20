using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Stubs;
using Xunit;

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Tests {
    /// <summary>
    /// The start, as a user meets it: a stand-in cradle plugged in on a pseudo-terminal and
    /// listed in the registry, watched through Win32Registry, relayed through Win32ComPort.
    /// </summary>
    public class MasterThreadTests {
        private readonly Win32Reg.IRegistry registry = new Win32Reg.Win32Registry();
        private List<string> look = new List<string>();

        [Fact]
        public void aCradleGetsAWorkerWhilePluggedInAndAgainWhenReplugged() {
            string port = Path.GetFullPath("ttyMasterThreadTest");
            using (Display display = TestEnvironment.startDisplay()) {
                for (int plugs = 1; plugs <= 2; plugs++) {
                    Process cradle = Process.Start("mono", "Stubs.exe cradle " + port + " none");
                    try {
                        Assert.True(lookUntil(ports => ports.Contains(port)));
                        Assert.Contains(port, File.ReadAllLines("port.conf"));
                        Assert.True(TestEnvironment.waitFor(display, "STATUS**Cradle empty", plugs, 20));
                    }
                    finally {
                        // Unplugged as Ctrl-C does it; a child left running would hold the test
                        // run's output open.
                        Process.Start("kill", "-INT " + cradle.Id).WaitForExit();
                    }
                    Assert.True(TestEnvironment.waitFor(display, "STATUS**No cradle detected.", plugs, 20));
                    Assert.DoesNotContain(port, File.ReadAllLines("port.conf"));
                    Assert.Contains("1C: Cradle disconnected", File.ReadAllText("esync.log"));
                    Assert.True(lookUntil(ports => !ports.Contains(port)));
                }
                Assert.Equal(2, TestEnvironment.count(display, "STATUS**Not connected to cradle"));
            }
        }

        private bool lookUntil(System.Predicate<List<string>> done) {
            for (int i = 0; i < 100 && !done(look); i++) {
                Thread.Sleep(100);
                look = MasterThread.lookForCradles(registry, look);
            }
            return done(look);
        }
    }
}
