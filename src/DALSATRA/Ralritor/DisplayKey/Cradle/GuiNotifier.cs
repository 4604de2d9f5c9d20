/*
 * Sends cradle status and firmware version to a GUI listener on the loopback address, as ASCII UDP
 * datagrams prefixed "STATUS**" or "CRADLEFW". Both senders hold one lock on the type, and create
 * the socket on first use if init has not run. With more than one cradle attached, sendStatus
 * tracks a three-state sync phase from each message's prefix. While syncing it drops non-sync
 * text, and while idle it folds other messages into one repeated idle line.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DALSATRA.Ralritor.DisplayKey.Cradle {
    public class GuiNotifier {
        private static UdpClient udpClient;
        private static IPEndPoint guiEndPoint;

        private enum SyncState {
            IDLE, SYNCING, ERROR
        }

        /// <summary>
        /// Moved only by the prefixes checked in sendStatus; it stays ERROR until a "Ready to
        /// eSYNC" or "eSYNC success" message arrives.
        /// </summary>
        private static SyncState state = SyncState.IDLE;
        private static string prevText = "";
        private static int updateCounter = 0;

        public static void init() {
            string HOST = "127.0.0.1";
            IPAddress ipAddress = IPAddress.Parse(HOST);
            IPEndPoint localEndPoint = new IPEndPoint(ipAddress, 17490);
            guiEndPoint = new IPEndPoint(ipAddress, 17485);

            udpClient = new UdpClient(localEndPoint);
        }

        public static void sendError(string description) {
            sendStatus("ERROR: " + description);
        }

        public static void sendStatus(string text) {
            lock (typeof(GuiNotifier)) {
                int numCradles = MasterThread.getMasterPortListSize();

                // Update our internal sync state.
                if (text.StartsWith("Ready to eSYNC")) {
                    state = SyncState.SYNCING;
                }
                else if (text.StartsWith("ERROR")) {
                    state = SyncState.ERROR;
                }
                else if (text.StartsWith("eSYNC success")) {
                    state = SyncState.IDLE;
                }

                // We have to do some state tracking depending on how many cradles are connected.
                if (numCradles > 1) {
                    // With several cradles, text lacking "SYNC" is dropped while syncing; "Ready
                    // to eSYNC" contains it, and ERROR text has already changed the state, so both
                    // pass.
                    if (state == SyncState.SYNCING && text.IndexOf("SYNC") == -1)
                        return;
                    if (state == SyncState.IDLE && !text.StartsWith("eSYNC success")) {
                        text = "System idle.  Connected to multiple cradles.";

                        // Prevent from updating idle too many times.
                        if (text == prevText && updateCounter < numCradles) {
                            ++updateCounter;
                            return;
                        }
                        else {
                            updateCounter = 0;
                        }
                    }
                }

                // Set before sending, so a failed send still counts as the last text for the idle
                // suppression.
                prevText = text;

                if (udpClient == null)
                    init();
                byte[] sendBytes = Encoding.ASCII.GetBytes("STATUS**" + text);

                try {
                    udpClient.Send(sendBytes, sendBytes.Length, guiEndPoint);
                }
                catch (Exception e) {
                    Console.WriteLine(e.ToString());
                }
            }
        }

        public static void sendFirmwareVersion(string fwVersion) {
            lock (typeof(GuiNotifier)) {
                if (udpClient == null)
                    init();
                byte[] sendBytes = Encoding.ASCII.GetBytes("CRADLEFW" + fwVersion);

                try {
                    udpClient.Send(sendBytes, sendBytes.Length, guiEndPoint);
                }
                catch (Exception e) {
                    Console.WriteLine(e.ToString());
                }
            }
        }
    }
}
