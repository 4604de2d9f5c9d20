// Stand-in for the display, not the real one: listens on UDP 17485 on loopback and prints each
// line that the program sends. It answers the PIN prompt for a key with the PIN given to it
// (keyauthenticationinfo.conf gets keyId=PIN hash) and the reset prompt with the new PIN given to
// it (resetkey.conf gets keyId=new PIN), both in the program's InstallDir.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs {
    public class Display : IDisposable {
        private const string PIN_PROMPT = "STATUS**Ready to eSYNCAuthenticateKey$";
        private const string RESET_PROMPT = "STATUS**Ready to eSYNCResetPIN$";

        private readonly string installDir;
        private readonly Dictionary<string, string[]> pins = new Dictionary<string, string[]>();
        private readonly UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 17485));
        /// <summary>
        /// Every line received, in order.
        /// </summary>
        public readonly List<string> lines = new List<string>();

        /// <summary>
        /// answers: keyId=PIN or keyId=PIN/newPIN.
        /// </summary>
        public Display(string installDir, IEnumerable<string> answers) {
            this.installDir = installDir;
            foreach (string answer in answers) {
                string[] parts = answer.Split('=');
                pins[parts[0]] = parts[1].Split('/');
            }
        }

        public static void run(string installDir, IEnumerable<string> answers) {
            using (Display display = new Display(installDir, answers)) {
                Console.WriteLine("Display: listening on 127.0.0.1:17485");
                display.listen();
            }
        }

        /// <summary>
        /// Receives until the display is disposed.
        /// </summary>
        public void listen() {
            IPEndPoint sender = null;
            while (true) {
                string text;
                try {
                    text = Encoding.ASCII.GetString(udp.Receive(ref sender));
                }
                catch (Exception) {
                    return;
                }
                Console.WriteLine("Display: " + text);
                string keyId = text.Substring(text.LastIndexOf('-') + 1);
                string[] pin;
                if (pins.TryGetValue(keyId, out pin)) {
                    if (text.StartsWith(PIN_PROMPT)) {
                        Console.WriteLine("Display: PIN {0} entered for key {1}", pin[0], keyId);
                        setLine(Path.Combine(installDir, "keyauthenticationinfo.conf"), keyId, Protocol.pinHash(int.Parse(keyId), pin[0]));
                    }
                    else if (text.StartsWith(RESET_PROMPT) && pin.Length > 1) {
                        Console.WriteLine("Display: new PIN {0} entered for key {1}", pin[1], keyId);
                        setLine(Path.Combine(installDir, "resetkey.conf"), keyId, pin[1]);
                    }
                }
                lock (lines) {
                    lines.Add(text);
                }
            }
        }

        public void Dispose() {
            udp.Close();
        }

        private static void setLine(string path, string keyId, string value) {
            List<string> fileLines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            fileLines.RemoveAll(line => line.StartsWith(keyId + "="));
            fileLines.Add(keyId + "=" + value);
            File.WriteAllLines(path, fileLines);
        }
    }
}
