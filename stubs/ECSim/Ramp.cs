// Potentiostat stand-in: the ramp generator, as the plug-in's CV, LSV and hold experiments program
// it. RAMPRS clears the program; RAMPPT i v sets point i (mV, or current counts); RAMPRT i r the rate
// from point i to i+1 (0.1 mV/s, or counts of the range's maximum rate / 2000); RAMPDT i t the dwell
// at point i (100 us; RAMPDT 0 is the initial dwell); SCANTP 0 repeats the pass RAMPCY more times,
// SCANTP 1 runs it once; SCANEM 0 leaves the cell open at the end, 1 holds the last point.
// RAMPST k starts program k (0 CV, 1 LSV, 3 timed hold: the program above; 2: hold point 0 until
// stopped); RAMPEN stops it. While it runs the ramp-active bit (0x800) is set, and the ramp-cycle bit
// (0x1000) toggles with each pass. RAMPPG? k answers 0 when the points program k needs are set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ECSim
{
    public partial class ECSimulator
    {
        const uint RampActive = 0x800, RampCycle = 0x1000;
        const int InfiniteHold = 2;

        void AddRampCommands()
        {
            foreach (string name in new[] { "RAMPPT", "RAMPRT", "RAMPDT" }) kept[name] = 1;
            foreach (string name in new[] { "RAMPCY", "SCANTP", "SCANEM" }) kept[name] = 0;
            actions["RAMPRS"] = args =>
            {
                StopProgram(RampActive);
                Forget("RAMPPT", "RAMPRT", "RAMPDT", "RAMPCY");
                return null;
            };
            actions["RAMPST"] = args =>
            {
                int type = int.Parse(args[0], Inv);
                StartProgram(new WaveProgram(clock, RampSegments(type), RampActive, RampCycle, 0, Number("SCANEM") == 0));
                return null;
            };
            actions["RAMPEN"] = args => { StopProgram(RampActive); return null; };
            actions["RAMPPG?"] = args =>
            {
                int type = int.Parse(args[0], Inv);
                return (type >= 0 && type <= 3 && Points("RAMPPT") >= (type < InfiniteHold ? 2 : 1) ? 0 : 1).ToString(Inv);
            };
        }

        // 1 + the highest point index set with this command.
        int Points(string name)
        {
            return settings.Keys.Where(key => key.StartsWith(name + " "))
                .Select(key => int.Parse(key.Substring(name.Length + 1), Inv) + 1).DefaultIfEmpty(0).Max();
        }

        double[] PointValues(string name, int points)
        {
            return Enumerable.Range(0, points).Select(k => Number(name + " " + k)).ToArray();
        }

        IEnumerable<Segment> RampSegments(int type)
        {
            int points = Math.Max(1, Points("RAMPPT"));
            double[] at = PointValues("RAMPPT", points), rate = PointValues("RAMPRT", points);
            double[] dwell = PointValues("RAMPDT", points).Select(t => t * 100).ToArray();
            double perMicrosecond = RateUnit / 1e6;
            if (type == InfiniteHold)
            {
                yield return new Segment(double.PositiveInfinity, at[0], at[0], 0);
                yield break;
            }
            int passes = Number("SCANTP") == 0 ? 1 + (int)Number("RAMPCY") : 1;
            yield return new Segment(dwell[0], at[0], at[0], 0);
            for (int pass = 0; pass < passes; pass++)
                for (int k = 1; k < points; k++)
                {
                    double speed = rate[k - 1] * perMicrosecond;   // a zero rate steps at once
                    yield return new Segment(speed > 0 ? Math.Abs(at[k] - at[k - 1]) / speed : 0, at[k - 1], at[k], pass);
                    yield return new Segment(dwell[k], at[k], at[k], pass);
                }
        }
    }
}
