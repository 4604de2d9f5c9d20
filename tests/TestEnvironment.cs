using System;
using System.Diagnostics;
using System.Threading;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Tests {
    /// <summary>
    /// InstallDir is the tests' working folder. The stand-in display listens while a test runs.
    /// </summary>
    public static class TestEnvironment {
        public static Display startDisplay(params string[] answers) {
            Display display = new Display(".", answers);
            new Thread(display.listen) { IsBackground = true }.Start();
            return display;
        }

        /// <summary>
        /// Waits until the display has got the line 'times' times, and says whether it did.
        /// </summary>
        public static bool waitFor(Display display, string line, int times, int seconds) {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds) {
                if (count(display, line) >= times)
                    return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public static int count(Display display, string line) {
            lock (display.lines) {
                return display.lines.FindAll(received => received == line).Count;
            }
        }
    }
}
