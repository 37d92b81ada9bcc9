/*
 * Runs the sine and swept-sine actions, the calibration sweep, the calibration coefficient table
 * and the field calibration tool against a simulated device reached over TCP, and also checks two
 * numeric routines by calling them directly. Most tests build an ECBench, add actions to its
 * project with Add, run them with Run and read the returned blobs through ECBench.Values. Some
 * tests read the simulator's private clock by reflection to tell whether the device is still
 * streaming. Ask queries device state on a separate connection, and the non-public Workup and
 * PrepareFrequency are called by reflection, with their out arguments read back from the argument
 * array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using DorviDor;
using ECUtilLib;
using NORRELIXInstrumentPool;
using Xunit;

/// <summary>
/// The sine, the impedance sweep, the calibration sweep, the calibration table and the field
/// calibration tool, against the potentiostat stand-in.
/// </summary>
public class ECSineTests
{
    /// <summary>
    /// Adds a swept sine to the bench's project with both settle times cut to 10 ms, so a run
    /// spends its time on the measured cycles. Start may lie above stop, and equal start and stop
    /// with 2 points still give a single point, as the tests below show.
    /// </summary>
    static ECSweepSine Sweep(ECBench bench, double fromHz, double toHz, int points)
    {
        ECSweepSine sweep = bench.Add<ECSweepSine>();
        sweep.FrequencyStart = new FrequencyObservable(fromHz, FrequencyUnits.Hz);
        sweep.FrequencyStop = new FrequencyObservable(toHz, FrequencyUnits.Hz);
        sweep.PointNumber = points;
        sweep.SettleTime = new TimeObservable(10, TimeUnits.msec);
        sweep.SettleFrequencyTime = new TimeObservable(10, TimeUnits.msec);
        return sweep;
    }

    static double Single(List<LabDataBlob> blobs, int index, string tag, LabUnits unit)
    {
        // Reads one blob's value for tag in unit. Single throws unless that blob holds exactly one
        // such value, so a point that reports a tag twice or not at all fails the test.
        return ECBench.Values(new[] { blobs[index] }, tag, unit).Single();
    }

    // A query sent to the stand-in on a connection of its own, as a second program would.
    static string Ask(ECBench bench, string query)
    {
        // A new connection for each query, so the answer cannot mix with data the bench's own link
        // is reading. It is closed once the answer line is in.
        using (TcpClient client = new TcpClient("127.0.0.1", bench.Device.Port))
        {
            // AutoFlush sends the query at once. Without it the text could sit in the writer while
            // ReadLine waits for an answer that never comes.
            StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            writer.Write(query + "\r\n");
            // ReadLine returns one answer line without its line end, which the callers compare as
            // a bare string such as "0" or "3".
            return new StreamReader(client.GetStream()).ReadLine();
        }
    }

    [Fact]
    public void SineDrivesTheCellWithItsAmplitudeOffsetAndFrequency()
    {
        using (ECBench bench = new ECBench())
        {
            // An amplitude of 50 mV about a 20 mV offset puts E between 20 + 50 = 70 mV and 20 -
            // 50 = -30 mV. At 10 Hz, the 1 s settle time holds about 10 cycles.
            ECSine sine = bench.Add<ECSine>();
            sine.E0 = new VoltageObservable(50, VoltageUnits.mV);
            sine.DCOffset = new VoltageObservable(20, VoltageUnits.mV);
            sine.Freq = new FrequencyObservable(10, FrequencyUnits.Hz);
            sine.SettleTime = new TimeObservable(1, TimeUnits.sec);

            List<LabDataBlob> blobs = bench.Run();

            List<double> e = ECBench.Values(blobs, ObservableTag.E, VoltageUnits.mV);
            List<double> i = ECBench.Values(blobs, ObservableTag.I, CurrentUnits.mA);
            List<double> t = ECBench.Values(blobs, ObservableTag.T, TimeUnits.sec);
            // No message box may have been raised during the run.
            Assert.Empty(bench.Boxes.Texts);
            // The last sample's time shows the run lasted the 1 s settle time, with 0.1 s of
            // slack.
            Assert.InRange(t.Last(), 0.99, 1.1);
            Assert.InRange(e.Max(), 69, 70.01);
            Assert.InRange(e.Min(), -30.01, -29);
            // Once the cell is on, I = 20 mV / R, less the sine's part over R: the device gives
            // the sine's current the sign opposite to E / R.
            List<int> on = Enumerable.Range(0, e.Count).Where(k => e[k] != 0 || i[k] != 0).ToList();
            Assert.InRange(on.Count, e.Count * 0.8, e.Count);
            foreach (int k in on)
                Assert.Equal((20 - (e[k] - 20)) / 1000, i[k], 5);
            // Counts upward crossings of the 20 mV offset. 10 Hz over 1 s gives 10, allowing one
            // either way for where the run starts and ends.
            int rising = Enumerable.Range(1, e.Count - 1).Count(k => e[k - 1] < 20 && e[k] >= 20);
            Assert.InRange(rising, 9, 11);
        }
    }

    [Fact]
    public void SweepSineReadsTheDummyCellAndSettlesItsCyclesAtEachFrequency()
    {
        using (ECBench bench = new ECBench())
        {
            // Two points from 200 to 400 Hz land exactly on 200 and 400 Hz, which the loop checks
            // as 200 * (k + 1).
            ECSweepSine sweep = Sweep(bench, 200, 400, 2);
            // 400 settle cycles last 400 / 200 = 2 s at the first frequency and 400 / 400 = 1 s at
            // the second.
            sweep.nSettleCycles = 400;

            List<LabDataBlob> blobs = bench.Run();

            Assert.Empty(bench.Boxes.Texts);
            Assert.Equal(2, blobs.Count);
            for (int k = 0; k < 2; k++)
            {
                Assert.Equal(200.0 * (k + 1), Single(blobs, k, ObservableTag.F, FrequencyUnits.Hz), 3);
                // The default cell reads as a pure 1000 ohm resistor: |Z| and ZR are 1000, and ZI
                // and the phase are 0, each to one decimal.
                Assert.Equal(1000, Single(blobs, k, ObservableTag.Z, ResistanceUnits.Ohm), 1);
                Assert.Equal(1000, Single(blobs, k, ObservableTag.ZR, ResistanceUnits.Ohm), 1);
                Assert.Equal(0, Single(blobs, k, ObservableTag.ZI, ResistanceUnits.Ohm), 1);
                Assert.Equal(0, Single(blobs, k, ObservableTag.PHASE, AngleUnits.Degrees), 1);
            }
            // The device streamed through 400 settle cycles at each frequency (2 s + 1 s), beside
            // the 18 integration cycles.
            double streamed = (double)typeof(ECSim.ECSimulator).GetField("clock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bench.Device);
            // The clock is in microseconds of streamed data. 3 s of settling plus 18 / 200 + 18 /
            // 400 = 0.135 s of integration is about 3.1e6, inside 3e6 to 4e6.
            Assert.InRange(streamed, 3.0e6, 4.0e6);
        }
    }

    [Fact]
    public void CalibrationSweepFitsTheLoadAndWritesTheCoefficients()
    {
        // The load reads 1010 ohm at every frequency, so the fitted magnitude has no slope (a1 =
        // 0) and a constant a0 of 10 ohm, as asserted below.
        using (ECBench bench = new ECBench(1010))
        {
            ECSweepSineCalibration calibration = bench.Add<ECSweepSineCalibration>();
            calibration.FrequencyStart = new FrequencyObservable(100, FrequencyUnits.Hz);
            calibration.FrequencyStop = new FrequencyObservable(400, FrequencyUnits.Hz);
            calibration.PointNumber = 3;
            calibration.SettleTime = new TimeObservable(10, TimeUnits.msec);
            calibration.SettleFrequencyTime = new TimeObservable(10, TimeUnits.msec);

            List<LabDataBlob> blobs = bench.Run();

            // Exactly one message box is raised, asking to check the external load against the
            // action's Resistor value. Any other box fails the test.
            Assert.Equal(new[] { "Please, verify that the external load is " + calibration.Resistor }, bench.Boxes.Texts);
            // Rounding to 0.1 ohm lets all three points compare exactly with 1010.
            Assert.Equal(new[] { 1010.0, 1010, 1010 }, ECBench.Values(blobs, ObservableTag.Z, ResistanceUnits.Ohm).Select(z => Math.Round(z, 1)));
            Assert.Equal(10, calibration.A0_mag, 3);
            Assert.Equal(0, calibration.A1_mag, 3);
            Assert.Equal(0, calibration.A0_phase, 3);
            double stored;
            // The coefficients go to row 1 of the device table, with index k holding coefficient
            // k: index 0 holds A0_mag, index 1 A1_phase and index 2 A2_phase.
            Assert.True(bench.Instrument.QueryCalValue(ECInstrument.eCalType.Magnitude, 1, 0, out stored));
            Assert.Equal(calibration.A0_mag, stored, 5);
            Assert.True(bench.Instrument.QueryCalValue(ECInstrument.eCalType.Phase, 1, 1, out stored));
            Assert.Equal(calibration.A1_phase, stored, 5);
            // Each write was acknowledged (errlst? 0), so the instrument's own table holds it too.
            Assert.Equal(calibration.A0_mag, bench.Instrument.GetCalValueFromTable(ECInstrument.eCalType.Magnitude, 1, 0));
            Assert.Equal(calibration.A2_phase, bench.Instrument.GetCalValueFromTable(ECInstrument.eCalType.Phase, 1, 2));
        }
    }

    [Fact]
    public void CalibrationTableIsWrittenReadAndAppliedToAGalvanostaticSweep()
    {
        // Runs on the 1010 ohm load. Only the row 4 entries bear on the sweep below; the row 1 and
        // row 10 entries exercise writing and reading other rows.
        using (ECBench bench = new ECBench(1010))
        {
            ECInstrument instrument = bench.Instrument;
            Assert.True(instrument.SetCalValue(ECInstrument.eCalType.Magnitude, 4, 0, 6));
            Assert.True(instrument.SetCalValue(ECInstrument.eCalType.Magnitude, 4, 1, 0.02));   // per Hz
            Assert.True(instrument.SetCalValue(ECInstrument.eCalType.Phase, 4, 0, 5));
            Assert.True(instrument.SetCalValue(ECInstrument.eCalType.Magnitude, 1, 0, 500));
            // A coefficient as small as -1.5e-7 must come back exactly equal from the query below,
            // so the device keeps it without rounding.
            Assert.True(instrument.SetCalValue(ECInstrument.eCalType.Phase, 10, 2, -1.5e-7));
            Assert.True(instrument.SaveCal());
            double value;
            Assert.True(instrument.QueryCalValue(ECInstrument.eCalType.Magnitude, 4, 1, out value));
            Assert.Equal(0.02, value);
            Assert.True(instrument.QueryCalValue(ECInstrument.eCalType.Phase, 10, 2, out value));
            Assert.Equal(-1.5e-7, value);
            // The table the instrument keeps, filled again from the device.
            instrument.SetCalValueToTable(ECInstrument.eCalType.Phase, 10, 2, 0);
            // Zeroing the local entry first shows that ReadCalValues refills the table from the
            // device instead of leaving the earlier value in place.
            Assert.True(instrument.ReadCalValues(new BackgroundWorker()));
            Assert.Equal(-1.5e-7, instrument.GetCalValueFromTable(ECInstrument.eCalType.Phase, 10, 2));
            Assert.Equal(6, instrument.GetCalValueFromTable(ECInstrument.eCalType.Magnitude, 4, 0));

            // A galvanostatic sweep at 200 Hz on the 1 mA range (row 4; 2000 counts are 2 mA): the
            // table takes 6 + 0.02 * 200 = 10 ohm off |Z| and 5 degrees off the phase, and the
            // device gets the current offset in counts, not the hidden voltage offset.
            ECSweepSine sweep = Sweep(bench, 200, 200, 2);
            // Galvanostatic mode on current range index 3, which uses row 4 of the table, one
            // above the index.
            sweep.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            sweep.InstrumentSettings.currentRangeIndex = 3;
            sweep.I0 = new CurrentObservable(0.1, CurrentUnits.mA);
            // 0.05 mA at 2000 counts per 2 mA is 1 count per uA, so the device must report an
            // offset of 50 counts.
            sweep.IOffset = new CurrentObservable(0.05, CurrentUnits.mA);
            // The 30 mV voltage offset is set so that, if it were sent in this mode, the probe
            // would read a value other than 50.
            sweep.VOffset = new VoltageObservable(30, VoltageUnits.mV);
            List<string> offsets = new List<string>();
            bool running = true;
            // A second thread polls the offset on its own connection every 50 ms while the run
            // goes on. Readings of 0 are dropped, so only offsets actually set are kept.
            Thread probe = new Thread(() =>
            {
                while (running)
                {
                    string offset = Ask(bench, "EISOFS?");
                    if (offset != "0") offsets.Add(offset);
                    Thread.Sleep(50);
                }
            });
            probe.Start();

            List<LabDataBlob> blobs;
            // The finally clears running and joins the probe even when Run throws, so the polling
            // thread never outlives the bench.
            try { blobs = bench.Run(); }
            finally { running = false; probe.Join(); }

            Assert.Empty(bench.Boxes.Texts);
            // Equal start and stop give one point although two were asked for.
            Assert.Single(blobs);
            // 1010 - 10 = 1000 ohm and 0 - 5 = -5 degrees, within 1 ohm and 0.1 degree.
            Assert.InRange(Single(blobs, 0, ObservableTag.Z, ResistanceUnits.Ohm), 999, 1001);
            Assert.InRange(Single(blobs, 0, ObservableTag.PHASE, AngleUnits.Degrees), -5.1, -4.9);
            // At least one nonzero reading must have been caught, and every one must be 50 counts.
            Assert.NotEmpty(offsets);
            Assert.All(offsets, offset => Assert.Equal("50", offset));
        }
    }

    [Fact]
    public void WorkupFindsTheImpedanceOfAKnownSignal()
    {
        // 1 kHz sampled every 16 us over 18 cycles: E = 5 + 10 sin(wt + a) mV and the (already
        // negated) current 0.004 sin(wt + b) mA, so |Z| = 2500 ohm and the phase is a - b, folded
        // into +-180 degrees.
        MethodInfo workup = typeof(ECSweepSine).GetMethod("Workup", BindingFlags.NonPublic | BindingFlags.Instance);
        // Each row gives E's phase, the current's phase and the expected phase: 20 - (-40) = 60,
        // and 170 - (-170) = 340, which folds to -20.
        foreach (double[] phases in new[] { new[] { 20.0, -40.0, 60.0 }, new[] { 170.0, -170.0, -20.0 } })
        {
            List<TimeObservable> t = new List<TimeObservable>();
            List<VoltageObservable> e = new List<VoltageObservable>();
            List<CurrentObservable> i = new List<CurrentObservable>();
            // 16 us steps from 0 to below 18000 us give 1125 samples.
            for (double us = 0; us < 18000; us += 16)
            {
                // w reaches 2 pi at 1000 us, so the signal runs at 1 kHz and the 18000 us span
                // holds 18 whole cycles.
                double w = 2 * Math.PI * us * 1e-3;
                t.Add(new TimeObservable(us, TimeUnits.usec));
                // The 5 mV DC part on E must not reach the result. Only the 10 mV amplitude
                // counts, and 10 mV / 0.004 mA = 2500 ohm.
                e.Add(new VoltageObservable(5 + 10 * Math.Sin(w + phases[0] * Math.PI / 180), VoltageUnits.mV));
                i.Add(new CurrentObservable(0.004 * Math.Sin(w + phases[1] * Math.PI / 180), CurrentUnits.mA));
            }
            // The last four slots are out arguments. Invoke writes them back into this array in
            // the order ZR, ZI, |Z| and phase, which the asserts below read.
            object[] args = { 1000000000L, t, e, i, 0.0, 0.0, 0.0, 0.0 };
            workup.Invoke(new ECSweepSine(), args);

            Assert.Equal(2500, (double)args[6], 0);
            Assert.Equal(phases[2], (double)args[7], 1);
            // ZR and ZI are |Z| times the cosine and sine of the phase: for 60 degrees, 1250 and
            // about 2165 ohm.
            Assert.Equal(2500 * Math.Cos(phases[2] * Math.PI / 180), (double)args[4], 0);
            Assert.Equal(2500 * Math.Sin(phases[2] * Math.PI / 180), (double)args[5], 0);
        }
    }

    [Fact]
    public void LeastSquareFitRecoversAQuadraticOverASweepsFrequencies()
    {
        // 50 frequencies spaced evenly on a log scale, from 10 Hz at k = 0 to 10 * 10^4 = 100 kHz
        // at k = 49.
        List<double> f = Enumerable.Range(0, 50).Select(k => 10 * Math.Pow(10, k * 4.0 / 49)).ToList();
        // An exact quadratic, so least squares must return its own coefficients: a0 = 0.5, a1 =
        // 2e-4, a2 = -3e-9.
        List<double> y = f.Select(x => 0.5 + 2e-4 * x - 3e-9 * x * x).ToList();
        double a0 = 0, a1 = 0, a2 = 0;

        Utils.FitLeastSquare(f, y, ref a0, ref a1, ref a2);

        // Tolerances are decimal places scaled to each coefficient. a2 is checked to 14 places
        // because it is of order 1e-9 and multiplies x squared, which reaches 1e10.
        Assert.Equal(0.5, a0, 6);
        Assert.Equal(2e-4, a1, 9);
        Assert.Equal(-3e-9, a2, 14);
    }

    [Fact]
    public void CalibrationToolRunsEveryStepsLoopsAndRestoresTheMode()
    {
        using (ECBench bench = new ECBench())
        {
            EC301CalibrationTool tool = (EC301CalibrationTool)bench.Instrument.GetCalibrationTool();
            // Opening the session puts the device in mode 3, as the separate query sees.
            Assert.True(tool.OpenCalSession());
            Assert.Equal("3", Ask(bench, "ECMODE?"));
            int steps = tool.GetCalibrationStepsCount();
            Assert.Equal(2, steps);
            // The total counts every inner run of every step: 3 * 2 + 10 * 2 = 26, the same as the
            // runs counted by the loops below.
            Assert.Equal(3 * 2 + 10 * 2, tool.GetTotalCalibrationStepsCount());
            int runs = 0;
            for (int step = 0; step < steps; step++)
            {
                // Each step is bracketed by BeginLoop and EndLoop, with RunStep called for every
                // outer and inner index between them.
                Assert.True(tool.BeginLoop(step));
                for (int outer = 0; outer < tool.GetNumberOfOuterLoops(step); outer++)
                    for (int inner = 0; inner < tool.GetNumberOfInnerLoops(step); inner++, runs++)
                        Assert.True(tool.RunStep(step, outer, inner));
                Assert.True(tool.EndLoop(step));
            }
            Assert.Equal(26, runs);
            // Closing puts both device modes back to 0.
            Assert.True(tool.CloseCalSession());
            Assert.Equal("0", Ask(bench, "ECMODE?"));
            Assert.Equal("0", Ask(bench, "DIAGMD?"));
        }
    }

    [Fact]
    public void CalibrationSessionReportsAFailedCloseAndOpensAgainAfterIt()
    {
        using (ECBench bench = new ECBench())
        {
            EC301CalibrationTool tool = (EC301CalibrationTool)bench.Instrument.GetCalibrationTool();
            Assert.True(tool.OpenCalSession());
            Assert.Equal("0", Ask(bench, "$FCCLO?"));   // the device ends the session behind the tool

            // With the session already ended on the device, closing reports failure instead of
            // success.
            Assert.False(tool.CloseCalSession());
            // A failed close still leaves the tool able to open a new session and run a step's
            // bracket inside it.
            Assert.True(tool.OpenCalSession());
            Assert.True(tool.BeginLoop(0));
            Assert.True(tool.EndLoop(0));
            Assert.True(tool.CloseCalSession());
        }
    }

    [Fact]
    public void SineAndSweepKeepTheirSettingsThroughSaveAndLoad()
    {
        // connect: false needs no device, since only the project's serialized form is exercised.
        using (ECBench bench = new ECBench(connect: false))
        {
            ECSine sine = bench.Add<ECSine>();
            sine.E0 = new VoltageObservable(30, VoltageUnits.mV);
            sine.Freq = new FrequencyObservable(5, FrequencyUnits.Hz);
            sine.DCOffset = new VoltageObservable(10, VoltageUnits.mV);
            ECSweepSine sweep = bench.Add<ECSweepSine>();
            sweep.AverageNumber = 3;
            sweep.I0 = new CurrentObservable(0.2, CurrentUnits.mA);
            sweep.IOffset = new CurrentObservable(0.05, CurrentUnits.mA);
            sweep.FrequencyRangeSettings.SamplingRateRange2 = new TimeObservable(64, TimeUnits.usec);

            // The project is written with BinaryFormatter and read back as a new object graph, so
            // each action and its settings must survive serialization.
            MemoryStream file = new MemoryStream();
            new BinaryFormatter().Serialize(file, bench.Project);
            file.Position = 0;
            LabProject loaded = (LabProject)new BinaryFormatter().Deserialize(file);

            // Actions keep their order: index 0 is the sine and index 1 the sweep.
            sine = (ECSine)loaded.Actions[0];
            Assert.Equal(30, sine.E0.getValue(VoltageUnits.mV), 6);
            Assert.Equal(5, sine.Freq.getValue(FrequencyUnits.Hz), 6);
            Assert.Equal(10, sine.DCOffset.getValue(VoltageUnits.mV), 6);
            sweep = (ECSweepSine)loaded.Actions[1];
            Assert.Equal(3, sweep.AverageNumber);
            Assert.Equal(0.2, sweep.I0.getValue(CurrentUnits.mA), 6);
            Assert.Equal(0.05, sweep.IOffset.getValue(CurrentUnits.mA), 6);
            // 100 Hz falls in the second sampling range, so the 64 us set before saving comes
            // back.
            Assert.Equal(64, sweep.FrequencyRangeSettings.GetSamplingRateForFrequency(100));
            // Setting range 1 after loading shows the loaded range settings still take changes.
            // 0.5 Hz falls in that first range.
            sweep.FrequencyRangeSettings.SamplingRateRange1 = new TimeObservable(2048, TimeUnits.usec);
            Assert.Equal(2048, sweep.FrequencyRangeSettings.GetSamplingRateForFrequency(0.5));
        }
    }

    // The host's display fails on the first data it is given: the run reports it, and the device
    // was told to stop streaming all the same.
    [Theory, InlineData(false), InlineData(true)]
    public void ARunWhoseProcessingThrowsStillStopsTheStream(bool sweep)
    {
        using (ECBench bench = new ECBench())
        {
            if (sweep)
                Sweep(bench, 200, 400, 2);
            else
                bench.Add<ECSine>();
            // Every progress event throws, so the first data handed to the host fails.
            bench.Project.Progress += (s, e) => { throw new InvalidOperationException("display failed"); };

            // The exception does not escape Run. It is shown as exactly one message box, as the
            // next assert checks.
            bench.Run(20000);   // the run drains the stream when it ends

            Assert.Equal(new[] { "display failed" }, bench.Boxes.Texts);
            FieldInfo clock = typeof(ECSim.ECSimulator).GetField("clock", BindingFlags.NonPublic | BindingFlags.Instance);
            // Equal clock readings 300 ms apart show the device is no longer streaming.
            double stopped = (double)clock.GetValue(bench.Device);
            Thread.Sleep(300);
            Assert.Equal(stopped, (double)clock.GetValue(bench.Device));
        }
    }

    [Fact]
    public void SweepSineRunsDownFromAStartAboveItsStop()
    {
        using (ECBench bench = new ECBench())
        {
            // With start above stop, the sweep runs downward: 400 Hz, then 200 Hz.
            Sweep(bench, 400, 200, 2);

            List<LabDataBlob> blobs = bench.Run();

            Assert.Empty(bench.Boxes.Texts);
            Assert.Equal(new[] { 400.0, 200 }, ECBench.Values(blobs, ObservableTag.F, FrequencyUnits.Hz).Select(f => Math.Round(f, 3)));
            Assert.All(ECBench.Values(blobs, ObservableTag.Z, ResistanceUnits.Ohm), z => Assert.Equal(1000, z, 1));
        }
    }

    // A load that grows with time reads differently in each pass: every part of the point is the
    // mean of the passes, so ZR and |Z| still agree for a resistor.
    [Fact]
    public void AveragedSweepPointIsTheMeanOfItsPassesInEveryPart()
    {
        using (ECBench bench = new ECBench())
        {
            ECSweepSine sweep = Sweep(bench, 200, 200, 2);
            sweep.AverageNumber = 2;
            // Two passes run on a load whose resistance climbs by 1000 ohm each second, so each
            // pass reads a different |Z|.
            bench.Device.DriftOhmsPerSecond = 1000;

            List<LabDataBlob> blobs = bench.Run();

            double z = Single(blobs, 0, ObservableTag.Z, ResistanceUnits.Ohm);
            // The mean must sit clearly above the starting 1000 ohm and below 5000.
            Assert.InRange(z, 1050, 5000);
            // For a resistor each pass has ZR equal to |Z|, so the means of both parts agree to
            // the ohm.
            Assert.Equal(z, Single(blobs, 0, ObservableTag.ZR, ResistanceUnits.Ohm), 0);
        }
    }

    [Fact]
    public void SweepSineTakesFrequenciesInItsRangeAndScansItsLowestInFull()
    {
        // Used without a bench, since only its settings and PrepareFrequency are tested.
        ECSweepSine sweep = new ECSweepSine();
        // 200 kHz is out of range: both start and stop read back as 0.001 Hz.
        sweep.FrequencyStart = new FrequencyObservable(200, FrequencyUnits.kHz);
        sweep.FrequencyStop = new FrequencyObservable(200, FrequencyUnits.kHz);
        Assert.Equal(0.001, sweep.FrequencyStart.getValue(FrequencyUnits.Hz));
        Assert.Equal(0.001, sweep.FrequencyStop.getValue(FrequencyUnits.Hz));
        // An in-range value is kept as given.
        sweep.FrequencyStart = new FrequencyObservable(100, FrequencyUnits.Hz);
        Assert.Equal(100, sweep.FrequencyStart.getValue(FrequencyUnits.Hz));

        // 18 cycles of 5 mHz take 3600 s.
        MethodInfo prepare = typeof(ECSweepSine).GetMethod("PrepareFrequency", BindingFlags.NonPublic | BindingFlags.Instance);
        // At 0.005 Hz the second slot gets the scan time back: 18 / 0.005 = 3600 s = 3.6e9 us.
        object[] args = { 0.005, 0L, 0 };
        Assert.Equal(5000L, prepare.Invoke(sweep, args));
        Assert.Equal(3600000000L, args[1]);
    }

    [Fact]
    public void CalibrationSessionOpenedFromTwoThreadsAtOnceIsOpenedOnce()
    {
        using (ECBench bench = new ECBench())
        {
            EC301CalibrationTool tool = (EC301CalibrationTool)bench.Instrument.GetCalibrationTool();
            // Three rounds, each using a Barrier so that both threads call OpenCalSession
            // together.
            for (int round = 0; round < 3; round++)
            {
                bool[] opened = new bool[2];
                Barrier start = new Barrier(2);
                Thread[] threads = Enumerable.Range(0, 2).Select(k => new Thread(() => { start.SignalAndWait(); opened[k] = tool.OpenCalSession(); })).ToArray();
                foreach (Thread thread in threads) thread.Start();
                foreach (Thread thread in threads) thread.Join();

                // Both callers see the session as opened.
                Assert.Equal(new[] { true, true }, opened);
                // One close ends it and puts the device back in mode 0, so the two opens made a
                // single session.
                Assert.True(tool.CloseCalSession());
                Assert.Equal("0", Ask(bench, "ECMODE?"));
            }
        }
    }
}
