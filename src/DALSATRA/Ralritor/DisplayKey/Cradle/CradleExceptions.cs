using System;

namespace DALSATRA.Ralritor.DisplayKey.Cradle {

    /**
    * The cradle was unplugged from the PC
    */
    public class CradleUnpluggedException : Exception {

        public CradleUnpluggedException() : base() { }

    }

    /**
    * The server could not be found on the network.
    */
    public class CantFindServerException : Exception {

        public CantFindServerException() : base() { }

    }

    /**
    * The network is down, so Internet is unavailable.
    */
    public class NoInternetException : Exception {

        public NoInternetException() : base() { }

    }

    /**
    * The cradle was lost during a sync.
    */
    public class LostCradleDuringSyncException : Exception {

        public LostCradleDuringSyncException() : base() { }

    }

    /**
    * The key could not be authenticated.
    */
    public class KeyAuthenticationException : Exception {

        public KeyAuthenticationException() : base() { }

    }

    /**
    * The authentication checksum was bad.
    */
    public class AuthenticationCheckSumException : Exception {

        public AuthenticationCheckSumException() : base() { }

    }

    /**
    * The server could not be found by the given service host.
    */
    public class DServiceConnectingException : Exception {

        public DServiceConnectingException() : base() { }

    }

    /**
    * The cradle answered with a status that is not OK.
    */
    public class CradleException : Exception {

        public CradleException() : base() { }

    }

    /**
    * The cradle holds no key (status 20).
    */
    public class NoKeyException : CradleException {

        public NoKeyException() : base() { }

    }

    /**
    * The cradle has no AC power (status 21).
    */
    public class NoAcPowerException : CradleException {

        public NoAcPowerException() : base() { }

    }

    /**
    * The key is inactive (status 02).
    */
    public class KeyInactiveException : CradleException {

        public KeyInactiveException() : base() { }

    }

    /**
    * The key's data is bad (status 05).
    */
    public class InvalidKeyDataException : CradleException {

        public InvalidKeyDataException() : base() { }

    }

    /**
    * The eSYNC timed out (status 09).
    */
    public class SystemTimeoutException : CradleException {

        public SystemTimeoutException() : base() { }

    }

    /**
    * The key and the cradle could not talk (status 0A).
    */
    public class KeyCommFailureException : CradleException {

        public KeyCommFailureException() : base() { }

    }

    /**
    * A packet's checksum was bad: the cradle's status 1C, or a packet from the cradle.
    */
    public class BadChecksumException : CradleException {

        public BadChecksumException() : base() { }

    }

    /**
    * The cradle did not know the PC's command (status 1D).
    */
    public class BadPcCommandException : CradleException {

        public BadPcCommandException() : base() { }

    }

    /**
    * The cradle finished the eSYNC (status FF).
    */
    public class EndSyncException : CradleException {

        public EndSyncException() : base() { }

    }

    /**
    * What came from the cradle is not a packet.
    */
    public class OutOfSyncException : Exception {

        public OutOfSyncException() : base() { }

    }

    /**
    * The cradle's answer does not echo the command it answers.
    */
    public class EchoCommandException : Exception {

        public EchoCommandException() : base() { }

    }

    /**
    * The dKey service's reply was empty.
    */
    public class ConnectionClosedException : Exception {

        public ConnectionClosedException() : base() { }

    }

}
