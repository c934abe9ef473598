/*
 * Holds the socket, endpoint and buffer/timeout settings shared by the TCP client and server, and
 * does blocking reads and writes on clientSocket. Read waits either for a fixed byte count or
 * until the data received so far ends with a given character. Both forms return null and clear
 * isConnected when the peer closes before any byte arrives. Subclasses create or accept
 * clientSocket and run InitClientSocket before any Read or Write.
 */
using System;
using System.Text;

using System.Net;
using System.Net.Sockets;

using System.Reflection;
using log4net;

using FENVITEC.Common.Text;

namespace FENVITEC.Network
{
    public class TCPDevice
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected IPAddress localIPAddress = IPAddress.Any;
        protected string localIPAddressStr = null;
        protected int localPort;

        protected string remoteIPAddressStr = null;
        protected IPAddress remoteIPAddress;
        protected int remotePort;

        /// <summary>
        /// A timeout of 0 makes the socket wait without limit. These sizes and timeouts reach the
        /// socket only through InitClientSocket.
        /// </summary>
        protected int rxBufferSize = 256;
        protected int rxTimeout = 0;

        protected int txBufferSize = 256;
        protected int txTimeout = 0;

        protected Socket clientSocket;

        protected bool isConnected = false;

        public string LocalIPAddressStr
        {
            get { return localIPAddressStr; }
            // On text that does not parse, the string keeps its old value, but TryParse still
            // overwrites localIPAddress with null.
            set { if (IPAddress.TryParse(value, out localIPAddress)) { localIPAddressStr = value; } }
        }

        public int LocalPort
        {
            get { return localPort; }
            set { localPort = value; }
        }

        public string RemoteIPAddressStr
        {
            get { return remoteIPAddressStr; }
            set { if (IPAddress.TryParse(value, out remoteIPAddress)) { remoteIPAddressStr = value; } }
        }

        public int RemotePort
        {
            get { return remotePort; }
            set { remotePort = value; }
        }

        public int RxBufferSize
        {
            get { return rxBufferSize; }
            set { rxBufferSize = value; }
        }

        public int RxTimeout
        {
            get { return rxTimeout; }
            set { rxTimeout = value; }
        }

        public int TxBufferSize
        {
            get { return txBufferSize; }
            set { txBufferSize = value; }
        }

        public int TxTimeout
        {
            get { return txTimeout; }
            set { txTimeout = value; }
        }

        public TCPDevice()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Calls Receive into the remaining space until msgLength bytes arrive or the peer closes.
        /// Example: msgLength 10 arriving as 4 then 6 bytes takes two reads and returns 10 bytes.
        /// If the peer closes after 4 bytes, the result is trimmed to 4.
        /// </summary>
        public byte[] Read(int msgLength)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            byte[] rxBuffer = new byte[msgLength];
            int rxCount = 0;
            int readCount = 0;
            int received;
            do
            {
                received = clientSocket.Receive(rxBuffer, rxCount, rxBuffer.Length - rxCount, SocketFlags.None);
                rxCount = rxCount + received;
                readCount++;
            }
            while (received > 0 && rxCount < msgLength);

            if (rxCount > 0)
            {
                Array.Resize(ref rxBuffer, rxCount);
                log.DebugFormat(string.Format("rx({0}) = ({1})[{2}]", readCount, rxCount, Utils.BytesToPrintableString(rxBuffer)));
            }
            else
            {
                log.Debug("client disconnected.");
                isConnected = false;
                rxBuffer = null;
            }

            return rxBuffer;
        }

        /// <summary>
        /// The buffer is as large as the socket's receive buffer, and only the last byte received
        /// so far is tested, so a terminator in the middle of a chunk does not end the loop.
        /// Example: "200*" then "OK\r\n" arrive; the first chunk ends in '*' and the loop goes on,
        /// the second ends in '\n' and the read stops with 8 bytes.
        /// </summary>
        public byte[] Read(char lastChar)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            byte[] rxBuffer = new byte[clientSocket.ReceiveBufferSize];
            int rxCount = 0;
            int readCount = 0;
            int received;
            do
            {
                received = clientSocket.Receive(rxBuffer, rxCount, rxBuffer.Length - rxCount, SocketFlags.None);
                rxCount = rxCount + received;
                readCount++;
            }
            while (received > 0 && rxBuffer[rxCount - 1] != lastChar);

            if (rxCount > 0)
            {
                Array.Resize(ref rxBuffer, rxCount);
                log.DebugFormat(string.Format("rx({0}) = ({1})[{2}]", readCount, rxCount, Utils.BytesToPrintableString(rxBuffer)));
            }
            else
            {
                log.Debug("client disconnected.");
                isConnected = false;
                rxBuffer = null;
            }

            return rxBuffer;
        }

        /// <summary>
        /// Sends the whole buffer in one Send call and returns the count that call reports. Returns
        /// 0 and sends nothing when there is no socket or the flag says disconnected.
        /// </summary>
        public int Write(byte[] txBuffer)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            int txCount = 0;

            if (clientSocket != null && isConnected)
            {                
                log.DebugFormat(string.Format("tx = [{0}][{1}]", txBuffer.Length, Utils.BytesToPrintableString(txBuffer)));
                txCount = clientSocket.Send(txBuffer, 0, txBuffer.Length, SocketFlags.None);
            }
            else { log.Debug("client is not connected."); }

            return txCount;
        }

        public int Write(string txStr)
        {
            // Uses the platform default code page, the same one the shown callers use to decode
            // replies.
            return Write(Encoding.Default.GetBytes(txStr));
        }

        /// <summary>
        /// Sets blocking mode and copies the four buffer/timeout fields onto clientSocket. It must
        /// run after the socket exists and before any transfer.
        /// </summary>
        protected void InitClientSocket()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);

            clientSocket.Blocking = true;
            clientSocket.ReceiveBufferSize = rxBufferSize;
            clientSocket.ReceiveTimeout = rxTimeout;
            clientSocket.SendBufferSize = txBufferSize;
            clientSocket.SendTimeout = txTimeout;
        }
    }
}
