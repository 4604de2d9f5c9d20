// Stand-in for the dKey service, not the real service: HTTP on 127.0.0.1 as ../shared/design.md
// lays it out. Keys come from a file of keyId,system,PIN[,inactive] lines; it checks checksums,
// the key and its system code, the PIN hash (the third wrong one in a row blocks the key),
// decrypts PIN resets and stores the new PIN in the keys file, and appends the records it
// receives to records.txt beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs {
    public class DkeyService {
        private const int MAX_WRONG_PINS = 3;

        private class Key {
            public string System;
            public string Pin;
            public bool Inactive;
            public int WrongPins;
        }

        private readonly string keysPath;
        private readonly string recordsPath;
        private readonly Dictionary<int, Key> keys = new Dictionary<int, Key>();
        /// <summary>
        /// Keys authenticated since their last Disconnect.
        /// </summary>
        private readonly HashSet<int> authorized = new HashSet<int>();
        private readonly HttpListener listener = new HttpListener();

        public DkeyService(string keysPath) {
            this.keysPath = keysPath;
            recordsPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(keysPath)), "records.txt");
            foreach (string line in File.ReadAllLines(keysPath)) {
                string[] fields = line.Split(',');
                if (fields.Length >= 3)
                    keys[int.Parse(fields[0])] = new Key { System = fields[1], Pin = fields[2], Inactive = fields.Length > 3 && fields[3] == "inactive" };
            }
        }

        public void start(int port) {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        public void stop() {
            listener.Close();
        }

        public static void run(string keysPath, int port) {
            new DkeyService(keysPath).start(port);
            Console.WriteLine("Service: listening on 127.0.0.1:{0}", port);
            Thread.Sleep(Timeout.Infinite);
        }

        private void serve() {
            while (true) {
                HttpListenerContext context;
                try {
                    context = listener.GetContext();
                }
                catch (Exception) {
                    return;
                }
                byte[] packet;
                using (MemoryStream body = new MemoryStream()) {
                    context.Request.InputStream.CopyTo(body);
                    packet = body.ToArray();
                }
                int serial;
                int.TryParse(context.Request.QueryString["serial"], out serial);
                byte[] reply = answer(context.Request.Url.AbsolutePath.Trim('/'), serial, packet);
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        private byte[] answer(string action, int serial, byte[] packet) {
            Console.WriteLine("Service: {0} key {1}: {2}", action, serial, BitConverter.ToString(packet));
            if (action == "Disconnect")
                authorized.Remove(serial);
            if (packet.Length == 0)
                return packet;
            if (packet.Length < 6 || !Protocol.checksumOk(packet))
                return Protocol.reply(false, 1);

            switch (packet[2]) {
                case 0xA2:
                    return authorize(packet);
                case 0xA1:
                    return resetPin(packet);
                case 0xA3:
                    bool known = packet[1] >= 11 && keyIdAt(packet, 3) == serial && find(serial, systemAt(packet, 6)) != null;
                    return Protocol.reply(known && authorized.Contains(serial), 2);
                case 0xA4:
                    if (!authorized.Contains(serial))
                        return Protocol.reply(false, 2);
                    File.AppendAllText(recordsPath, serial + "," + Encoding.ASCII.GetString(packet, 3, packet[1] - 6) + Environment.NewLine);
                    return Protocol.reply(true, 0);
                default:
                    return Protocol.reply(false, 2);
            }
        }

        /// <summary>
        /// A2: 4 reserved bytes, serial, system code, the PIN hash (20 bytes).
        /// </summary>
        private byte[] authorize(byte[] packet) {
            if (packet[1] != 35)
                return Protocol.reply(false, 2);
            int keyId = keyIdAt(packet, 7);
            Key key = find(keyId, systemAt(packet, 10));
            if (key == null)
                return Protocol.reply(false, 2);
            if (key.Inactive)
                return Protocol.reply(false, 3);
            if (key.WrongPins >= MAX_WRONG_PINS)
                return Protocol.reply(false, 4);
            if (BitConverter.ToString(packet, 12, 20).Replace("-", "") == Protocol.pinHash(keyId, key.Pin)) {
                key.WrongPins = 0;
                authorized.Add(keyId);
                return Protocol.reply(true, 0);
            }
            key.WrongPins++;
            Console.WriteLine("Service: wrong PIN {0} in a row for key {1}", key.WrongPins, keyId);
            return Protocol.reply(false, (byte)(key.WrongPins >= MAX_WRONG_PINS ? 4 : 3));
        }

        /// <summary>
        /// A1: 2 reserved bytes, then 16 bytes under the shared key: serial, system code, the new
        /// PIN as 2 BCD bytes.
        /// </summary>
        private byte[] resetPin(byte[] packet) {
            if (packet[1] < 24)
                return Protocol.reply(false, 2);
            byte[] plain;
            using (Aes aes = Aes.Create()) {
                aes.Key = Protocol.RESET_PIN_KEY;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
                    plain = decryptor.TransformFinalBlock(packet, 5, 16);
                }
            }
            int keyId = keyIdAt(plain, 0);
            Key key = find(keyId, systemAt(plain, 3));
            if (key == null)
                return Protocol.reply(false, 2);
            string newPin = plain[5].ToString("X2") + plain[6].ToString("X2");
            if (newPin == key.Pin)
                return Protocol.reply(false, 5);

            key.Pin = newPin;
            key.WrongPins = 0;
            List<string> lines = new List<string>();
            foreach (KeyValuePair<int, Key> entry in keys)
                lines.Add(entry.Key + "," + entry.Value.System + "," + entry.Value.Pin + (entry.Value.Inactive ? ",inactive" : ""));
            File.WriteAllLines(keysPath, lines);
            Console.WriteLine("Service: new PIN stored for key {0}", keyId);
            return Protocol.reply(true, 0);
        }

        /// <summary>
        /// The key, when it is known and has this system code; else null.
        /// </summary>
        private Key find(int keyId, string system) {
            Key key;
            return keys.TryGetValue(keyId, out key) && key.System == system ? key : null;
        }

        private static int keyIdAt(byte[] data, int index) {
            return (data[index] | data[index + 1] << 8 | data[index + 2] << 16) + 10000;
        }

        private static string systemAt(byte[] data, int index) {
            return (data[index] | data[index + 1] << 8).ToString("X4");
        }
    }
}
