// Command line of the device stand-in (see StandInDevice): it plays devices on loopback
// addresses, or writes a firmware file for them.
using System;
using System.Threading;

namespace DeviceStandIn
{
    class Program
    {
        private const string Usage =
            "DeviceStandIn.exe <ip> <serial|-> <pcb-hex> [<ip> <serial|-> <pcb-hex> ...]\n" +
            "DeviceStandIn.exe firmware <file> <serial> <pcb-hex> <blocks>";

        static int Main(string[] args)
        {
            if (args.Length == 5 && args[0] == "firmware")
            {
                FirmwareImage.Write(args[1], args[2], Convert.ToUInt16(args[3], 16), int.Parse(args[4]));
                return 0;
            }
            if (args.Length == 0 || args.Length % 3 != 0)
            {
                Console.WriteLine(Usage);
                return 2;
            }

            for (int i = 0; i < args.Length; i += 3)
            {
                var device = new StandInDevice(args[i], args[i + 1] == "-" ? "" : args[i + 1], Convert.ToUInt16(args[i + 2], 16));
                device.Start();
                Console.WriteLine("{0} serial '{1}' PCB {2:X4}: HTTP {3}, bootloader TCP {4}",
                    device.IPAddress, device.Serial, device.PcbCode, device.HttpPort, device.TcpPort);
            }
            // Runs until it is stopped; it reads no input, so it also runs in the background.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
