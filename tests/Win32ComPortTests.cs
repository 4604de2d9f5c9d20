/*
 * Runs Win32ComPort over two linked pseudo-terminals made by socat. Opening a path that doesn't
 * exist returns false, and bytes written on one end arrive on the other. A read with nothing
 * pending throws a timeout, and once the far end and socat are gone, reads and writes throw. The
 * finally block kills socat if an assert failed earlier.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Tests {
    public class Win32ComPortTests {
        [Fact]
        public void aPortCarriesBytesTimesOutWhenQuietAndFailsWhenGone() {
            Assert.False(new Win32Com.Win32ComPort().Open(Path.GetFullPath("ttyNoSuchPort")));

            string pc = Path.GetFullPath("ttyPortTestPc"), device = Path.GetFullPath("ttyPortTestDevice");
            // Old links are removed so the wait loop sees only links made by this socat run.
            File.Delete(pc);
            File.Delete(device);
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + pc + " pty,raw,echo=0,link=" + device);
            try {
                // socat creates the links in the background, and opening a missing path fails, as
                // the first assert shows.
                while (!File.Exists(pc) || !File.Exists(device))
                    Thread.Sleep(50);
                Win32Com.ComPort pcPort = new Win32Com.Win32ComPort(), devicePort = new Win32Com.Win32ComPort();
                Assert.True(pcPort.Open(pc));
                Assert.True(devicePort.Open(device));

                byte[] buffer = new byte[3];
                pcPort.Write(new byte[] { 0xFE, 0x06, 0xEF }, 3);
                Assert.True(devicePort.Read(buffer, 3) > 0);
                Assert.Equal(0xFE, buffer[0]);
                // Nothing was written toward pcPort, so it has nothing to read.
                Assert.Throws<Win32Com.TimeoutException>(() => pcPort.Read(buffer, 1));

                devicePort.Close();
                Process.Start("kill", socat.Id.ToString()).WaitForExit();
                // Waiting for the exit makes sure the terminals are gone before the reads that
                // must fail.
                socat.WaitForExit();
                Assert.Throws<Win32Com.UnknownSystemReadException>(() => pcPort.Read(buffer, 1));
                Assert.Throws<Win32Com.UnknownSystemWriteException>(() => pcPort.Write(buffer, 1));
                pcPort.Close();
            }
            finally {
                // A child left running would hold the test run's output open.
                if (!socat.HasExited)
                    socat.Kill();
            }
        }
    }
}
