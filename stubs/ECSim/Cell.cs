// Potentiostat stand-in: the dummy cell, a resistor (1 kOhm unless the command line says otherwise),
// and the state word of each frame. In potentiostat mode (ECMODE 0) the applied value is a potential
// in mV and I = E / R; in galvanostat mode (ECMODE 1) it is a current in counts of the range's full
// scale / 2000, the full scale being the plug-in's GetMaxCurrent (twice the range, the 1 A range
// once), and E = I * R. The applied value comes from the running ramp or pulse program (a
// WaveProgram), or from the sine generator; after a program it holds its last level, or leaves the
// cell open (E = 0, I = 0) when the program was told to end at open circuit.
// State word: I range (IRANGE, bits 4-7), voltmeter range (EADCRG, bits 8-10), averaging exponent
// (bits 15-18), sample counter (bits 24-31), and the program's bits.
using System;
using System.Collections.Generic;

namespace ECSim
{
    public partial class ECSimulator
    {
        static readonly double[] RangeMilliamps = { 1000, 100, 10, 1, 0.1, 0.01, 1e-3, 1e-4, 1e-5, 1e-6 };
        static readonly double[] MaxRateMilliampsPerSecond = { 1000, 200, 20, 2, 0.2, 0.02, 2e-3, 2e-4, 2e-5, 2e-6 };
        WaveProgram program;   // the running or last ramp or pulse program
        double level;          // the applied value: mV, or current counts
        bool open;             // the cell is disconnected
        public double DriftOhmsPerSecond;   // the resistor's growth with the clock (0: steady)

        bool Galvanostat { get { return Number("ECMODE") == 1; } }

        int Range { get { return Math.Max(1, Math.Min(10, (int)Number("IRANGE"))); } }

        double FullScaleMilliamps { get { return RangeMilliamps[Range - 1] * (Range == 1 ? 1 : 2); } }

        // Level units per second for one count of a ramp rate: 0.1 mV/s, or in galvanostat mode the
        // range's maximum rate / 2000.
        double RateUnit { get { return Galvanostat ? MaxRateMilliampsPerSecond[Range - 1] / FullScaleMilliamps : 0.1; } }

        void StartProgram(WaveProgram next)
        {
            program = next;
            open = false;
        }

        // Stops a running program of this kind; the level it reached stays applied.
        void StopProgram(uint activeBit)
        {
            if (program != null && program.ActiveBit == activeBit) program = null;
        }

        // The frame at the clock's time: its state word, E in V and I in A.
        void Sample(double period, out uint state, out float e, out float i)
        {
            state = (uint)Range << 4 | (uint)Number("EADCRG") << 8 | (uint)Number("AVGEXP") << 15 | frames << 24;
            if (program != null) state |= program.Play(clock - program.Start, ref level, ref open);
            double dc = level, ac = 0;
            bool sine = SineOn;
            if (sine)
            {
                dc = Number("EISOFS");
                ac = NextSine(period);
            }
            else phase = 0;
            if (open && !sine)
            {
                e = i = 0;
                return;
            }
            // The current channel carries the sine's part with the sign the device gives it, opposite
            // to E / R: ECSweepSine negates the current before its DFT so that a resistor reads 0
            // degrees, and ECSweepSineCalibration fits that phase about 0 on a known load. (The
            // device's DC current would carry the same sign; the ramp and pulse jobs read I = E / R.)
            double ohms = resistance + DriftOhmsPerSecond * clock / 1e6;
            if (Galvanostat)
            {
                double amps = FullScaleMilliamps / 2000 / 1000;
                e = (float)((dc + ac) * amps * ohms);
                i = (float)((dc - ac) * amps);
            }
            else
            {
                e = (float)((dc + ac) / 1000);
                i = (float)((dc - ac) / 1000 / ohms);
            }
        }

        // A part of a program: Duration us going from From to To (levels), in loop Pass.
        sealed class Segment
        {
            public readonly double Duration, From, To;
            public readonly int Pass;

            public Segment(double duration, double from, double to, int pass)
            {
                Duration = duration;
                From = from;
                To = to;
                Pass = pass;
            }
        }

        // A ramp or pulse program played from Start (us on the clock): its active bit is set from
        // the start until the last segment has passed (in the start frame at least), its cycle bit
        // toggles with each loop, and its edge bit (pulses) toggles at each change to a new segment.
        sealed class WaveProgram
        {
            public readonly double Start;
            public readonly uint ActiveBit;
            readonly uint cycleBit, edgeBit;
            readonly bool endOpen;
            readonly IEnumerator<Segment> segments;
            Segment current;
            double begin, end;   // us since Start
            int held;            // segments with a duration entered so far
            bool ended;

            public WaveProgram(double start, IEnumerable<Segment> program, uint activeBit, uint cycleBit, uint edgeBit, bool endOpen)
            {
                Start = start;
                segments = program.GetEnumerator();
                ActiveBit = activeBit;
                this.cycleBit = cycleBit;
                this.edgeBit = edgeBit;
                this.endOpen = endOpen;
            }

            public uint Play(double elapsed, ref double level, ref bool open)
            {
                while (!ended && elapsed >= end)
                {
                    if (!segments.MoveNext())
                    {
                        ended = true;
                        open |= endOpen;
                        break;
                    }
                    current = segments.Current;
                    begin = end;
                    end += current.Duration;
                    if (current.Duration > 0) held++;
                }
                if (current == null) return ended && elapsed > 0 ? 0 : ActiveBit;
                level = ended || current.Duration == 0 || double.IsInfinity(current.Duration) ? current.To
                    : current.From + (current.To - current.From) * (elapsed - begin) / current.Duration;
                return (ended && elapsed > 0 ? 0 : ActiveBit) | (current.Pass % 2 == 1 ? cycleBit : 0)
                       | (held > 0 && held % 2 == 0 ? edgeBit : 0);
            }
        }
    }
}
