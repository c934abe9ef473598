using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FENVITEC.Network;
using Xunit;

namespace PRIDALIN.KeeperCare.Tests
{
    public class NetworkTests : IClassFixture<KeeperCareDb>
    {
        /// <summary>
        /// Plays machine 1 on its port from the database while the job runs: records each line it
        /// receives and answers it 200. Returns the lines.
        /// </summary>
        private static List<string> Machine(Action job)
        {
            List<string> lines = new List<string>();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 9100);
            listener.Start();
            Task machine = Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClientAsync().Result; }
                    catch (Exception) { return; }   // the listener is stopped
                    try
                    {
                        using (client)
                        using (StreamReader reader = new StreamReader(client.GetStream()))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                lines.Add(line);
                                byte[] answer = Encoding.Default.GetBytes(string.Format("200*{0}\r\n", line.Split('*')[0]));
                                client.GetStream().Write(answer, 0, answer.Length);
                            }
                        }
                    }
                    catch (IOException) { }     // the client closed before all was answered
                }
            });
            try { job(); }
            finally { listener.Stop(); machine.Wait(); }
            return lines;
        }

        [Fact]
        public void SendConfigurationSendsTheMachinesConfigurationFromTheDatabase()
        {
            List<string> lines = Machine(() =>
            {
                Assert.Equal("Good", new S3_Client().Send_Configuration(1));
                Assert.Equal("Good", new S3_Client().Send_ReadConfiguration(1));
            });
            Assert.Equal(new[] { "CONFIG*BINS*3", "CONFIG*DISPENSE_TIME*30", "READ_CONFIG" }, lines);
        }

        [Fact]
        public void SendInventorySendsOneMessagePerBinInBinOrder()
        {
            List<string> lines = Machine(() => Assert.Equal("Good", new S3_Client().Send_Inventory(1)));
            Assert.Equal(new[] { "INV*1*12", "INV*2*7", "INV*3*0" }, lines);
        }

        [Fact]
        public void SendCommandAnswersOnlyOnAnOpenConnection()
        {
            Assert.Equal(string.Empty, new S3_Client().Send_Command("PING"));
            Machine(() =>
            {
                S3_Client client = new S3_Client("127.0.0.1", 9100);
                client.Connect();
                Assert.Equal("200*PING\r\n", client.Send_Command("PING"));
                client.Close();
            });
        }

        [Fact]
        public void UnknownMachineGetsNothingAndNoConnection()
        {
            List<string> lines = Machine(() =>
            {
                Assert.Equal(string.Empty, new S3_Client().Send_Configuration(99));
                Assert.Equal(string.Empty, new S3_Client().Send_ReadConfiguration(99));
            });
            Assert.Empty(lines);
        }

        [Fact]
        public void ServerReadsWhatAClientWritesUntilThePeerCloses()
        {
            TCPServer server = new TCPServer(9201);
            TCPClient client = new TCPClient("127.0.0.1", 9201);
            client.Connect();
            Assert.True(server.Open());
            client.Write("AUDIT*1\r\n");
            Assert.Equal("AUDIT", Encoding.Default.GetString(server.Read(5)));
            Assert.Equal("*1\r\n", Encoding.Default.GetString(server.Read('\n')));
            client.Close();
            Assert.Null(server.Read('\n'));
        }
    }
}
