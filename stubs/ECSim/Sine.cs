// Potentiostat stand-in: the sine generator of the sine and impedance experiments. EISAMP a (peak,
// mV or current counts), EISFRQ f (uHz) and EISOFS o (mV or counts) are kept; EISRST clears them.
// While the cell is enabled (CEENAB 1) and a frequency is set, the cell gets o + a sin(2 pi f t)
// instead of the programs' level, and the stream carries it. EISOUT selects how the device would
// report its own EIS results; this one reports none, the plug-in works from the stream.
using System;

namespace ECSim
{
    public partial class ECSimulator
    {
        double phase;   // radians, of the next frame

        void AddSineCommands()
        {
            foreach (string name in new[] { "EISAMP", "EISFRQ", "EISOFS" }) kept[name] = 0;
            actions["EISRST"] = args => { Forget("EISAMP", "EISFRQ", "EISOFS"); return null; };
            actions["EISOUT"] = args => null;
        }

        bool SineOn { get { return Number("CEENAB") == 1 && Number("EISFRQ") > 0; } }

        // The sine's value in this frame; the phase then moves on by one frame period (us).
        double NextSine(double period)
        {
            double value = Number("EISAMP") * Math.Sin(phase);
            phase = (phase + 2 * Math.PI * Number("EISFRQ") * 1e-12 * period) % (2 * Math.PI);
            return value;
        }
    }
}
