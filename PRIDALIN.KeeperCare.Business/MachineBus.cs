/*
 * Reads one machine's settings and inventory by its machine number. Each of the four getters
 * fetches one column of the machine's Machine row through GetMachineValue. GetInventoryMsgs reads
 * every Inventory row of the machine and formats each one as a protocol line.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

namespace PRIDALIN.KeeperCare.Business
{
    public class MachineBus : BusBase
    {
        public string GetMachineIPAddress(int machineNo)
        {
            return GetMachineValue("IPAddress", machineNo) as string;
        }

        public int GetMachinePort(int machineNo)
        {
            // Convert.ToInt32 turns the null of a missing row into 0, so an unknown machine gets
            // port 0, not an exception.
            return Convert.ToInt32(GetMachineValue("Port", machineNo));
        }

        public string GetConfiguration(int machineNo)
        {
            // A missing row or a non-string value becomes the empty string, so callers get "" and
            // never null.
            return GetMachineValue("Configuration", machineNo) as string ?? string.Empty;
        }

        public string GetReadConfiguration(int machineNo)
        {
            return GetMachineValue("ReadConfiguration", machineNo) as string ?? string.Empty;
        }

        private object GetMachineValue(string column, int machineNo)
        {
            // The column name is formatted into the SQL text because it cannot be a parameter; the
            // only names that reach it are the four constants above.
            return GetValue(string.Format(@"SELECT {0} FROM Machine WHERE MachineNo = @machineNo", column), "@machineNo", machineNo);
        }

        /// <summary>
        /// One "INV*{Bin}*{Quantity}" message per inventory row of the machine, in bin order.
        /// </summary>
        public List<string> GetInventoryMsgs(int machineNo)
        {
            List<string> msgs = new List<string>();
            using (DbCommand command = CreateCommand(@"SELECT Bin, Quantity FROM Inventory WHERE MachineNo = @machineNo ORDER BY Bin", "@machineNo", machineNo))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Each message ends in CR LF. For example, Bin 2 with Quantity 7 gives INV*2*7
                    // followed by CR LF. A machine with no rows gives an empty list.
                    msgs.Add(string.Format("INV*{0}*{1}\r\n", reader["Bin"], reader["Quantity"]));
                }
            }
            return msgs;
        }
    }
}
