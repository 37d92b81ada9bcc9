// Potentiostat stand-in: the impedance calibration table and the field calibration session.
// $MGCAL r c v / $PZCAL r c v keep coefficient c (0-2) of current range r (1-10) for magnitude and
// phase; MAGCAL? r c / PHZCAL? r c return them (0 until set); $CALSV would store the table in the
// device's non-volatile memory, which this one does not have: the table lives as long as the process.
// Field calibration, as EC301CalibrationTool runs it: $FCOPN? opens a session (in diagnostic mode
// only) and puts the device in calibrate mode (ECMODE 3); $FCSTP? gives the number of steps, $FCLPO? i
// and $FCLPI? i a step's outer and inner loops; $FCBEG? i, $FCLOP? i o n and $FCEND? i begin, run and
// end a step's loops; $FCCLO? closes the session. Each answers 0, or 1 when out of order.
using System;

namespace ECSim
{
    public partial class ECSimulator
    {
        // Outer x inner loops of each step: the 3 voltmeter ranges and the 10 current ranges, each
        // measured for its offset and its gain.
        static readonly int[,] FieldSteps = { { 3, 2 }, { 10, 2 } };
        bool sessionOpen;
        int stepBegun = -1;

        void AddCalibrationCommands()
        {
            kept["MGCAL"] = 2;
            kept["PZCAL"] = 2;
            actions["MAGCAL?"] = args => CalibrationValue("MGCAL", args);
            actions["PHZCAL?"] = args => CalibrationValue("PZCAL", args);
            actions["CALSV"] = args => null;
            actions["FCSTP?"] = args => FieldSteps.GetLength(0).ToString(Inv);
            actions["FCLPO?"] = args => FieldSteps[FieldStep(args[0]), 0].ToString(Inv);
            actions["FCLPI?"] = args => FieldSteps[FieldStep(args[0]), 1].ToString(Inv);
            actions["FCOPN?"] = args =>
            {
                if (sessionOpen || Number("DIAGMD") != 1) return "1";
                sessionOpen = true;
                settings["ECMODE"] = "3";
                return "0";
            };
            actions["FCBEG?"] = args =>
            {
                int step = FieldStep(args[0]);
                if (!sessionOpen || stepBegun >= 0) return "1";
                stepBegun = step;
                return "0";
            };
            actions["FCLOP?"] = args => sessionOpen && stepBegun == FieldStep(args[0]) ? "0" : "1";
            actions["FCEND?"] = args =>
            {
                if (!sessionOpen || stepBegun != FieldStep(args[0])) return "1";
                stepBegun = -1;
                return "0";
            };
            actions["FCCLO?"] = args =>
            {
                if (!sessionOpen) return "1";
                sessionOpen = false;
                stepBegun = -1;
                return "0";
            };
        }

        string CalibrationValue(string name, string[] args)
        {
            int range = int.Parse(args[0], Inv), coefficient = int.Parse(args[1], Inv);
            if (range < 1 || range > 10 || coefficient < 0 || coefficient > 2) throw new ArgumentOutOfRangeException();
            return Setting(Key(name, args));
        }

        static int FieldStep(string text)
        {
            int step = int.Parse(text, Inv);
            if (step < 0 || step >= FieldSteps.GetLength(0)) throw new ArgumentOutOfRangeException();
            return step;
        }
    }
}
