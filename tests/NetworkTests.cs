/*
 * Tests the network classes against a fake machine and against a bare server and client pair.
 * Machine listens on loopback port 9100 in a background task while the job drives S3_Client, and
 * returns the lines that arrived. Stopping the listener ends that task. ReadWithin5s keeps a read
 * that blocks from hanging the run. The fixture rebuilds the database that the client is expected
 * to read machine 1 from.
 */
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
        /// receives and answers it with the code. Returns the lines.
        /// </summary>
        private static List<string> Machine(string code, Action job)
        {
            List<string> lines = new List<string>();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 9100);
            listener.Start();
            Task machine = Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client;
                    // The call blocks until a connection arrives. Once Stop is called, the pending
                    // accept fails, so .Result throws, the loop ends and machine.Wait can return.
                    try { client = listener.AcceptTcpClientAsync().Result; }
                    catch (Exception) { return; }   // the listener is stopped
                    // Connections are served one at a time, so a later one waits until the earlier
                    // one's reader reaches end of stream.
                    try
                    {
                        using (client)
                        using (StreamReader reader = new StreamReader(client.GetStream()))
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // The list is filled on the task's thread and read only after
                                // machine.Wait, which finishes those writes before the return.
                                lines.Add(line);
                                // The answer is the code plus the line's first field. For example,
                                // code 500 and line CONFIG*BINS*3 give 500*CONFIG followed by CR
                                // LF.
                                byte[] answer = Encoding.Default.GetBytes(string.Format("{0}*{1}\r\n", code, line.Split('*')[0]));
                                client.GetStream().Write(answer, 0, answer.Length);
                            }
                        }
                    }
                    catch (IOException) { }     // the client closed before all was answered
                }
            });
            // The finally block frees port 9100 and ends the task even when an assertion inside
            // job fails, so the next test can listen again.
            try { job(); }
            finally { listener.Stop(); machine.Wait(); }
            return lines;
        }

        /// <summary>
        /// Runs a read, failing if it has not returned within 5 s.
        /// </summary>
        private static string ReadWithin5s(Func<byte[]> read)
        {
            Task<byte[]> task = Task.Run(read);
            // Wait(5000) returns false on timeout and does not stop the read; the failed assertion
            // ends the test instead.
            Assert.True(task.Wait(5000), "the read hangs");
            // A null result is passed through as null, which is what the last test expects once
            // the peer has closed and everything has been read.
            return task.Result == null ? null : Encoding.Default.GetString(task.Result);
        }

        [Fact]
        public void SendConfigurationSendsTheMachinesConfigurationFromTheDatabase()
        {
            List<string> lines = Machine("200", () =>
            {
                Assert.Equal("Good", new S3_Client().Send_Configuration(1));
                Assert.Equal("Good", new S3_Client().Send_ReadConfiguration(1));
            });
            // The configuration of machine 1 arrives as one CONFIG line per setting, then
            // READ_CONFIG, in the order of the two calls.
            Assert.Equal(new[] { "CONFIG*BINS*3", "CONFIG*DISPENSE_TIME*30", "READ_CONFIG" }, lines);
        }

        [Fact]
        public void SendsReturnTheMachinesErrorReply()
        {
            Machine("500", () =>
            {
                // StartsWith is used because the configuration goes out as more than one line,
                // each one answered, so the reply may hold more than the first answer.
                Assert.StartsWith("500*CONFIG\r\n", new S3_Client().Send_Configuration(1));
                Assert.Equal("500*READ_CONFIG\r\n", new S3_Client().Send_ReadConfiguration(1));
                Assert.Equal("500*INV\r\n", new S3_Client().Send_Inventory(1));
            });
        }

        [Fact]
        public void SendInventorySendsOneMessagePerBinInBinOrder()
        {
            List<string> lines = Machine("200", () => Assert.Equal("Good", new S3_Client().Send_Inventory(1)));
            // The lines are GetInventoryMsgs without CR LF, in bin order, and bin 3 with quantity
            // 0 is still sent.
            Assert.Equal(new[] { "INV*1*12", "INV*2*7", "INV*3*0" }, lines);
        }

        [Fact]
        public void SendCommandAnswersOnlyOnAnOpenConnection()
        {
            // A client built without host and port, and never connected, is expected to return ""
            // rather than throw.
            Assert.Equal(string.Empty, new S3_Client().Send_Command("PING"));
            Machine("200", () =>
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
            List<string> lines = Machine("200", () =>
            {
                Assert.Equal(string.Empty, new S3_Client().Send_Configuration(99));
                Assert.Equal(string.Empty, new S3_Client().Send_ReadConfiguration(99));
            });
            // Machine 99 has no row, so no connection may deliver any line to the fake machine.
            Assert.Empty(lines);
        }

        [Fact]
        public void ServerReadsWhatAClientWritesUntilThePeerCloses()
        {
            TCPServer server = new TCPServer(9201);
            TCPClient client = new TCPClient("127.0.0.1", 9201);
            client.Connect();
            // The client connected before Open is called; the pending connection is expected to be
            // accepted then.
            Assert.True(server.Open());
            client.Write("AUDIT*1\r\n");
            // Read(5) returns exactly five bytes and leaves the rest of the line for the next
            // read.
            Assert.Equal("AUDIT", Encoding.Default.GetString(server.Read(5)));
            Assert.Equal("*1\r\n", Encoding.Default.GetString(server.Read('\n')));
            client.Write("*2");
            client.Close();
            // After the peer closes, Read('\n') returns the unterminated rest instead of waiting
            // for a newline.
            Assert.Equal("*2", ReadWithin5s(() => server.Read('\n')));
            // With the data drained, end of stream gives null.
            Assert.Null(server.Read('\n'));
            client.Connect();
            Assert.True(server.Open());
            client.Write("AUDIT");
            client.Close();
            // Only five of ten bytes are sent, so Read(10) is expected to return those five once
            // the peer has closed.
            Assert.Equal("AUDIT", ReadWithin5s(() => server.Read(10)));
        }
    }
}
