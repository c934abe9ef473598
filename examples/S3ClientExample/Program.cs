using System;

using FENVITEC.Network;
using PRIDALIN.KeeperCare.Business;

namespace S3ClientExample
{
    /// <summary>
    /// S3ClientExample.exe MACHINE_NO [COMMAND]: sends the machine its configuration, read configuration
    /// and inventory from the database and, given a command, sends that too.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            int machineNo = int.Parse(args[0]);
            S3_Client client = new S3_Client();
            Console.WriteLine("Send_Configuration: {0}", client.Send_Configuration(machineNo));
            Console.WriteLine("Send_ReadConfiguration: {0}", client.Send_ReadConfiguration(machineNo));
            Console.WriteLine("Send_Inventory: {0}", client.Send_Inventory(machineNo));
            if (args.Length > 1)
            {
                MachineBus machineBus = new MachineBus();
                client = new S3_Client(machineBus.GetMachineIPAddress(machineNo), machineBus.GetMachinePort(machineNo));
                client.Connect();
                Console.WriteLine("Send_Command: {0}", client.Send_Command(args[1]));
                client.Close();
            }
        }
    }
}
