using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace DALSATRA.Ralritor.DisplayKey.Cradle {
    /// <summary>
    /// The dKey service over HTTP. A packet is POSTed to http://host/action with the key in the
    /// query string, and the body of the answer is the reply that recvPacket hands back.
    /// </summary>
    public class Server {
        private string host;
        private bool isConnected;
        private byte[] reply;

        /// <summary>
        /// True once the service answers; a failure is the WebException of the request.
        /// </summary>
        public bool connect(string host) {
            this.host = host;
            post("Connect", new byte[0], 0);
            isConnected = true;
            return true;
        }

        public bool connected() {
            return isConnected;
        }

        /// <summary>
        /// Sends the packet and keeps the service's reply for recvPacket. A service that can't be
        /// reached is a SocketException.
        /// </summary>
        public void sendPacket(byte[] data, int size, string action, SyncEntity key) {
            reply = null;
            try {
                reply = post(action + "?serial=" + key.SerialNumber + "&system=" + Uri.EscapeDataString(key.SystemCode)
                    + "&pin=" + Uri.EscapeDataString(key.Pin), data, size);
            }
            catch (WebException e) when (e.Response == null) {
                throw e.InnerException as SocketException ?? new SocketException((int)SocketError.HostUnreachable);
            }
        }

        /// <summary>
        /// The reply to the last packet sent; an empty reply is ConnectionClosedException.
        /// </summary>
        public byte[] recvPacket(out int size) {
            byte[] data = reply;
            reply = null;
            if (data == null || data.Length == 0)
                throw new ConnectionClosedException();
            size = data.Length;
            return data;
        }

        /// <summary>
        /// key is null when the connection ends before a key was authenticated.
        /// </summary>
        public void disconnect(SyncEntity key) {
            isConnected = false;
            post("Disconnect?serial=" + (key == null ? "" : key.SerialNumber.ToString()), new byte[0], 0);
        }

        private byte[] post(string pathAndQuery, byte[] body, int size) {
            WebRequest request = WebRequest.Create("http://" + host + "/" + pathAndQuery);
            request.Method = "POST";
            request.Proxy = null;
            request.ContentType = "application/octet-stream";
            request.ContentLength = size;
            using (Stream requestStream = request.GetRequestStream()) {
                requestStream.Write(body, 0, size);
            }
            using (WebResponse response = request.GetResponse())
            using (MemoryStream answer = new MemoryStream()) {
                response.GetResponseStream().CopyTo(answer);
                return answer.ToArray();
            }
        }
    }
}
