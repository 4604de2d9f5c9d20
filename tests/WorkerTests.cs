using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using Xunit;

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Tests {
    /// <summary>
    /// A worker on a stand-in cradle, with the stand-in dKey service on 127.0.0.1:18302 and the
    /// stand-in display, which answers the reset prompt of key 10123 with 4321.
    /// </summary>
    public class WorkerTests : IDisposable {
        /// <summary>
        /// The display gets this line each time the worker waits for key 10124's PIN, so counting
        /// it counts the waits.
        /// </summary>
        private const string PIN_PROMPT_10124 = "STATUS**Ready to eSYNCAuthenticateKey$00A1-10124";
        /// <summary>
        /// Static so every test instance hands the same mutex to Worker's static field.
        /// </summary>
        private static readonly Mutex syncMutex = new Mutex();
        private readonly KeyAuthenticationEditor pins = new KeyAuthenticationEditor("./keyauthenticationinfo.conf");
        private readonly DkeyService service;
        private readonly Display display;

        public WorkerTests() {
            Worker.syncMutex = syncMutex;
            Directory.CreateDirectory("service");
            // The reset test expects the 10123 row to change from 1234 to 4321.
            File.WriteAllLines("service/keys.csv", new[] { "10123,00A1,1234", "10124,00A1,2468" });
            File.Delete("service/records.txt");
            File.Delete("keyauthenticationinfo.conf");
            File.WriteAllText("pod.conf", "127.0.0.1:18302\n");
            service = new DkeyService("service/keys.csv");
            service.start(18302);
            // The display answers key 10123's reset prompt with old PIN 1234 and new PIN 4321.
            display = TestEnvironment.startDisplay("10123=1234/4321");
        }

        public void Dispose() {
            service.stop();
            display.Dispose();
        }

        /// <summary>
        /// A worker that has found the cradle and read the id of the key that asks for a sync.
        /// </summary>
        private Worker workerFor(DevicePort port) {
            Worker worker = new Worker();
            // The cradle must be found first, because waitForSyncRequest reads the key id through
            // it.
            worker.connectToCradle(port, "device");
            worker.waitForSyncRequest();
            return worker;
        }

        [Fact]
        public void aKeyWithItsPinSyncsItsRecordsToTheService() {
            // The right hash is stored up front, so the worker never has to prompt.
            pins.setKeyPIN("10123", pins.GetPINHash("10123", "1234"));
            workerFor(new DevicePort(new CradleDevice("10123:00A1").receive)).carryOutSync();

            Assert.Contains("CRADLEFWSTANDIN-1.0", display.lines);
            // Three lines in records.txt show that the key's records reached the service.
            Assert.Equal(3, File.ReadAllLines("service/records.txt").Length);
            Assert.True(TestEnvironment.waitFor(display, "STATUS**eSYNC successful", 1, 5));
            Assert.Contains("eSYNC successful", File.ReadAllText("esync.log"));
        }

        [Fact]
        public void wrongPinsAreClearedAndTheThirdLeadsToAResetAfterWhichTheKeySyncs() {
            Worker worker = workerFor(new DevicePort(new CradleDevice("10123:00A1").receive));
            // A failed try clears the stored PIN and reads back as "", so each try stores the
            // wrong hash again. The third failure makes the worker reset the PIN through the
            // display's answer.
            for (int tries = 1; tries <= 3; tries++) {
                pins.setKeyPIN("10123", pins.GetPINHash("10123", "9999"));
                worker.carryOutSync();
                if (tries < 3)
                    Assert.Equal("", pins.getKeyPIN("10123"));
            }

            Assert.Contains("10123,00A1,4321", File.ReadAllLines("service/keys.csv"));
            Assert.Equal(pins.GetPINHash("10123", "4321"), pins.getKeyPIN("10123"));
            Assert.True(TestEnvironment.waitFor(display, "STATUS**eSYNC successful", 1, 5));
        }

        [Fact]
        public void aPinWrittenBeforeTheFifthCheckIsUsed() {
            Worker worker = workerFor(new DevicePort(new CradleDevice("10124:00A1").receive));
            // Waits up to 70 seconds for the fourth prompt, then stores the right PIN so the
            // worker's next check finds it.
            Task.Run(() => {
                if (TestEnvironment.waitFor(display, PIN_PROMPT_10124, 4, 70))
                    pins.setKeyPIN("10124", pins.GetPINHash("10124", "2468"));
            });
            worker.carryOutSync();

            Assert.True(TestEnvironment.waitFor(display, "STATUS**eSYNC successful", 1, 5));
        }

        [Fact]
        public void aPinThatNeverComesIsGivenUpAfterFourWaits() {
            Worker worker = workerFor(new DevicePort(new CradleDevice("10124:00A1").receive));
            Stopwatch watch = Stopwatch.StartNew();
            worker.carryOutSync();

            // With no PIN ever stored, the four waits together take between 59 and 70 seconds.
            Assert.InRange(watch.Elapsed.TotalSeconds, 59, 70);
            Assert.Equal(4, TestEnvironment.count(display, PIN_PROMPT_10124));
        }

        [Fact]
        public void anUnknownSyncErrorKeepsWhereItWasThrown() {
            pins.setKeyPIN("10123", pins.GetPINHash("10123", "1234"));
            CradleDevice cradle = new CradleDevice("10123:00A1");
            Worker worker = workerFor(new DevicePort((data, size) => data[2] == 0x12 ? Protocol.build(0x12, 0x1D) : cradle.receive(data, size)));

            Exception error = Assert.Throws<BadPcCommandException>(() => worker.carryOutSync());
            // The trace must still name Cradle.startSync, so any code that catches this on the way
            // out must rethrow it without resetting the trace.
            Assert.Contains("Cradle.startSync", error.StackTrace);
        }

        [Fact]
        public void aServiceThatCantBeReachedShowsError06OnTheCradle() {
            // Nothing listens on port 18399, so connecting to the service fails.
            File.WriteAllText("pod.conf", "127.0.0.1:18399\n");
            DevicePort port = new DevicePort(new CradleDevice("10123:00A1").receive);

            Assert.Throws<DServiceConnectingException>(() => workerFor(port).connectToDkeyServer());
            // Before throwing, the worker must have sent command 0x13 with error code 06 to the
            // cradle.
            Assert.True(port.showedError("06"));
        }
    }
}
