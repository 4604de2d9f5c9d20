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
    public class Display {
        private const string PIN_PROMPT = "STATUS**Ready to eSYNCAuthenticateKey$";
        private const string RESET_PROMPT = "STATUS**Ready to eSYNCResetPIN$";

        /// <summary>
        /// answers: keyId=PIN or keyId=PIN/newPIN.
        /// </summary>
        public static void run(string installDir, IEnumerable<string> answers) {
            Dictionary<string, string[]> pins = new Dictionary<string, string[]>();
            foreach (string answer in answers) {
                string[] parts = answer.Split('=');
                pins[parts[0]] = parts[1].Split('/');
            }

            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 17485))) {
                Console.WriteLine("Display: listening on 127.0.0.1:17485");
                IPEndPoint sender = null;
                while (true) {
                    string text = Encoding.ASCII.GetString(udp.Receive(ref sender));
                    Console.WriteLine("Display: " + text);
                    string keyId = text.Substring(text.LastIndexOf('-') + 1);
                    string[] pin;
                    if (!pins.TryGetValue(keyId, out pin))
                        continue;
                    if (text.StartsWith(PIN_PROMPT)) {
                        Console.WriteLine("Display: PIN {0} entered for key {1}", pin[0], keyId);
                        setLine(Path.Combine(installDir, "keyauthenticationinfo.conf"), keyId, Protocol.pinHash(int.Parse(keyId), pin[0]));
                    }
                    else if (text.StartsWith(RESET_PROMPT) && pin.Length > 1) {
                        Console.WriteLine("Display: new PIN {0} entered for key {1}", pin[1], keyId);
                        setLine(Path.Combine(installDir, "resetkey.conf"), keyId, pin[1]);
                    }
                }
            }
        }

        private static void setLine(string path, string keyId, string value) {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            lines.RemoveAll(line => line.StartsWith(keyId + "="));
            lines.Add(keyId + "=" + value);
            File.WriteAllLines(path, lines);
        }
    }
}
