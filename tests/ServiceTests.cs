/*
 * Runs MachineService in-process through a subclass that exposes its start, pause, continue and
 * stop handlers. The tests talk to its listener on port 9000 as a machine would. They expect that
 * port to come from the AttributeValue table, which one test changes and then restores. The last
 * test runs the service installer with its log sent to the console and counts the messages.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using FENVITEC.Network;
using PRIDALIN.KeeperCare.UI.Windows.Service;
using Verifide.ServiceUtils;
using Xunit;

namespace PRIDALIN.KeeperCare.Tests
{
    public class ServiceTests : IClassFixture<KeeperCareDb>
    {
        /// <summary>
        /// MachineService with the calls of the service control manager open to the tests.
        /// </summary>
        private class Service : MachineService
        {
            public void Start() { OnStart(null); }
            public void Pause() { OnPause(); }
            public void Continue() { OnContinue(); }
            public void StopListener() { OnStop(); }
        }

        private static string Text(byte[] bytes) { return Encoding.Default.GetString(bytes); }

        /// <summary>
        /// Uploads an audit to the listener on the database's "Listener Port" as a machine does.
        /// </summary>
        private static void UploadAudit()
        {
            TCPClient machine = new TCPClient("127.0.0.1", 9000) { RxTimeout = 5000 };
            machine.Connect();
            machine.Write("AUDIT\r\n");
            // The service answers AUDIT with a line followed by a 0x10 byte. The machine replies
            // 0x05, and the service then asks for the audit with READ_AUDIT.
            Assert.Equal("200*AUDIT\r\n\x10", Text(machine.Read('\x10')));
            machine.Write("\x05");
            Assert.Equal("READ_AUDIT\r\n", Text(machine.Read('\n')));
            machine.Write("DXS*1\r\nID1*SN1\r\nDXE*1*1\r\n");
            // TrimStart drops any leading 0x10 bytes before the answer. 3 is the count of the
            // three audit lines just written.
            Assert.Equal("200*3\r\n", Text(machine.Read('\n')).TrimStart('\x10'));
            machine.Close();
        }

        [Fact]
        public void StartedServiceTakesAnAuditOnTheListenerPort()
        {
            Service service = new Service();
            service.Start();
            try { UploadAudit(); }
            finally { service.StopListener(); }
        }

        [Fact]
        public void PauseClosesTheListenerAndContinueOpensItAgain()
        {
            Service service = new Service();
            service.Start();
            try
            {
                UploadAudit();
                service.Pause();
                // While paused, nothing listens on 9000, so the connect is refused with a
                // SocketException.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9000));
                service.Continue();
                UploadAudit();
            }
            finally { service.StopListener(); }
        }

        [Fact]
        public void InvalidListenerPortStartsNoListener()
        {
            // With no WHERE clause, every AttributeValue row gets the value "none", which is not a
            // port number. The finally block puts 9000 back so the other tests still find their
            // port.
            KeeperCareDb.Execute("UPDATE AttributeValue SET Value = @value", "none");
            try
            {
                new Service().Start();
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 9000));
            }
            finally { KeeperCareDb.Execute("UPDATE AttributeValue SET Value = @value", "9000"); }
        }

        [Fact]
        public void InstallerLogsTheThreeRestartActions()
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // Console.Out is swapped for a StringWriter and restored in the finally block, so
            // later output goes to the real console again.
            Console.SetOut(log);
            try
            {   // .NET's Installer.Install runs ProjectInstaller's service installer so; Mono's runs none.
                Installer installer = new ProjectInstaller().Installers.OfType<ServiceInstallerEx>().Single();
                // LogToConsole=true makes the install context write each LogMessage to the
                // console, where the StringWriter captures it.
                installer.Context = new InstallContext(null, new[] { "LogToConsole=true" });
                installer.Install(new Hashtable());
            }
            finally { Console.SetOut(console); }
            // Expects three restart actions of 60000 ms each from ProjectInstaller's settings, and
            // a reset time of 86400 s, one day, as ServiceInstallerEx.Install writes them.
            Assert.Equal(3, Regex.Matches(log.ToString(), "on failure Restart after 60000 ms").Count);
            Assert.Contains("failure count reset after 86400 s", log.ToString());
        }
    }
}
