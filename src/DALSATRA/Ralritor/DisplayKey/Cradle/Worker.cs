using System;
using System.Net.Sockets;
using System.Threading;

namespace DALSATRA.Ralritor.DisplayKey.Cradle {
    /// <summary>
    /// Runs one cradle end to end: find it on a port, wait for a key, authenticate, relay sync
    /// packets. Retry counters are instance state shared by mainLoop, waitForSyncRequest,
    /// authenticateKey and ResetPIN.
    /// </summary>
    public class Worker {
        private const string AUTHENTICATION_STRING = "FE23A200000000";
        private const int PACKET_MAXSIZE = 64;
        private const int RESETPIN_COOKIE_SIZE = 32;
        private const int EOF = 239;
        /// <summary>
        /// Shared by every Worker so that only one cradle talks to the server at a time; it must be
        /// assigned before carryOutSync is first called.
        /// </summary>
        public static Mutex syncMutex;

        protected readonly Server server = new Server();
        protected Cradle cradle;
        protected int keyId;
        protected string mlsCode;
        protected SyncEntity key;
        protected bool switchedPods;
        /// <summary>
        /// Counts down from 3 on authentication failures; at zero, further sync requests report an
        /// error instead of syncing until the key is removed.
        /// </summary>
        protected int AUTHENTICATION_RETRIES = 3;
        /// <summary>
        /// Counts up on server socket failures; syncing stops once it reaches 6.
        /// </summary>
        protected int CONNECTION_RETRIES = 0;
        protected int RESETPIN_RETRIES = 3;

        private static readonly string PORT_CONFIG_PATH = System.Configuration.ConfigurationManager.AppSettings["InstallDir"] + "/port.conf";
        private static readonly string POD_CONFIG_PATH = System.Configuration.ConfigurationManager.AppSettings["InstallDir"] + "/pod.conf";
        private static readonly string CONNECT_CONFIG_PATH = System.Configuration.ConfigurationManager.AppSettings["InstallDir"] + "/connect.conf";
        private static readonly string KEY_CONFIG_PATH = System.Configuration.ConfigurationManager.AppSettings["InstallDir"] + "/keyauthenticationinfo.conf";
        private static readonly string RESET_KEY_CONFIG_PATH = System.Configuration.ConfigurationManager.AppSettings["InstallDir"] + "/resetkey.conf";

        /// <summary>
        /// Never returns normally; a top-level exception closes the port and loops back to
        /// reconnect, unless handleTopLevelException aborts the thread after the cradle is
        /// unplugged.
        /// </summary>
        public void mainLoop() {
            switchedPods = false;
            mlsCode = "";
            keyId = 0;
            // The port name is taken once, so every reconnect after an error retries the same
            // port.
            string portName = getPort();
            Win32Com.ComPort cradlePort = new Win32Com.Win32ComPort();

            while (true) {
                // Initialize the retry counters for a new sync operation.
                AUTHENTICATION_RETRIES = 3;
                CONNECTION_RETRIES = 0;
                RESETPIN_RETRIES = 3;
                try {
                    connectToCradle(cradlePort, portName);
                    while (true) {
                        waitForSyncRequest();
                        // Once any counter is exhausted, each new sync request only sends an error
                        // to the cradle. The counters refill when the cradle reports empty or
                        // unpowered, or after a top-level exception.
                        if (RESETPIN_RETRIES > 0 && AUTHENTICATION_RETRIES > 0 && CONNECTION_RETRIES < 6) //Call carryOutSync until the number of retries are exhausted.
                            carryOutSync();
                        else if (RESETPIN_RETRIES <= 0) {
                            GuiNotifier.sendError("Reset PIN Failed.");
                            // "01" goes to the cradle for both PIN failures; server failures use
                            // "03" below.
                            cradle.sendError(System.Text.Encoding.ASCII.GetBytes("01"));
                        }
                        else if (AUTHENTICATION_RETRIES <= 0) {
                            GuiNotifier.sendError("Authentication Failed.");
                            cradle.sendError(System.Text.Encoding.ASCII.GetBytes("01"));
                        }
                        else if (CONNECTION_RETRIES >= 6) {
                            GuiNotifier.sendError("Server connection failed.");
                            cradle.sendError(System.Text.Encoding.ASCII.GetBytes("03"));
                        }
                    }
                }
                catch (CradleUnpluggedException) {
                    log(mlsCode, keyId, Logger.Severity.Warning, "Port " + portName + " closed ");
                    log("", 0, Logger.Severity.Warning, "1C: Cradle disconnected");
                    // The port is dropped from the shared list before the abort, so the list size
                    // check in handleTopLevelException already excludes this cradle.
                    deletePort(PORT_CONFIG_PATH, portName);
                    handleTopLevelException(cradlePort, true);
                }
                catch (LostCradleDuringSyncException) {
                    log(mlsCode, keyId, Logger.Severity.Error, portName + " closed during eSYNC");
                    log(mlsCode, keyId, Logger.Severity.Error, "1C: Cradle disconnected");
                    GuiNotifier.sendError("Cradle communication failed during eSYNC.");
                    deletePort(PORT_CONFIG_PATH, portName);
                    handleTopLevelException(cradlePort, true);
                }
                catch (DServiceConnectingException) {
                    log(mlsCode, keyId, Logger.Severity.Error, "06: Failed to connect to dKey server");
                    GuiNotifier.sendError("Failed to determine server.");
                    handleTopLevelException(cradlePort, false);
                }
                catch (BadPcCommandException) {
                    log("", 0, Logger.Severity.Critical, "1D: Bad PC command");
                    GuiNotifier.sendError("Cradle communication failure.");
                    handleTopLevelException(cradlePort, false);
                }
                catch (BadChecksumException) {
                    log("", 0, Logger.Severity.Critical, "1C: USB checksum error");
                    GuiNotifier.sendError("Cradle communication failure.");
                    handleTopLevelException(cradlePort, false);
                }
                catch (KeyCommFailureException) {
                    log(mlsCode, keyId, Logger.Severity.Error, "Key-cradle comm failure");
                    GuiNotifier.sendError("DisplayKEY communication failed.");
                    handleTopLevelException(cradlePort, false);
                }
                catch (OutOfSyncException) {
                    log("", 0, Logger.Severity.Error, "PC-Cradle out of sync");
                    handleTopLevelException(cradlePort, false);
                }
                catch (Win32Com.TimeoutException) {
                    log(mlsCode, keyId, Logger.Severity.Error, "Cradle response timed out");
                    GuiNotifier.sendError("Cradle not responding.");
                    handleTopLevelException(cradlePort, false);
                }
                catch (ThreadAbortException) {
                    // The thread is being stopped.
                    GuiNotifier.sendError("eSYNC software stopping.");
                    handleTopLevelException(cradlePort, false);
                }
                catch (Exception e) {
                    log(mlsCode, keyId, Logger.Severity.Error, "???");
                    log(mlsCode, keyId, Logger.Severity.Debug, e.ToString());
                    GuiNotifier.sendError("Unknown. See log for details.");
                    Console.Write(e.ToString());
                    handleTopLevelException(cradlePort, false);
                }
            }
        }

        /**
         * Close the COM port if its still open, and handle any unknown socket errors.
         */
        public void handleTopLevelException(Win32Com.ComPort port, bool abort) {
            // Cleanup errors are only logged, so the restart or abort below still happens.
            try {
                // Close the cradle port in all cases.
                port.Close();

                // Disconnect from the server if still connected.
                if (server.connected())
                    disconnectFromServer();
            }
            catch (Exception e) {
                log(mlsCode, keyId, Logger.Severity.Error, e.ToString());
            }

            // Reset the keyId to zero after any eSYNC error.
            keyId = 0;

            // abort is true only for a lost cradle. Thread.Abort raises ThreadAbortException here,
            // outside mainLoop's try, so the loop exits instead of reconnecting.
            if (abort) {
                if (MasterThread.getMasterPortListSize() == 0)
                    GuiNotifier.sendStatus("No cradle detected.");

                // Allow the thread to finish and return.
                Console.WriteLine("<<< COM port closed. Thread abort. >>>");
                Thread.CurrentThread.Abort();
            }

            Console.WriteLine("<<< ERROR: Caught exception at top level >>>");
            Console.WriteLine("<<< INFO: Restarting thread... >>>");
        }

        public static string getPort() {
            return MasterThread.getNewCradlePort();
        }

        public static void deletePort(string confFile, string name) {
            MasterThread.removeCradlePort(name, confFile);
        }

        /**
         * Try the given COM port up to five times until the cradle gives a valid response.
         * Once found, the port stays open and is used for the cradle.
         */
        public void connectToCradle(Win32Com.ComPort comPort, string portName) {
            // Set GUI
            GuiNotifier.sendStatus("Not connected to cradle");

            // Loop until a valid response is received from the cradle or the tries run out.
            bool isCradleFound = false;
            // Up to 5 probes 3 seconds apart, about 15 seconds in all, before the port is treated
            // as unplugged.
            int tries = 5;
            while (!isCradleFound && tries > 0) {
                isCradleFound = findCradle(comPort, portName);

                if (!isCradleFound) {
                    Console.WriteLine("<<< INFO: Failed to find cradle on port " + portName + ">>>");
                    Thread.Sleep(3000);
                    tries--;
                }
            }

            if (!isCradleFound) {
                throw new CradleUnpluggedException();
            }

            // Update GUI
            GuiNotifier.sendStatus("System idle");

            Console.WriteLine("<<< INFO: Found cradle on port {0} >>>", comPort.GetName());
            log("", 0, Logger.Severity.Info, "Opened port " + comPort.GetName());

            cradle = new Cradle(comPort);
        }

        /// <summary>
        /// Returns true with the port left open; on every failure path the port is closed again so
        /// the next Open starts fresh.
        /// </summary>
        public bool findCradle(Win32Com.ComPort comPort, string portName) {
            bool isCradleFound = false;

            // Attempt to open COM port 'name'
            bool comPortFound = comPort.Open(portName);

            // If the com port was not found, don't bother trying to get an ID from it, since this will throw an exception.
            if (comPortFound) {
                Cradle tryCradle = new Cradle(comPort);
                try {
                    // Attempt retrieving the ID from a commandId.
                    int id;
                    string mls;
                    tryCradle.getId(out id, out mls);
                    isCradleFound = true;
                }
                catch (Win32Com.TimeoutException) {
                    comPort.Close();
                }
                catch (OutOfSyncException) {
                    comPort.Close();
                }
                catch (EchoCommandException) {
                    comPort.Close();
                }
                catch (CradleException) {
                    // A CradleException still means a cradle answered, for example with no key, so
                    // the port counts as found.
                    isCradleFound = true; // An empty cradle is okay!
                }
                catch (Exception e) {
                    Console.WriteLine("<<< INFO: Caught while probing for cradle >>>");
                    Console.WriteLine(e.ToString());
                    comPort.Close();
                }
            }
            return isCradleFound;
        }

        /**
         * Continuously poll the cradle for an ID and MLS'
         */
        public void waitForSyncRequest() {
            // Polls every 3 seconds until a key ID is read. Read and write failures mean the
            // cradle is gone, while timeouts just keep polling.
            bool hasId = false;
            while (!hasId) {
                try {
                    Thread.Sleep(3000);
                    hasId = cradle.getId(out keyId, out mlsCode);

                    // Update GUI
                    GuiNotifier.sendStatus("System idle");

                    string version = cradle.getFirmwareVersion();
                    GuiNotifier.sendFirmwareVersion(version);
                }
                catch (Win32Com.UnknownSystemReadException) {
                    throw new CradleUnpluggedException();
                }
                catch (Win32Com.UnknownSystemWriteException) {
                    throw new CradleUnpluggedException();
                }
                catch (NoKeyException) {
                    hasId = false;
                    Console.WriteLine("<<< INFO: Cradle is empty >>>");
                    GuiNotifier.sendStatus("Cradle empty");

                    // Removing the key or losing power refills the retry counters, so a new key
                    // starts with full retries.
                    AUTHENTICATION_RETRIES = 3;
                    RESETPIN_RETRIES = 3;
                    CONNECTION_RETRIES = 0;
                }
                catch (NoAcPowerException) {
                    hasId = false;
                    Console.WriteLine("<<< INFO: Cradle power unplugged >>>");
                    GuiNotifier.sendStatus("Cradle power unplugged");

                    AUTHENTICATION_RETRIES = 3;
                    RESETPIN_RETRIES = 3;
                    CONNECTION_RETRIES = 0;
                }
                catch (Win32Com.TimeoutException) {
                    hasId = false;
                    Console.WriteLine("<<< WARNING: Cradle not responding >>>");
                }
            }
        }

        /**
         * Get the mutex, sync with server, release mutex
         */
        public void carryOutSync() {
            // On failure the mutex is released before rethrowing so other cradles are not blocked;
            // the server connection is closed later by handleTopLevelException.
            try {
                getSyncMutex();
                connectToDkeyServer();
                performSync();
                disconnectFromServer();
                releaseSyncMutex();
            }
            catch (Exception) {
                // Release the mutex if an exception was thrown.
                releaseSyncMutex();
                throw;
            }
        }

        /** Initiate sync with server
         *  Send received authentication to server
         *  and receive ack/nack to authentication
         */
        public bool authenticateKey() {
            // Waits for a 40-character PIN hash for this key in keyauthenticationinfo.conf. The
            // status text prompts the display to supply it. There are 5 checks, so at most 4 waits
            // of 15 seconds before giving up.
            bool isWaitingForPin = true;
            // number of checks, 15 seconds apart
            int counter = 5;
            string pin = string.Empty;
            // read from the file and check if PIN Exists
            KeyAuthenticationEditor keyAuthenticationEditor = new KeyAuthenticationEditor(KEY_CONFIG_PATH);
            while (isWaitingForPin) {
                pin = keyAuthenticationEditor.getKeyPIN(keyId.ToString());
                // check if the pin exists else wait for 15 seconds
                if (string.IsNullOrEmpty(pin) || pin.Length != 40) {
                    counter--;
                    if (counter <= 0) {
                        AUTHENTICATION_RETRIES--;
                        return false;
                    }
                    GuiNotifier.sendStatus("Ready to eSYNC" + "AuthenticateKey$" + mlsCode + "-" + keyId);
                    Thread.Sleep(15000);
                }
                else {
                    isWaitingForPin = false;
                }
            }

            // Prepare Packets to send
            int size;
            byte[] authenticationPacket = prepareAuthenticationPacket(pin, out size);

            try {
                key = new SyncEntity { SerialNumber = keyId, SystemCode = mlsCode, Pin = pin };

                server.sendPacket(authenticationPacket, size, "Authorize", key);
                dumpPkt("Authentication Packet", authenticationPacket, size);
                byte[] serverReply = server.recvPacket(out size);
                dumpPkt("ACK/NACK to Authentication reply", serverReply, size);

                // 0xF0 at index 2 marks a NACK, and index 5 holds the reason. Any other reply, or
                // an unlisted reason, counts as success.
                if (serverReply[2] == 0xF0) {
                    switch (serverReply[5]) {
                        case 1: // bad checksum
                            throw new BadChecksumException();
                        case 2: // bad key data
                            throw new InvalidKeyDataException();
                        case 3: // authorize service not active
                            // Clears the stored PIN, so the next attempt waits for a new one.
                            keyAuthenticationEditor.setKeyPIN(keyId.ToString(), string.Empty);
                            AUTHENTICATION_RETRIES--;
                            log(mlsCode, keyId, Logger.Severity.Error, "Authentication Failed.");
                            return false;
                        case 4: // PIN blocked
                            // After a reset the new hash has been stored, so the recursive call
                            // authenticates with it. Each reset costs RESETPIN_RETRIES, which
                            // bounds the recursion.
                            if (ResetPIN())
                                return authenticateKey();
                            else
                                return false;
                    }
                }

            }
            catch (SocketException e) { //Network error
                GuiNotifier.sendError("Server connection failed.");
                CONNECTION_RETRIES++;
                if(CONNECTION_RETRIES < 6) {
                    Console.WriteLine("Failed to connect to server. Retry {0}", CONNECTION_RETRIES);
                    Thread.Sleep(10000);
                }
                log(mlsCode, keyId, Logger.Severity.Error, "Server connection failed");
                log(mlsCode, keyId, Logger.Severity.Debug, e.ToString());
                return false;
            }
            catch (Exception e) when (!(e is BadChecksumException || e is InvalidKeyDataException)) {
                log(mlsCode, keyId, Logger.Severity.Error, "Authentication Failed.");
                log(mlsCode, keyId, Logger.Severity.Debug, e.ToString());
                AUTHENTICATION_RETRIES--;
                return false;
            }

            return true;
        }

        /** Initiate ResetPIN with server
         *  Send request packet to server
         *  and receive new PIN
         */
        private bool ResetPIN() {
            bool isWaitingForPin = true;
            int counter = 5;
            string pin = string.Empty;

            // The stale file is deleted first so the loop only accepts a PIN entered for this
            // reset. The expected PIN is 4 characters, and the checks mirror authenticateKey.
            KeyAuthenticationEditor keyAuthenticationEditor = new KeyAuthenticationEditor(RESET_KEY_CONFIG_PATH);
            //delete the resetkey.conf file which may have old value
            if (System.IO.File.Exists(RESET_KEY_CONFIG_PATH))
                System.IO.File.Delete(RESET_KEY_CONFIG_PATH);

            // read from the file and check if PIN Exists
            while (isWaitingForPin) {
                pin = keyAuthenticationEditor.getKeyPIN(keyId.ToString());
                // check if the pin exists else wait for 15 seconds
                if (string.IsNullOrEmpty(pin) || pin.Length != 4) {
                    counter--;
                    if (counter <= 0) {
                        RESETPIN_RETRIES--;
                        return false;
                    }
                    GuiNotifier.sendStatus("Ready to eSYNC" + "ResetPIN$" + mlsCode + "-" + keyId);
                    Thread.Sleep(15000);
                }
                else {
                    isWaitingForPin = false;
                }
            }

            // Prepare Packets to send
            int size;
            byte[] resetPINPacket = prepareResetPINPacket(pin, out size);

            try {
                server.sendPacket(resetPINPacket, size, "Sync", key);
                dumpPkt("ResetPIN Packet", resetPINPacket, size);
                byte[] serverReply = server.recvPacket(out size);
                dumpPkt("ACK/NACK to ResetPIN reply", serverReply, size);

                if (serverReply[2] == 0xF0) {
                    switch (serverReply[5]) {
                        case 1: // bad checksum
                            throw new BadChecksumException();
                        case 2: // bad key data
                            throw new InvalidKeyDataException();
                        case 5: // new PIN rejected
                            GuiNotifier.sendStatus("Ready to eSYNC" + "Blocked PIN.");
                            break;
                    }

                    // Any other NACK, reason 5 among them, removes the entered PIN and spends one
                    // reset retry.
                    keyAuthenticationEditor.deleteFile();// delete the resetkey.conf file
                    RESETPIN_RETRIES--;
                    log(mlsCode, keyId, Logger.Severity.Error, "ResetPIN Failed.");
                    return false;
                }

                string newPin = keyAuthenticationEditor.getKeyPIN(keyId.ToString());
                KeyAuthenticationEditor keyAuthenticationGetHash = new KeyAuthenticationEditor(KEY_CONFIG_PATH);

                // On success, the new PIN is stored as a hash in the authentication file, and the
                // plain-text reset file is removed.
                keyAuthenticationGetHash.setKeyPIN(keyId.ToString(), keyAuthenticationGetHash.GetPINHash(keyId.ToString(), newPin));
                keyAuthenticationEditor.deleteFile();
                return true;
            }
            catch (SocketException e) {
                GuiNotifier.sendError("Server connection failed.");
                CONNECTION_RETRIES++;
                if (CONNECTION_RETRIES < 6) {
                    Console.WriteLine("Failed to connect to server. Retry {0}", CONNECTION_RETRIES);
                    Thread.Sleep(10000);
                }
                log(mlsCode, keyId, Logger.Severity.Error, "Server connection failed");
                log(mlsCode, keyId, Logger.Severity.Debug, e.ToString());
                return false;
            }
            catch (Exception e) when (!(e is BadChecksumException || e is InvalidKeyDataException)) {
                log(mlsCode, keyId, Logger.Severity.Error, "ResetPIN Failed.");
                log(mlsCode, keyId, Logger.Severity.Debug, e.ToString());
                RESETPIN_RETRIES--;
                return false;
            }
        }

        public static void getSyncMutex() {
            syncMutex.WaitOne();
        }

        public static void releaseSyncMutex() {
            // When several cradles are attached, the holder waits 15 seconds before releasing,
            // giving the display time before the next cradle's status replaces this one.
            if (MasterThread.getMasterPortListSize() > 1)
                Thread.Sleep(15000);
            syncMutex.ReleaseMutex();
        }

        /**
         * Connect to the server whose host is read from pod.conf, retrying up to six times.
         */
        public void connectToDkeyServer() {
            Console.WriteLine("<<< INFO: Ready to sync. Connecting... >>>");
            GuiNotifier.sendStatus("Ready to eSYNC.  Connecting...");
            // Only WebException is retried: 6 attempts with 10 seconds between them. A connect
            // that returns false without throwing is retried at once with no limit.
            int maxServerRetries = 6;
            int serverRetryCount = 0;
            bool success = false;

            while (!success) {

                try {
                    success = server.connect(GetDkeyServiceHost());
                }
                catch (System.Net.WebException) {
                    serverRetryCount++;
                    if (serverRetryCount < maxServerRetries) {
                        Console.WriteLine("Failed to connect to server. Retry {0}", serverRetryCount);
                        Thread.Sleep(10000);
                    }
                    else {
                        Console.WriteLine("Failed to connect to server.");
                        if (checkNetworkConnectivity())
                            cradle.sendError(System.Text.Encoding.ASCII.GetBytes("06"));
                        throw new DServiceConnectingException();
                    }
                }
            }
        }

        /// <summary>
        /// The server host is the first line of pod.conf, read again on each call.
        /// </summary>
        public string GetDkeyServiceHost() {
            string ipAddress = string.Empty;

            using (System.IO.StreamReader reader = new System.IO.StreamReader(POD_CONFIG_PATH)) {
                ipAddress = reader.ReadLine();
                reader.Close();
            }

            return ipAddress;
        }

        /* Tell the cradle to start the synchronization.
         */
        public void beginSync() {
            GuiNotifier.sendStatus("eSYNC in progress.  Do not remove DisplayKEY from cradle or disconnect any cables!");
            cradle.startSync();
        }

        /* The second packet from Cradle is ACK/NACK for STARTSYNC command from Port.
         * The result (ACK/NACK) for the STARTSYNC in the ISC_KeyDataTransfer is sent
         * on Port output as the result of a STARTSYNC request from Cradle.
         * If the link is to be established successfully, Key should output the ACK
         * result code. If for any reason the Port/Service returns a NACK on the
         * STARTSYNC packet, the Key will not expect another packet to be sent to it.
         * In other words, the ISC_KeyDataTransfer is finished. The backend had a
         * problem with processing this transfer and the ISC_KeyDataTransfer notifies
         * the Key.
         * The Key expects the ISC_KeyDataTransfer with a NACK result or an error (timeout)
         * to finish the synchronization operation as soon as it has performed.
         */
        public void performSync() {
            // The loop ends only through an exception. EndSyncException means normal completion,
            // and cradle I/O failures become LostCradleDuringSyncException, which makes mainLoop
            // drop the port.
            try {
                if (authenticateKey()) {
                    beginSync();
                    while (true) {
                        cradleToServer();
                        serverToCradle();
                    }
                }
            }
            catch (EndSyncException) {
                Console.WriteLine("\n<<< INFO: Sync completed successfully >>>\n");
                GuiNotifier.sendStatus("eSYNC successful");
                log(mlsCode, keyId, Logger.Severity.Info, "eSYNC successful");
            }
            catch (Win32Com.UnknownSystemReadException) {
                throw new LostCradleDuringSyncException();
            }
            catch (Win32Com.UnknownSystemWriteException) {
                throw new LostCradleDuringSyncException();
            }
            catch (OutOfSyncException) {
                Console.WriteLine("\n<<< WARNING: Out of sync >>>");
                log(mlsCode, keyId, Logger.Severity.Warning, "PC-Cradle out of sync");
            }
            catch (KeyInactiveException) {
                Console.WriteLine("\n<<< CRITICAL: Key inactive >>>");
                GuiNotifier.sendError("DisplayKEY inactive.");
                log(mlsCode, keyId, Logger.Severity.Critical, "02: Key inactive");
            }
            catch (InvalidKeyDataException) {
                GuiNotifier.sendError("Invalid DisplayKEY data.");
                log(mlsCode, keyId, Logger.Severity.Error, "05: Bad key data");
            }
            catch (SocketException) {
                GuiNotifier.sendError("Server connection failed.");
                log(mlsCode, keyId, Logger.Severity.Error, "Server connection failed");
            }
            catch (SystemTimeoutException) {
                GuiNotifier.sendError("eSYNC timed out.");
                log(mlsCode, keyId, Logger.Severity.Error, "09: eSYNC timed out");
            }
            catch (Exception e) {
                Console.WriteLine(e.Message + "\n");
                log(mlsCode, keyId, Logger.Severity.Error, "eSYNC failed");
                throw;
            }

        }

        /**
     * This method is used to diagnose network connectivity errors.
     * If a networkConnectionException was thrown during initial
     * connect to the server, this this method can be used to
     * determine if there is a network failure, preventing the
     * initial connection.
     */
        public bool checkNetworkConnectivity() {
            try {
                diagnoseConnectionError(GetDkeyServiceHost());
                return true;
            }
            catch (CantFindServerException) {
                log(mlsCode, keyId, Logger.Severity.Error, "08: Server may be down");
                cradle.sendError(System.Text.Encoding.ASCII.GetBytes("08"));
            }
            catch (NoInternetException) {
                log(mlsCode, keyId, Logger.Severity.Error, "06: No Internet");
                cradle.sendError(System.Text.Encoding.ASCII.GetBytes("06"));
            }
            return false;
        }

        /**
         * This method determines what network exception was thrown.
         */
        public void diagnoseConnectionError(string hostName) {
            Server s = new Server();
            try {
                s.connect(hostName);
                s.disconnect(null);
            }
            catch (System.Net.WebException e) {
                if (e.Status == System.Net.WebExceptionStatus.ProxyNameResolutionFailure ||
                         e.Status == System.Net.WebExceptionStatus.NameResolutionFailure ||
                         e.Status == System.Net.WebExceptionStatus.RequestProhibitedByProxy ||
                         e.Status == System.Net.WebExceptionStatus.SecureChannelFailure ||
                         e.Status == System.Net.WebExceptionStatus.TrustFailure ||
                         e.Status == System.Net.WebExceptionStatus.Timeout) {
                    throw new CantFindServerException();
                }
                else if (e.Status == System.Net.WebExceptionStatus.ConnectFailure) {
                    throw new NoInternetException();
                }
                else {
                    GuiNotifier.sendError("Unknown socket exception: " + e.Status.ToString());
                    Console.WriteLine("Unknown SocketException: " + e.Status.ToString());
                }
            }
        }

        /*
         * Method handling the CRADLE->SERVER message route.
         * 1) Get packet from cradle
         * 2) Dump packet to terminal
         * 3) Send packet to server
         */
        public void cradleToServer() {
            // On a cradle timeout, an empty packet of size 0 is still sent to the server.
            byte[] cradlePacket = new byte[0];
            int cradlePktSize = 0;
            try {
                cradlePacket = cradle.getSyncPacket(out cradlePktSize);
                dumpPkt("CRADLE", cradlePacket, cradlePktSize);

            }
            catch (Win32Com.TimeoutException) {
                Console.WriteLine("\n<<< WARNING: Port I/O Timeout >>>");
                cradlePktSize = 0;
            }
            server.sendPacket(cradlePacket, cradlePktSize, "Sync", key);
        }

        /*
         * Method handling the SERVER->CRADLE message route.
         * 1) Receive packet from the server
         * 2) Dump packet contents to terminal
         * 3) Send packet to cradle
         */
        public void serverToCradle() {
            try {
                int serverPktSize;
                byte[] serverPacket = server.recvPacket(out serverPktSize);
                dumpPkt("SERVER", serverPacket, serverPktSize);

                // If the server closes the connection, only a console message is written, and the
                // relay loop continues.
                cradle.write(serverPacket, serverPktSize);
            }
            catch (ConnectionClosedException) {
                Console.WriteLine("\n<<< INFO: Server closed connection >>>");
            }
        }

        public void disconnectFromServer() {
            server.disconnect(key);
        }

        /* Method to prepare the Authentication packet to be sent to Server
         * @input pin_Hash is hash of the PIN
         */
        public byte[] prepareAuthenticationPacket(string pin_Hash, out int size) {
            // Key serial number is sent with its bytes reversed
            string keyHexID = string.Format("{0:X6}", (keyId - 10000));
            // Constant Command|Length|Reserve bytes | Key serial number with bytes reversed| mls with bytes reversed | PIN_Hash

            string heading = AUTHENTICATION_STRING
                + keyHexID.Substring(4, 2)
                + keyHexID.Substring(2, 2)
                + keyHexID.Substring(0, 2)
                + mlsCode.Substring(2, 2)
                + mlsCode.Substring(0, 2)
                + pin_Hash;

            // The data is 7+3+2+20 = 32 bytes, plus checksum and EOF gives 35, which fits in
            // PACKET_MAXSIZE.
            byte[] data = convertHexToByte(heading);
            byte[] checkSum = calcChecksum(data, data.Length);

            size = data.Length;
            byte[] authPacket = new byte[PACKET_MAXSIZE];
            Array.Copy(data, authPacket, size);

            Array.Copy(checkSum, 0, authPacket, data.Length, 2);
            size += 2;
            authPacket[size] = EOF;
            size = size + 1;

            return authPacket;
        }

        /* Method to prepare the ResetPIN packet to be sent to Server
        * @input pin is the new PIN selected by user
        */
        public byte[] prepareResetPINPacket(string pin, out int size) {
            // Key serial number is sent with its bytes reversed
            string keyHexID = string.Format("{0:X6}", (keyId - 10000));
            KeyAuthenticationEditor keyAuthenticationEditor = new KeyAuthenticationEditor(RESET_KEY_CONFIG_PATH);

            string packet = keyHexID.Substring(4, 2)
                + keyHexID.Substring(2, 2)
                + keyHexID.Substring(0, 2)
                + mlsCode.Substring(2, 2)
                + mlsCode.Substring(0, 2)
                + pin + "000000000000000000";

            byte[] plainData = convertHexToByte(packet);
            byte[] encryptedData = new byte[24];

            // Encrypting the payload
            Array.Copy(keyAuthenticationEditor.GetEncryptedResetPIN(plainData), encryptedData, 16);

            // Command|Length|Reserve bytes
            byte[] data = new byte[] { 0xFE, RESETPIN_COOKIE_SIZE, 0xA1, 0x00, 0x00 };

            size = data.Length;
            // The buffer is exactly 32 bytes: 5 header + 24 payload + 2 checksum + 1 EOF. Any
            // growth overflows the EOF write.
            byte[] resetPINPacket = new byte[RESETPIN_COOKIE_SIZE];
            Array.Copy(data, resetPINPacket, size);

            // Copying the encrypted payload
            Array.Copy(encryptedData, 0, resetPINPacket, size, encryptedData.Length);
            size += encryptedData.Length;

            // The checksum covers header and payload only, not itself or EOF.
            byte[] checkSum = calcChecksum(resetPINPacket, size);
            Array.Copy(checkSum, 0, resetPINPacket, size, 2);
            size += 2;
            resetPINPacket[size] = EOF;
            size = size + 1;
            return resetPINPacket;
        }

        /// <summary>
        /// The checksum is the byte sum plus the EOF value, kept to 16 bits, big-endian. Example:
        /// bytes 01 02 give 3+239 = 242, sent as 00 F2.
        /// </summary>
        public byte[] calcChecksum(byte[] data, int length) {
            int sum = 0;
            int mask = 0;

            int i;
            for (i = 0; i < length; i++)
                sum += data[i];

            sum += EOF;
            mask = 65535 & sum; // FFFF

            string chksum = string.Format("{0:X4}", mask);
            return convertHexToByte(chksum);
        }

        /*
         * Convert a hex string to a byte array i.e. convert "AA" to 0xAA
         */
        public byte[] convertHexToByte(string hexString) {
            int length = hexString.Length;
            byte[] data = new byte[length / 2];

            for (int i = 0; i < length; i += 2) {
                data[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }
            return data;
        }

        /// <summary>
        /// Drains up to one packet's worth of stale input. A timeout means nothing was waiting.
        /// </summary>
        public void clearReadBuffer(Win32Com.ComPort port) {
            try {
                byte[] tempBuf = new byte[PACKET_MAXSIZE];
                port.Read(tempBuf, PACKET_MAXSIZE);
            }
            catch (Win32Com.TimeoutException) {
                return;
            }
        }

        public void log(string mls, int keyId, Logger.Severity level, string text) {
            MasterThread.log(mls, keyId, level, text);
        }

        public void dumpPkt(string src, byte[] data, int size) {
            Console.WriteLine(string.Empty);
            Console.WriteLine(string.Format("*** PACKET FROM {0} ***", src));
            Console.WriteLine(string.Empty);
            for (int i = 0; i < size; i++) {
                Console.Write(string.Format(" {0:X2}", data[i]));
                if ((i + 1) % 16 == 0)
                    Console.WriteLine(string.Empty);
            }
            Console.WriteLine(string.Empty);
        }
    }
}
