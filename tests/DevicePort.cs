using System;
using System.Collections.Generic;
using System.Text;

namespace DALSATRA.Ralritor.DisplayKey.Cradle.Tests {
    /// <summary>
    /// A ComPort whose other end is a device function from the bytes written to the bytes it
    /// answers, such as a stand-in CradleDevice. Nothing waiting to be read is a timeout.
    /// </summary>
    public class DevicePort : Win32Com.ComPort {
        private readonly Func<byte[], int, byte[]> device;
        private readonly Queue<byte> answers = new Queue<byte>();
        private readonly List<byte[]> written = new List<byte[]>();

        public DevicePort(Func<byte[], int, byte[]> device) {
            this.device = device;
        }

        public bool Open(string name) {
            return true;
        }

        public int Read(byte[] data, int length) {
            if (answers.Count == 0)
                throw new Win32Com.TimeoutException();
            int count = 0;
            while (count < length && answers.Count > 0)
                data[count++] = answers.Dequeue();
            return count;
        }

        public int Write(byte[] data, int length) {
            byte[] packet = new byte[length];
            Array.Copy(data, packet, length);
            written.Add(packet);
            foreach (byte answer in device(packet, length))
                answers.Enqueue(answer);
            return length;
        }

        public void Close() {
        }

        public string GetName() {
            return "device";
        }

        /// <summary>
        /// Whether the PC told the cradle to show this error.
        /// </summary>
        public bool showedError(string code) {
            return written.Exists(packet => packet[2] == 0x13 && Encoding.ASCII.GetString(packet, 3, 2) == code);
        }
    }
}
