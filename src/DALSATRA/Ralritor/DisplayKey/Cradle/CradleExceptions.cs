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

}
