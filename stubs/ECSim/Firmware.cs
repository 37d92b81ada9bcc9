// Potentiostat stand-in: the firmware loader. "$fuarm? <protocol> <size> <checksum>h" arms it for an
// image of that many bytes (16-bit words, so an even size) with that 16-bit word sum (hex): it
// answers READY when armed, STOP when the request cannot be (as UpdateProgressDialog reads it), after
// ArmTime ms (the time the loader takes to arm; none by default). The plug-in sends no image after
// it, and this loader takes none.
using System;
using System.Globalization;

namespace ECSim
{
    public partial class ECSimulator
    {
        public int ArmTime { get; set; }

        void AddFirmwareCommands()
        {
            actions["FUARM?"] = args =>
            {
                int protocol, size;
                ushort checksum;
                bool armed = args.Length == 3 && int.TryParse(args[0], NumberStyles.None, Inv, out protocol)
                    && int.TryParse(args[1], NumberStyles.None, Inv, out size) && size > 0 && size % 2 == 0
                    && args[2].EndsWith("h", StringComparison.OrdinalIgnoreCase)
                    && ushort.TryParse(args[2].Substring(0, args[2].Length - 1), NumberStyles.AllowHexSpecifier, Inv, out checksum);
                System.Threading.Thread.Sleep(ArmTime);
                return armed ? "READY" : "STOP";
            };
        }
    }
}
