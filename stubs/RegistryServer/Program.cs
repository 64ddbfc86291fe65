// Stand-in for the device registry server: starts DeviceRegistryServer on 127.0.0.1.
using System;
using System.Threading;

namespace RegistryServer
{
    public class Program
    {
        /// <summary>
        /// Arguments: port [cycle in days] [timeRangeFrom HH:mm] [timeRangeTo HH:mm].
        /// </summary>
        public static void Main(string[] args)
        {
            DeviceRegistryServer server = new DeviceRegistryServer(int.Parse(args[0]),
                args.Length > 1 ? args[1] : "7", args.Length > 2 ? args[2] : "02:00", args.Length > 3 ? args[3] : "04:00");
            server.Start();
            Console.WriteLine("Device registry server stand-in listening on " + server.Prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
