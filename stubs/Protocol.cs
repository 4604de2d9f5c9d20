// Stand-in support, not the real device's or service's code: what the stand-in cradle, the
// stand-in dKey service and the stand-in display share with the program (../shared/design.md).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Stubs {
    public static class Protocol {
        public const byte ACK = 0xF1;
        public const byte NACK = 0xF0;

        /// <summary>
        /// The AES-128 key that the program and the dKey service share for the reset PIN payload.
        /// </summary>
        public static readonly byte[] RESET_PIN_KEY = {
            0x01, 0x79, 0x04, 0x91, 0xD9, 0xA2, 0xF6, 0x32, 0x4F, 0x80, 0x52, 0xEB, 0xDF, 0x27, 0xBA, 0x83
        };

        /// <summary>
        /// FE LL CC data.. K1 K2 EF, LL the whole length.
        /// </summary>
        public static byte[] build(byte cmd, params byte[] data) {
            int size = data.Length + 6;
            byte[] packet = new byte[size];
            packet[0] = 0xFE;
            packet[1] = (byte)size;
            packet[2] = cmd;
            Array.Copy(data, 0, packet, 3, data.Length);
            int sum = checksum(packet, size - 3);
            packet[size - 3] = (byte)(sum >> 8);
            packet[size - 2] = (byte)sum;
            packet[size - 1] = 0xEF;
            return packet;
        }

        public static bool checksumOk(byte[] packet) {
            int size = packet[1];
            return size >= 6 && size <= packet.Length
                && checksum(packet, size - 3) == (packet[size - 3] << 8 | packet[size - 2]);
        }

        /// <summary>
        /// ACK FE 09 F1 00 00 00 K1 K2 EF, or NACK FE 09 F0 00 00 reason K1 K2 EF.
        /// </summary>
        public static byte[] reply(bool ack, byte reason) {
            return ack ? build(ACK, 0, 0, 0) : build(NACK, 0, 0, reason);
        }

        /// <summary>
        /// SHA-1 of the ASCII text keyId + PIN, 40 upper-case hex digits.
        /// </summary>
        public static string pinHash(int keyId, string pin) {
            using (SHA1 sha1 = SHA1.Create()) {
                return BitConverter.ToString(sha1.ComputeHash(Encoding.ASCII.GetBytes(keyId + pin))).Replace("-", "");
            }
        }

        /// <summary>
        /// The byte sum plus EF, kept to 16 bits.
        /// </summary>
        private static int checksum(byte[] packet, int length) {
            int sum = 0xEF;
            for (int i = 0; i < length; i++)
                sum += packet[i];
            return sum & 0xFFFF;
        }
    }
}
