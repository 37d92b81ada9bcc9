// Potentiostat stand-in: the binary data stream that GETBDA 1 starts and GETBDA 0 stops, in the
// format ECInstrument.getDataPointsProtocol_2 reads (protocol 2). Each packet is a 14-byte header
// line (0x1F marker, payload length as int32 LE at bytes 4-7, header checksum at byte 13 = 0x13 +
// bytes 0-12, mod 256) ended by CR LF, then the frames of 16 bytes (state word, S_AUX, I in A, E in
// V; LE uint32 and floats), then a 24-byte footer (temperature in C, AUX1-3 in V, 7 free bytes and
// the stream checksum = 0x13 + 0x1F + 2 + every header byte + every payload byte before it, mod 256).
// The device's clock runs with the stream: each frame is 4 us x 2^avgexp of simulated time (the
// plug-in's sampling period) and the clock stands still while nothing is streamed. A packet goes out
// every 10 ms with 10 ms x 10 of frames, at most 500 (one read of the host's), so the simulated clock
// runs up to 10 times faster than real time; the host takes its time from the frame count.
using System;
using System.Net.Sockets;
using System.Threading;

namespace ECSim
{
    public partial class ECSimulator
    {
        const byte FrameMarker = 0x1F, Seed = 0x13, StreamProtocol = 2;
        const int TickMs = 10, MaxFrames = 500;
        const double SpeedUp = 10;
        const float RoomTemperature = 25;
        NetworkStream streamTo;   // where the stream goes; null while stopped
        double clock;             // us, the time of the next frame
        uint frames;              // frames sent, for the sample counter of the state word

        void AddStreamCommands()
        {
            actions["GETBDA"] = args => { streamTo = int.Parse(args[0], Inv) == 1 ? sender : null; return null; };
            actions["GETBDP?"] = args => StreamProtocol.ToString(Inv);
        }

        double FramePeriod { get { return 4 << (int)Number("AVGEXP"); } }

        void StreamLoop()
        {
            while (!disposed)
            {
                Thread.Sleep(TickMs);
                lock (device)
                {
                    if (streamTo == null) continue;
                    byte[] packet = Packet();
                    try { streamTo.Write(packet, 0, packet.Length); }
                    catch (Exception) { streamTo = null; }
                }
            }
        }

        byte[] Packet()
        {
            double period = FramePeriod;
            int n = (int)Math.Max(1, Math.Min(MaxFrames, Math.Round(SpeedUp * TickMs * 1000 / period)));
            // The length is read from a line: none of its bytes may be LF or CR.
            while (((n * 16) >> 8) == '\n' || ((n * 16) >> 8) == '\r') n--;
            var packet = new byte[16 + n * 16 + 24];
            packet[0] = FrameMarker;
            BitConverter.GetBytes(n * 16).CopyTo(packet, 4);
            SetHeaderChecksum(packet);
            packet[14] = (byte)'\r';
            packet[15] = (byte)'\n';
            int at = 16;
            for (int k = 0; k < n; k++, at += 16)
            {
                uint state;
                float e, i;
                Sample(period, out state, out e, out i);
                BitConverter.GetBytes(state).CopyTo(packet, at);
                BitConverter.GetBytes(0f).CopyTo(packet, at + 4);   // S_AUX: nothing connected
                BitConverter.GetBytes(i).CopyTo(packet, at + 8);
                BitConverter.GetBytes(e).CopyTo(packet, at + 12);
                clock += period;
                frames++;
            }
            BitConverter.GetBytes(RoomTemperature).CopyTo(packet, at);   // AUX1-3 stay 0 V
            int sum = Seed + FrameMarker + StreamProtocol;
            for (int k = 0; k < packet.Length - 1; k++)
                if (k != 14 && k != 15) sum += packet[k];
            packet[packet.Length - 1] = (byte)sum;
            return packet;
        }

        // Bytes 11 and 12 are free: they steer the header checksum to a printable character, so that
        // reading the header as a line never meets a line end or blank in it.
        static void SetHeaderChecksum(byte[] packet)
        {
            for (int b11 = 0; ; b11++)
                for (int b12 = 0x21; b12 < 0x7F; b12++)
                {
                    packet[11] = (byte)b11;
                    packet[12] = (byte)b12;
                    int sum = Seed;
                    for (int k = 0; k < 13; k++) sum += packet[k];
                    sum &= 0xFF;
                    if (sum > 0x20 && sum < 0x7F)
                    {
                        packet[13] = (byte)sum;
                        return;
                    }
                }
        }
    }
}
