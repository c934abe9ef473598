// Stand-in for an S3 machine, the device that the service and S3_Client talk to.
//   S3Machine.exe listen PORT      answers each line that S3_Client sends with 200*{its first field}
//   S3Machine.exe call HOST PORT   uploads the DEX audit read from standard input to the service
using System;
using System.Text;

using FENVITEC.Common.Text;
using FENVITEC.Network;

namespace S3Machine
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args[0] == "listen") { Listen(int.Parse(args[1])); }
            else { Call(args[1], int.Parse(args[2])); }
        }

        private static void Listen(int port)
        {
            TCPServer server = new TCPServer(port);
            while (server.Open())
            {
                try
                {
                    byte[] rx;
                    while ((rx = server.Read('\n')) != null)
                    {
                        foreach (string line in Encoding.Default.GetString(rx).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            Console.WriteLine(line);
                            server.Write(string.Format("200*{0}\r\n", line.Split('*')[0]));
                        }
                    }
                }
                catch (Exception e) { Console.WriteLine(e.Message); }
            }
        }

        private static void Call(string host, int port)
        {
            TCPClient client = new TCPClient(host, port);
            client.Connect();
            client.Write("AUDIT\r\n");
            Console.WriteLine(Utils.BytesToPrintableString(client.Read('\x10')));
            client.Write("\x05");
            Console.WriteLine(Utils.BytesToPrintableString(client.Read('\n')));
            StringBuilder audit = new StringBuilder();
            string line;
            while ((line = Console.ReadLine()) != null) { audit.Append(line).Append("\r\n"); }
            client.Write(audit.ToString());
            Console.WriteLine(Utils.BytesToPrintableString(client.Read('\n')));
            client.Close();
        }
    }
}
