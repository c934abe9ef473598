/*
 * Accepts TCP connections and answers newline-terminated requests through an S3_Protocol handler
 * kept per client address. Initialize binds and listens. Open then serves one client synchronously
 * through the inherited Read and Write, while AsyncStart loops on asynchronous accepts. Each
 * accepted socket is paired with a StateObject in a synchronized table keyed by remote IP. Chunks
 * accumulate until one ends in '\n'; the protocol's reply is then sent asynchronously and
 * reception is started again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Net;
using System.Net.Sockets;

using System.Reflection;
using log4net;

using System.Collections;

using PRIDALIN.KeeperCare.Comms;
using FENVITEC.Common.Text;

using System.Threading;

namespace FENVITEC.Network
{
    /// <summary>
    /// Per-client receive state. Buffer takes one chunk of up to 1024 bytes, BufferList collects
    /// chunks into a message, and s3 carries protocol state across messages and reconnections.
    /// </summary>
    public class StateObject
    {
        public const int BufferSize = 1024;
        public Socket ClientSocket = null;
        public byte[] Buffer = new byte[BufferSize];

        public List<byte> BufferList = new List<byte>();

        public S3_Protocol s3;
    }

    public class TCPServer : TCPDevice
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        Socket listenerSocket = null;

        /// <summary>
        /// Keyed by address without port, so connections from one host share one StateObject, and
        /// the latest accepted socket replaces the stored one.
        /// </summary>
        Hashtable clientCollection = Hashtable.Synchronized(new Hashtable());

        public ManualResetEvent eventDone = new ManualResetEvent(false);

        /// <summary>
        /// This constructor does not call Initialize, so Initialize must be called after setting
        /// the address and port, before Open or AsyncStart.
        /// </summary>
        public TCPServer() : base()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
        }

        public TCPServer(int localPort) : base()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            this.localPort = localPort;

            Initialize();
        }

        public TCPServer(string ipAddressStr, int localPort) : base()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            this.LocalIPAddressStr = ipAddressStr;
            this.localPort = localPort;

            Initialize();
        }

        public void Initialize()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);

            try
            {
                listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                listenerSocket.Bind(new IPEndPoint(localIPAddress, localPort));
                listenerSocket.Listen(0);  // limited to max pending connection
            }
            catch (Exception e) { log.Error(e.ToString(), e); throw; }
        }

        /// <summary>
        /// Blocks until one client connects and makes it the clientSocket used by Read and Write.
        /// On failure it logs and returns false instead of throwing.
        /// </summary>
        public bool Open()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);

            try
            {
                clientSocket = listenerSocket.Accept();
                InitClientSocket();

                remoteIPAddress = ((IPEndPoint)clientSocket.RemoteEndPoint).Address;
                remotePort = ((IPEndPoint)clientSocket.RemoteEndPoint).Port;

                isConnected = true;
                log.DebugFormat("Accepted a connection from {0}", clientSocket.RemoteEndPoint);
            }
            catch (Exception e) { isConnected = false;  log.Error(e.ToString(), e); }

            return isConnected;
        }

        /// <summary>
        /// Blocks the calling thread. Each pass resets the event, starts one BeginAccept and waits
        /// for AcceptCallback to signal, so at most one accept is pending. Aborting the thread
        /// closes the listener; any other exception ends the loop after logging.
        /// </summary>
        public void AsyncStart()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);

            try
            {
                while (true)
                {
                    eventDone.Reset();

                    log.Info("Waiting for a connection.");
                    listenerSocket.BeginAccept(new AsyncCallback(AcceptCallback), listenerSocket);

                    eventDone.WaitOne();
                }
            }
            catch (ThreadAbortException) { log.Info("Shutting down ..."); listenerSocket.Close(); }
            catch (Exception e) { log.Error(e.ToString(), e); }
        }

        /// <summary>
        /// A failure in the protocol yields an empty array rather than an exception.
        /// </summary>
        private byte[] ProcessMessage(StateObject state)
        {
            try
            {
                log.Debug(MethodBase.GetCurrentMethod().Name);

                return state.s3.ProcessMessage(state.BufferList.ToArray());
            }
            catch (Exception e) { log.Error(e.ToString(), e); return new byte[0]; }
        }

        /// <summary>
        /// Failures to start the send are only logged, and SendCallback completes it.
        /// </summary>
        private void AsyncSend(Socket clientSocket, string data)
        {
            try
            {
                byte[] msg = Encoding.Default.GetBytes(data);
                log.InfoFormat("[{0}] tx = ({1})[{2}]", clientSocket.RemoteEndPoint, msg.Length, Utils.BytesToPrintableString(msg));
                clientSocket.BeginSend(msg, 0, msg.Length, 0, new AsyncCallback(SendCallback), clientSocket);
            }
            catch (Exception e) { log.Error(e.ToString(), e); }
        }
        
        private void AcceptCallback(IAsyncResult ar)
        {
            // Signalled first, so the next accept is posted even if setting up this connection
            // throws.
            eventDone.Set();
            try
            {
                Socket lSocket = (Socket)ar.AsyncState;
                Socket cSocket = lSocket.EndAccept(ar);

                log.InfoFormat("Accepted a connection from {0}", cSocket.RemoteEndPoint);

                StateObject state = null;
                string remoteIP = ((IPEndPoint)cSocket.RemoteEndPoint).Address.ToString();

                if (clientCollection.ContainsKey(remoteIP))
                {
                    // A reused state keeps its protocol state and any bytes left in BufferList
                    // from the earlier connection.
                    state = (StateObject)clientCollection[remoteIP];
                    state.ClientSocket = cSocket;
                }
                else
                {
                    state = new StateObject();
                    state.ClientSocket = cSocket;
                    state.s3 = new S3_Protocol(remoteIP);
                    clientCollection[remoteIP] = state;
                }

                cSocket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0,
                                     new AsyncCallback(ReceiveCallback), state);
            }
            catch (Exception e) { log.Error(e.ToString(), e); }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            // Any exception closes the client socket. Because reception is not started again,
            // handling of that connection ends.
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket cSocket = state.ClientSocket;

                int bytesRead = cSocket.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // Only this chunk's bytes are appended. Example: 1024 bytes are copied and
                    // then trimmed to bytesRead, say 37, so stale bytes from earlier, longer
                    // chunks are dropped.
                    byte[] tBuffer = new byte[StateObject.BufferSize];
                    state.Buffer.CopyTo(tBuffer, 0);
                    Array.Resize(ref tBuffer, bytesRead);
                    state.BufferList.AddRange(tBuffer);

                    // Only the chunk's last byte is checked, so a message counts as complete only
                    // when a chunk ends exactly at '\n'.
                    if (state.Buffer[bytesRead - 1] == '\n')
                    {
                        log.InfoFormat("[{0}] terminated rx = ({1})[{2}]", cSocket.RemoteEndPoint, state.BufferList.Count, Utils.BytesToPrintableString(state.BufferList.ToArray()));

                        byte[] tx = state.s3.ProcessMessage(state.BufferList.ToArray());
                        state.BufferList.Clear();

                        if (tx != null)
                        {
                            string sData = Encoding.Default.GetString(tx);
                            AsyncSend(cSocket, sData);
                            // After a reply that leaves the protocol in ReadAudit, the single byte
                            // 0x10 is sent as well.
                            if (state.s3.State == state.s3.ReadAudit) { AsyncSend(cSocket, "\x10"); }
                        }
                    }
                    else if (state.s3.State == state.s3.ReadAudit && state.Buffer[0] == 0x05)
                    {
                        // In ReadAudit, an unterminated chunk starting with byte 0x05 discards the
                        // collected bytes and is answered with "READ_AUDIT\r\n".
                        state.BufferList.Clear();
                        AsyncSend(cSocket, "READ_AUDIT\r\n");
                    }

                    // Started again after each chunk; without this no further data from the client
                    // is read.
                    cSocket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                }
                else
                {
                    log.Debug("Closing client socket.");
                    cSocket.Close();
                    // The state stays in the table, so the next connection from this address
                    // starts the protocol at Idle.
                    state.s3.State = state.s3.Idle;
                }
            }
            catch (Exception e) { log.Error(e.ToString(), e); ((StateObject)ar.AsyncState).ClientSocket.Close(); }
        }

        /// <summary>
        /// Only logs errors raised while finishing the send.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket clientSocket = (Socket)ar.AsyncState;
                clientSocket.EndSend(ar);
            }
            catch (Exception e) { log.Error(e.ToString(), e); }
        }
    }
}
