using System;

namespace Win32Com {

    /**
    * Nothing came from the port within its read timeout.
    */
    public class TimeoutException : Exception {

        public TimeoutException() : base() { }

    }

    /**
    * Reading from the port failed for another reason than a timeout.
    */
    public class UnknownSystemReadException : Exception {

        public UnknownSystemReadException(Exception cause) : base("Read failed", cause) { }

    }

    /**
    * Writing to the port failed.
    */
    public class UnknownSystemWriteException : Exception {

        public UnknownSystemWriteException(Exception cause) : base("Write failed", cause) { }

    }

}
