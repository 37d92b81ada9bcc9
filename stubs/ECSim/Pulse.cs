// Potentiostat stand-in: the pulse generator, as the plug-in's step and pulse experiments program
// it. PLINIT stops any program and clears the pulse program; PLSTOP stops the pulse generator.
// PPOINT n: the last point; PDATAP i v: the level of point i (mV, or current counts); PHOLDT i t:
// its hold time (4 us; 250 us until set: the plug-in sends no PHOLDT for a time of 0, and its
// differential normal pulse names 250 us as the default); PINCRM i a b: a = 1 raises the point's
// level by PSTEPS on each loop, b = 1 marks a loop end; PLIMIT m: the number of loop ends passed
// before the program ends; PLENDM 1 holds the last level at the end, 0 leaves the cell open.
// PSTART p plays the points from p on; after the last point it loops back to point 1 (point 0 being
// the initial level) if the last point is a loop end, else it ends; it also ends at the loop end
// after the m-th. So with m = n - 1 and the loop end on the last point there are n loops, and with
// m = 1 and two loop ends (or none) a single pass, as the experiments send them and as their total
// times and calculated forms expect (the differential normal pulse sends the same program for 1 and
// 2 steps: it plays once). While it runs the pulse-active bit (0x80000) is set, the edge marker
// (0x100000) toggles at each change of point, the initial point's included (the square wave, the
// differential pulses count their edges from it), and the step-cycle bit (0x200000) with each loop.
// PPROGM? answers 0 once the last point is set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ECSim
{
    public partial class ECSimulator
    {
        const uint PulseActive = 0x80000, EdgeMarker = 0x100000, StepCycle = 0x200000;
        const double DefaultHold = 250;   // us

        void AddPulseCommands()
        {
            foreach (string name in new[] { "PDATAP", "PINCRM", "PHOLDT" }) kept[name] = 1;
            foreach (string name in new[] { "PPOINT", "PSTEPS", "PLIMIT", "PLENDM" }) kept[name] = 0;
            actions["PLINIT"] = args =>
            {
                program = null;
                Forget("PDATAP", "PINCRM", "PHOLDT", "PPOINT", "PSTEPS", "PLIMIT", "PLENDM");
                return null;
            };
            actions["PLSTOP"] = args => { StopProgram(PulseActive); return null; };
            actions["PSTART"] = args =>
            {
                int first = args.Length > 0 ? int.Parse(args[0], Inv) : 0;
                StartProgram(new WaveProgram(clock, PulseSegments(first), PulseActive, StepCycle, EdgeMarker, Number("PLENDM") == 0));
                return null;
            };
            actions["PPROGM?"] = args => (settings.ContainsKey("PPOINT") ? 0 : 1).ToString(Inv);
        }

        IEnumerable<Segment> PulseSegments(int first)
        {
            int last = Math.Max(0, (int)Number("PPOINT")), points = last + 1;
            double limit = Number("PLIMIT"), step = Number("PSTEPS");
            double[] data = PointValues("PDATAP", points);
            double[] hold = Enumerable.Range(0, points)
                .Select(k => settings.ContainsKey("PHOLDT " + k) ? Number("PHOLDT " + k) * 4 : DefaultHold).ToArray();
            double[][] increment = Enumerable.Range(0, points).Select(k => Numbers("PINCRM " + k)).ToArray();
            int loopStart = Math.Min(1, last), ends = 0, pass = 0;
            bool loops = hold.Skip(loopStart).Sum() > 0;   // a loop of no time would never end
            for (int p = Math.Min(Math.Max(0, first), last); ; )
            {
                bool raised = increment[p][0] == 1, loopEnd = increment[p].Length > 1 && increment[p][1] == 1;
                double at = data[p] + (raised ? pass * step : 0);
                yield return new Segment(hold[p], at, at, pass);
                if (loopEnd && ++ends > limit) yield break;
                if (p < last) p++;
                else if (loopEnd && loops)
                {
                    p = loopStart;
                    pass++;
                }
                else yield break;
            }
        }
    }
}
