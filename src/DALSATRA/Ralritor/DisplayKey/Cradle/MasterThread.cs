using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace DALSATRA.Ralritor.DisplayKey.Cradle {
    /// <summary>
    /// The start. Watches the serial ports that the registry lists under SERIALCOMM and gives each
    /// port that appears there a Worker thread of its own. The master port list holds the ports that
    /// have a worker; port.conf in InstallDir holds the same list, one port a line.
    /// </summary>
    public class MasterThread {
        private const string SERIALCOMM_PATH = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        private const int LOOK_INTERVAL = 2000;
        private static readonly string PORT_CONFIG_PATH = System.Configuration.ConfigurationManager.AppSettings["InstallDir"] + "/port.conf";

        private static readonly List<string> masterPortList = new List<string>();
        /// <summary>
        /// Ports whose worker has been started but has not taken its port yet.
        /// </summary>
        private static readonly Queue<string> newPorts = new Queue<string>();

        public static void Main(string[] args) {
            Worker.syncMutex = new Mutex();
            Win32Reg.IRegistry registry = new Win32Reg.Win32Registry();
            List<string> previousLook = new List<string>();

            Console.WriteLine("<<< INFO: Watching the serial ports for cradles >>>");
            while (true) {
                previousLook = lookForCradles(registry, previousLook);
                Thread.Sleep(LOOK_INTERVAL);
            }
        }

        /// <summary>
        /// One look at the registry. Each port that was not in the previous look joins the master
        /// list and port.conf, and a worker is started for it. Returns the ports of this look.
        /// </summary>
        public static List<string> lookForCradles(Win32Reg.IRegistry registry, List<string> previousLook) {
            List<string> ports = new List<string>();
            foreach (string name in registry.getValueNames(Registry.LocalMachine, SERIALCOMM_PATH)) {
                string port = registry.getValue(Registry.LocalMachine, SERIALCOMM_PATH, name);
                // The value can be gone between the two reads.
                if (port == null)
                    continue;
                ports.Add(port);
                if (!previousLook.Contains(port))
                    addCradlePort(port);
            }
            return ports;
        }

        private static void addCradlePort(string name) {
            lock (masterPortList) {
                masterPortList.Add(name);
                newPorts.Enqueue(name);
                File.WriteAllLines(PORT_CONFIG_PATH, masterPortList);
            }
            Console.WriteLine("<<< INFO: Port {0} appeared. Starting a worker >>>", name);
            new Thread(new Worker().mainLoop).Start();
        }

        public static string getNewCradlePort() {
            lock (masterPortList) {
                return newPorts.Dequeue();
            }
        }

        public static void removeCradlePort(string name, string confFile) {
            lock (masterPortList) {
                masterPortList.Remove(name);
                File.WriteAllLines(confFile, masterPortList);
            }
        }

        public static int getMasterPortListSize() {
            lock (masterPortList) {
                return masterPortList.Count;
            }
        }

        public static void log(string mls, int keyId, Logger.Severity severity, string text) {
            Logger.log(mls, keyId, severity, text);
        }
    }
}
