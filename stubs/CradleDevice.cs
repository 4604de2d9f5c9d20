// Stand-in for the DisplayKEY cradle device, not its firmware. Plugged in = started: it makes a
// pseudo-terminal with socat, lists it under SERIALCOMM in the registry that the program reads,
// and answers there as a cradle that holds the key its command line names ("keyId:SYSTEM"), no
// key ("none") or has no AC power ("nopower"). Unplugged = stopped (Ctrl-C or kill).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Mono.Unix;
using Mono.Unix.Native;

namespace Stubs {
    public class CradleDevice {
        private const string SERIALCOMM_PATH = @"HARDWARE\DEVICEMAP\SERIALCOMM";
        private const string FIRMWARE_VERSION = "STANDIN-1.0";
        private const int RECORDS = 3;

        private readonly int keyId;
        private readonly int systemCode;
        /// <summary>
        /// 00 a key is in, 20 no key, 21 no AC power.
        /// </summary>
        private readonly byte holding;
        private readonly List<byte> input = new List<byte>();
        private bool syncing;
        private bool synced;
        private int nextRecord;

        public CradleDevice(string holding) {
            if (holding == "nopower") {
                this.holding = 0x21;
            }
            else if (holding == "none") {
                this.holding = 0x20;
            }
            else {
                string[] key = holding.Split(':');
                keyId = int.Parse(key[0]);
                systemCode = Convert.ToInt32(key[1], 16);
            }
        }

        /// <summary>
        /// Takes the bytes that the PC wrote and returns what the cradle sends back.
        /// </summary>
        public byte[] receive(byte[] data, int count) {
            for (int i = 0; i < count; i++)
                input.Add(data[i]);

            List<byte> output = new List<byte>();
            while (input.Count >= 2) {
                int size = input[1];
                if (input[0] != 0xFE || size < 6 || size > 64) {
                    input.RemoveAt(0);
                    continue;
                }
                if (input.Count < size)
                    break;
                byte[] packet = input.GetRange(0, size).ToArray();
                input.RemoveRange(0, size);
                output.AddRange(handle(packet));
            }
            return output.ToArray();
        }

        private byte[] handle(byte[] packet) {
            byte cmd = packet[2];
            if (!Protocol.checksumOk(packet))
                return Protocol.build(cmd, 0x1C);
            // During a sync the PC writes the service's answers to the key's packets.
            if (syncing && (cmd == Protocol.ACK || cmd == Protocol.NACK))
                return nextKeyPacket(cmd == Protocol.ACK);

            switch (cmd) {
                case 0x10:
                    if (holding != 0)
                        return Protocol.build(cmd, holding);
                    if (synced)
                        return Protocol.build(cmd, 0x01);
                    List<byte> id = new List<byte> { 0x00 };
                    id.AddRange(keyIdentity());
                    return Protocol.build(cmd, id.ToArray());
                case 0x11:
                    List<byte> version = new List<byte> { 0x00 };
                    version.AddRange(Encoding.ASCII.GetBytes(FIRMWARE_VERSION));
                    return Protocol.build(cmd, version.ToArray());
                case 0x12:
                    if (holding != 0)
                        return Protocol.build(cmd, holding);
                    Console.WriteLine("Cradle: eSYNC started");
                    syncing = true;
                    nextRecord = 0;
                    List<byte> started = new List<byte>(Protocol.build(cmd, 0x00));
                    started.AddRange(Protocol.build(0xA3, keyIdentity()));
                    return started.ToArray();
                case 0x13:
                    Console.WriteLine("Cradle: error shown: " + Encoding.ASCII.GetString(packet, 3, packet[1] - 6));
                    return Protocol.build(cmd, 0x00);
                default:
                    return Protocol.build(cmd, 0x1D);
            }
        }

        /// <summary>
        /// The key's serial (key id - 10000, 3 bytes) and system code (2 bytes), low byte first.
        /// </summary>
        private byte[] keyIdentity() {
            int serial = keyId - 10000;
            return new byte[] { (byte)serial, (byte)(serial >> 8), (byte)(serial >> 16), (byte)systemCode, (byte)(systemCode >> 8) };
        }

        /// <summary>
        /// After an ACK the key sends its next record, then status FF. After a NACK it stops, and
        /// the cradle sends status 05.
        /// </summary>
        private byte[] nextKeyPacket(bool ack) {
            if (!ack) {
                syncing = false;
                Console.WriteLine("Cradle: the key got a NACK and stopped");
                return Protocol.build(0x1F, 0x05);
            }
            if (nextRecord < RECORDS) {
                nextRecord++;
                string record = string.Format("reading {0} of key {1} at {2:s}", nextRecord, keyId, DateTime.Now);
                return Protocol.build(0xA4, Encoding.ASCII.GetBytes(record));
            }
            syncing = false;
            synced = true;
            Console.WriteLine("Cradle: eSYNC finished");
            return Protocol.build(0x1F, 0xFF);
        }

        /// <summary>
        /// Plugs the stand-in in on the pseudo-terminal 'port' until it is stopped.
        /// </summary>
        public static void run(string port, string holding) {
            CradleDevice device = new CradleDevice(holding);
            // A link that a killed stand-in left behind.
            File.Delete(port);
            ProcessStartInfo socatInfo = new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + port + " STDIO");
            socatInfo.UseShellExecute = false;
            socatInfo.RedirectStandardInput = true;
            socatInfo.RedirectStandardOutput = true;
            Process socat = Process.Start(socatInfo);
            while (!File.Exists(port) && !socat.HasExited)
                Thread.Sleep(100);

            string valueName = @"\Device\StandInCradle-" + Path.GetFileName(port);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SERIALCOMM_PATH)) {
                key.SetValue(valueName, port);
            }
            Console.WriteLine("Cradle: plugged in on {0} holding {1}. Ctrl-C unplugs it.", port, holding);
            // Ctrl-C or kill unplugs: socat goes, and with it the pseudo-terminal.
            UnixSignal[] unplug = { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            new Thread(() => {
                UnixSignal.WaitAny(unplug);
                Syscall.kill(socat.Id, Signum.SIGTERM);
            }) { IsBackground = true }.Start();

            Stream fromPc = socat.StandardOutput.BaseStream;
            Stream toPc = socat.StandardInput.BaseStream;
            byte[] buffer = new byte[256];
            int count;
            while ((count = fromPc.Read(buffer, 0, buffer.Length)) > 0) {
                byte[] answer = device.receive(buffer, count);
                try {
                    toPc.Write(answer, 0, answer.Length);
                    toPc.Flush();
                }
                catch (IOException) {
                    break;
                }
            }

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SERIALCOMM_PATH)) {
                key.DeleteValue(valueName, false);
            }
            Console.WriteLine("Cradle: unplugged");
        }
    }
}
