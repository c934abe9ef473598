/*
 * Client side of the TCP device. Connect builds a new IPv4 stream socket, applies the inherited
 * buffer and timeout fields, and connects to the stored remote address and port; Close releases
 * the socket. Each does nothing when the connection flag already matches its goal.
 */
using System.Net.Sockets;

using System.Reflection;
using log4net;

namespace FENVITEC.Network
{
    public class TCPClient : TCPDevice
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public TCPClient() : base() { }

        public TCPClient(string remoteIPAddressStr, int remotePort) : base()
        {
            this.RemoteIPAddressStr = remoteIPAddressStr;   
            this.RemotePort = remotePort;
        }

        public void Connect()
        {
            if (!isConnected)
            {
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                InitClientSocket();

                // If the connect fails, the socket is closed and the exception rethrown, and
                // isConnected stays false.
                try { clientSocket.Connect(remoteIPAddressStr, remotePort); }
                catch (SocketException) { clientSocket.Close(); throw; }
                isConnected = clientSocket.Connected;
            }
        }

        public void Close()
        {
            if (isConnected)
            {
                clientSocket.Close();
                isConnected = clientSocket.Connected;
            }
        }
    }
}
