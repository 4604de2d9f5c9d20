/*
 * Wraps one serial port for the cradle link. Open creates the SerialPort and keeps the name that
 * GetName returns. Read and Write turn every failure into this namespace's exceptions, and Close
 * releases the port.
 */
using System;
using System.IO.Ports;

namespace Win32Com {
    /// <summary>
    /// ComPort over System.IO.Ports.SerialPort, 9600 baud, 8N1. A read that waits longer than
    /// READ_TIMEOUT throws TimeoutException; any other read or write failure, or a read that ends
    /// with nothing (the device is gone), throws UnknownSystemReadException or
    /// UnknownSystemWriteException.
    /// </summary>
    public class Win32ComPort : ComPort {
        private const int READ_TIMEOUT = 3000;
        private const int WRITE_TIMEOUT = 3000;

        private SerialPort port;
        private string name = "";

        public bool Open(string name) {
            this.name = name;
            port = new SerialPort(name, 9600, Parity.None, 8, StopBits.One);
            port.ReadTimeout = READ_TIMEOUT;
            port.WriteTimeout = WRITE_TIMEOUT;
            try {
                port.Open();
                return true;
            }
            catch (Exception e) {
                // A port that fails to open is reported on the console and as false, not thrown;
                // port stays set but closed, so Close skips it.
                Console.WriteLine("<<< INFO: Can't open port {0}: {1} >>>", name, e.Message);
                return false;
            }
        }

        public int Read(byte[] data, int length) {
            int count;
            try {
                // Returns once any bytes arrive, so count can be below length; Cradle.readFully
                // loops for the rest.
                count = port.Read(data, 0, length);
            }
            catch (System.TimeoutException) {
                // SerialPort's own timeout is caught before the general catch, so it becomes this
                // TimeoutException, not a read failure.
                throw new TimeoutException();
            }
            catch (Exception e) {
                throw new UnknownSystemReadException(e);
            }
            if (count == 0)
                throw new UnknownSystemReadException(null);
            return count;
        }

        public int Write(byte[] data, int length) {
            try {
                port.Write(data, 0, length);
                return length;
            }
            catch (Exception e) {
                throw new UnknownSystemWriteException(e);
            }
        }

        public void Close() {
            if (port != null && port.IsOpen)
                port.Close();
        }

        public string GetName() {
            return name;
        }
    }
}
