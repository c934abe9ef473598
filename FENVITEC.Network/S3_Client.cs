/*
 * Sends text commands to a remote machine over TCP and turns its replies into status strings.
 * Send_Command uses a connection that is already open. Send_Configuration, Send_ReadConfiguration
 * and Send_Inventory each look up the machine's address, port and payload through MachineBus,
 * connect with a 40960-byte send buffer and a 5000 ms send timeout, exchange newline-terminated
 * messages and close again. A reply whose first '*'-separated field is "200" counts as success and
 * becomes "Good". Any other reply, or the text of a caught exception, is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Reflection;
using log4net;

using PRIDALIN.KeeperCare.Business;

namespace FENVITEC.Network
{
    public class S3_Client : TCPClient
    {
        private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public S3_Client() : base() { }
        public S3_Client(string ipStr, int port) : base(ipStr, port) { }

        /// <summary>
        /// Connect must already have been called. The command gets CRLF appended, and the method
        /// reads until a chunk ends in '\n'. An empty string is returned when the flag says
        /// disconnected or cmd is empty, and the socket is not touched.
        /// </summary>
        public string Send_Command(string cmd)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            string msg = string.Empty;

            if (isConnected && !string.Empty.Equals(cmd))
            {
                Write(string.Format("{0}\r\n", cmd));

                byte[] rxBuffer = Read('\n');
                msg = System.Text.Encoding.Default.GetString(rxBuffer);
            }
            else { log.Info("Connection not open."); }

            return msg;
        }

        public string Send_Configuration(int machineNo)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            string msg = string.Empty;
            MachineBus machineBus = new MachineBus();
            // If the looked-up text does not parse as an IP address, the setter keeps the previous
            // address string, and Connect uses that.
            RemoteIPAddressStr = machineBus.GetMachineIPAddress(machineNo);
            RemotePort = machineBus.GetMachinePort(machineNo);
            string configuration = machineBus.GetConfiguration(machineNo);
            // An empty configuration returns an empty string without any connection attempt.
            if (configuration.Length > 0)
            {
                try
                {
                    // These are set before Connect because InitClientSocket copies them onto the
                    // new socket at creation.
                    txBufferSize = 40960;
                    txTimeout = 5000;
                    Connect();
                    if (isConnected)
                    {
                        Write(configuration);
                        byte[] rxBuffer = Read('\n');
                        msg = System.Text.Encoding.Default.GetString(rxBuffer);
                        // Example: a reply "200*..." splits to "200" and becomes "Good". A reply
                        // "404*..." is returned whole, including its line ending.
                        if ("200".Equals(msg.Split('*')[0])) { msg = "Good"; }
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.ToString(), e);
                    // Exceptions are not rethrown; the caller receives their text as the result,
                    // so success is recognised only by comparing with "Good".
                    msg = e.ToString();
                }
                finally { if (isConnected) { Close(); } }
            }

            return msg;
        }

        /// <summary>
        /// Follows the same sequence as Send_Configuration, but the payload comes from
        /// GetReadConfiguration.
        /// </summary>
        public string Send_ReadConfiguration(int machineNo)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name);
            string msg = string.Empty;
            MachineBus machineBus = new MachineBus();
            RemoteIPAddressStr = machineBus.GetMachineIPAddress(machineNo);
            RemotePort = machineBus.GetMachinePort(machineNo);
            string readConfiguration = machineBus.GetReadConfiguration(machineNo);
            if (readConfiguration.Length > 0)
            {
                try
                {
                    txBufferSize = 40960;
                    txTimeout = 5000;
                    Connect();
                    if (isConnected)
                    {
                        Write(readConfiguration);
                        byte[] rxBuffer = Read('\n');
                        msg = System.Text.Encoding.Default.GetString(rxBuffer);
                        if ("200".Equals(msg.Split('*')[0])) { msg = "Good"; }
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.ToString(), e);
                    msg = e.ToString();
                }
                finally { if (isConnected) { Close(); } }
            }

            return msg;
        }

        public string Send_Inventory(int machineNo)
        {
            // Starts as "Good", so an all-200 run reports success. An empty message list also
            // returns "Good" without connecting.
            string msg = "Good";
            log.Debug(MethodBase.GetCurrentMethod().Name);

            MachineBus machineBus = new MachineBus();
            RemoteIPAddressStr = machineBus.GetMachineIPAddress(machineNo);
            RemotePort = machineBus.GetMachinePort(machineNo);
            List<string> msgs = machineBus.GetInventoryMsgs(machineNo);
            if (msgs.Count > 0)
            {
                try
                {
                    txBufferSize = 40960;
                    txTimeout = 5000;
                    Connect();
                    if (isConnected)
                    {
                        clientSocket.Blocking = true;

                        // Each message waits for its own reply before the next one is written. A
                        // non-200 reply is logged with the second '*' field of the sent message
                        // and replaces msg, so the last failing reply is the one returned.
                        foreach (string s in msgs)
                        {
                            Write(s);
                            byte[] rxBuffer = Read('\n');
                            string sData = System.Text.Encoding.Default.GetString(rxBuffer);
                            string code = sData.Split('*')[0];
                            if (!"200".Equals(code)) { log.InfoFormat("code = {0}; bin = {1}", code, s.Split('*')[1]); msg = sData; }
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.ToString(), e);
                    msg = e.ToString();
                }
                finally { if (isConnected) { Close(); } }
            }

            return msg;
        }
    }
}
