using System;
using System.Text;

namespace DALSATRA.Ralritor.DisplayKey.Cradle {
    /// <summary>
    /// The PC side of the cradle link. Every packet, both ways, is FE LL CC data.. K1 K2 EF: LL
    /// the whole length in bytes (at most 64), CC the command, K1 K2 the checksum of every byte
    /// before it as Worker.calcChecksum makes it. Each command is answered by a packet that echoes
    /// CC and carries a status byte first; a status other than 00 is thrown as its exception.
    /// </summary>
    public class Cradle {
        private const byte SOF = 0xFE;
        private const byte EOF = 0xEF;
        private const int PACKET_MAXSIZE = 64;
        /// <summary>
        /// FE LL CC K1 K2 EF
        /// </summary>
        private const int PACKET_MINSIZE = 6;
        private const byte CMD_GET_ID = 0x10;
        private const byte CMD_GET_FIRMWARE_VERSION = 0x11;
        private const byte CMD_START_SYNC = 0x12;
        private const byte CMD_SHOW_ERROR = 0x13;
        /// <summary>
        /// During a sync, a packet with this command carries a status instead of a key packet.
        /// </summary>
        private const byte CMD_SYNC_STATUS = 0x1F;
        private const byte STATUS_OK = 0x00;
        private const byte STATUS_NO_REQUEST = 0x01;

        private static readonly Worker packetTools = new Worker();

        private readonly Win32Com.ComPort port;

        public Cradle(Win32Com.ComPort port) {
            this.port = port;
        }

        /// <summary>
        /// True when the key in the cradle asks for an eSYNC, false when a key is in and asks
        /// nothing. keyId is the key's serial + 10000, mls its system code as 4 hex digits.
        /// </summary>
        public bool getId(out int keyId, out string mls) {
            byte[] answer = command(CMD_GET_ID, new byte[0]);
            keyId = 0;
            mls = "";
            if (answer[3] == STATUS_NO_REQUEST)
                return false;
            checkStatus(answer[3]);

            keyId = (answer[4] | answer[5] << 8 | answer[6] << 16) + 10000;
            mls = string.Format("{0:X4}", answer[7] | answer[8] << 8);
            return true;
        }

        public string getFirmwareVersion() {
            byte[] answer = command(CMD_GET_FIRMWARE_VERSION, new byte[0]);
            checkStatus(answer[3]);
            return Encoding.ASCII.GetString(answer, 4, answer[1] - 7);
        }

        /// <summary>
        /// Shows an error on the cradle; code is two ASCII digits.
        /// </summary>
        public void sendError(byte[] code) {
            checkStatus(command(CMD_SHOW_ERROR, code)[3]);
        }

        public void startSync() {
            checkStatus(command(CMD_START_SYNC, new byte[0])[3]);
        }

        /// <summary>
        /// The key's next packet as the cradle sends it. A status packet ends the sync with
        /// EndSyncException, or throws the exception of its status.
        /// </summary>
        public byte[] getSyncPacket(out int size) {
            byte[] packet = readPacket();
            size = packet[1];
            if (packet[2] == CMD_SYNC_STATUS)
                checkStatus(packet[3]);
            return packet;
        }

        public void write(byte[] data, int size) {
            port.Write(data, size);
        }

        private byte[] command(byte cmd, byte[] data) {
            int size = data.Length + PACKET_MINSIZE;
            byte[] packet = new byte[size];
            packet[0] = SOF;
            packet[1] = (byte)size;
            packet[2] = cmd;
            Array.Copy(data, 0, packet, 3, data.Length);
            Array.Copy(packetTools.calcChecksum(packet, size - 3), 0, packet, size - 3, 2);
            packet[size - 1] = EOF;
            port.Write(packet, size);

            byte[] answer = readPacket();
            if (answer[2] != cmd)
                throw new EchoCommandException();
            if (answer[1] < PACKET_MINSIZE + 1)
                throw new OutOfSyncException();
            return answer;
        }

        private byte[] readPacket() {
            byte[] packet = new byte[PACKET_MAXSIZE];
            readFully(packet, 0, 2);
            int size = packet[1];
            if (packet[0] != SOF || size < PACKET_MINSIZE || size > PACKET_MAXSIZE)
                throw new OutOfSyncException();
            readFully(packet, 2, size - 2);
            if (packet[size - 1] != EOF)
                throw new OutOfSyncException();

            byte[] checksum = packetTools.calcChecksum(packet, size - 3);
            if (checksum[0] != packet[size - 3] || checksum[1] != packet[size - 2])
                throw new BadChecksumException();
            return packet;
        }

        private void readFully(byte[] packet, int offset, int length) {
            byte[] buffer = new byte[length];
            while (length > 0) {
                int count = port.Read(buffer, length);
                Array.Copy(buffer, 0, packet, offset, count);
                offset += count;
                length -= count;
            }
        }

        private static void checkStatus(byte status) {
            switch (status) {
                case STATUS_OK:
                    return;
                case 0x02:
                    throw new KeyInactiveException();
                case 0x05:
                    throw new InvalidKeyDataException();
                case 0x09:
                    throw new SystemTimeoutException();
                case 0x0A:
                    throw new KeyCommFailureException();
                case 0x1C:
                    throw new BadChecksumException();
                case 0x1D:
                    throw new BadPcCommandException();
                case 0x20:
                    throw new NoKeyException();
                case 0x21:
                    throw new NoAcPowerException();
                case 0xFF:
                    throw new EndSyncException();
                default:
                    throw new CradleException();
            }
        }
    }
}
