using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using DorviDor;
using NORRELIXInstrumentPool;
using Xunit;

/// <summary>
/// The step and pulse experiments, with their calculated waveforms and parameter checks, run as
/// the host joins them against the potentiostat stand-in (1 kOhm cell): the pulse program reaches
/// the device, the run ends when the pulse generator stops, and the post-processing samples the
/// stored data at the edges it finds.
/// </summary>
public class ECPulseTests
{
    const uint PulseActive = 0x80000;

    static VoltageObservable MilliVolts(double v) { return new VoltageObservable(v, VoltageUnits.mV); }

    static CurrentObservable MilliAmps(double i) { return new CurrentObservable(i, CurrentUnits.mA); }

    static TimeObservable Millis(double t) { return new TimeObservable(t, TimeUnits.msec); }

    static List<double> Raw(IEnumerable<LabDataBlob> blobs, string tag)
    {
        return blobs.SelectMany(b => Enumerable.Range(0, b.Size).Select(i => b[i])).Where(o => o != null && o.Tag == tag)
            .Select(o => o.Value).ToList();
    }

    static void Equal(double[] expected, List<double> actual, double precision = 0.01)
    {
        Assert.Equal(expected.Length, actual.Count);
        for (int k = 0; k < expected.Length; k++)
            Assert.True(Math.Abs(expected[k] - actual[k]) < precision, "item " + k + ": expected " + expected[k] + ", got " + actual[k]);
    }

    /// <summary>
    /// Runs the experiment and checks what every pulse run shows: it ends; each stored frame has
    /// the pulse generator on (frames before it are skipped, its first off frame ends the run); the
    /// data spans the experiment's total time; the cell's I = E / 1 kOhm; and the calculated form
    /// (CALC_E, or CALC_I in galvanostat mode) equals the measured level wherever it is steady.
    /// Returns the measured levels in mV (or mA) and all blobs.
    /// </summary>
    static List<double> RunPulse(ECBench bench, ECBuiltinExpt step, out List<LabDataBlob> blobs, bool galvanostat = false)
    {
        blobs = bench.Run(30000);
        List<LabDataBlob> raw = blobs.Where(b => Raw(new[] { b }, ObservableTag.E).Count == 1).ToList();
        Assert.Empty(bench.Boxes.Texts);
        Assert.True(raw.Count > 20, "only " + raw.Count + " points");
        Assert.All(Raw(raw, ObservableTag.State), s => Assert.True(((uint)s & PulseActive) != 0, "a frame without the pulse generator"));
        List<double> t = ECBench.Values(raw, ObservableTag.T, TimeUnits.msec);
        double total = step.GetTotalStepTime().getValue(TimeUnits.msec), frame = step.BinningRate.getValue(TimeUnits.msec);
        Assert.InRange(t.Last() - t.First(), total - 3 * frame, total + 3 * frame);
        List<double> e = ECBench.Values(raw, ObservableTag.E, VoltageUnits.mV), i = ECBench.Values(raw, ObservableTag.I, CurrentUnits.mA);
        for (int k = 0; k < e.Count; k++)
            Assert.True(Math.Abs(e[k] / 1000 - i[k]) < 1e-6, "I != E / R at " + t[k] + " ms");
        List<double> level = galvanostat ? i : e;
        List<double> calc = galvanostat ? ECBench.Values(raw, ObservableTag.CALC_I, CurrentUnits.mA) : ECBench.Values(raw, ObservableTag.CALC_E, VoltageUnits.mV);
        Assert.Equal(level.Count, calc.Count);
        for (int k = 3; k + 3 < level.Count; k++)
            if (Enumerable.Range(k - 3, 7).All(j => Math.Abs(level[j] - level[k]) < 1e-6))
                Assert.True(Math.Abs(calc[k] - level[k]) < (galvanostat ? 1e-4 : 0.1), "CALC " + calc[k] + " != " + level[k] + " at " + t[k] + " ms");
        return level;
    }

    /// <summary>
    /// Stores a pulse run's data in the step (in a project), a frame each 10 ms: segment k holds
    /// levels[k] mV (I = E / 1 kOhm) for frames[k] frames (4 past the array), the edge marker
    /// toggling at each new segment; the cell follows segment `lagged` one frame late, so its edge
    /// shows no direction.
    /// </summary>
    static void Store(ECAtomicStep step, double[] levels, int lagged, params int[] frames)
    {
        new LabProject().AddAction(step);   // which registers its observables
        step.BinningRate = Millis(10);   // 10240 us
        for (int k = 0, n = 0; k < levels.Length; k++)
            for (int f = 0; f < (k < frames.Length ? frames[k] : 4); f++, n++)
            {
                double e = k == lagged && f < 2 ? levels[k - 1] : levels[k];
                step.StoreObservable(new TimeObservable(ObservableTag.T, 10 * n, TimeUnits.msec));
                step.StoreObservable(new StateObservable(PulseActive | (k % 2 == 1 ? StateObservable.stepMarkerMask : 0)) { Tag = ObservableTag.State });
                step.StoreObservable(new VoltageObservable(ObservableTag.E, e, VoltageUnits.mV));
                step.StoreObservable(new CurrentObservable(ObservableTag.I, e / 1000, CurrentUnits.mA));
            }
    }

    /// <summary>The blobs a sampled observable makes from the stored data.</summary>
    static List<LabDataBlob> Sampled(ECAtomicStep step, string tag)
    {
        return step.GetObservableInfo(tag).PostProcessing(step);
    }

    /// <summary>The distinct levels in the order they were applied.</summary>
    static List<double> Levels(List<double> values)
    {
        List<double> levels = new List<double>();
        foreach (double v in values)
            if (levels.Count == 0 || Math.Abs(levels.Last() - v) > 0.01)
                levels.Add(Math.Round(v, 2));
        return levels;
    }

    [Fact]
    public void StepHoldsE1ForT1ThenE2ForT2()
    {
        using (ECBench bench = new ECBench())
        {
            ECStep step = bench.Add<ECStep>();
            step.T1 = Millis(100);
            step.T2 = Millis(150);
            step.E1 = MilliVolts(200);
            step.E2 = MilliVolts(400);
            List<LabDataBlob> blobs;
            List<double> e = RunPulse(bench, step, out blobs);
            Equal(new double[] { 200, 400 }, Levels(e));
            Assert.InRange(e.Count(v => Math.Abs(v - 200) < 0.1), 95, 102);
        }
    }

    [Fact]
    public void NormalPulseSamplesEachPulseBeforeItsFallingEdge()
    {
        using (ECBench bench = new ECBench())
        {
            ECNormalPulse np = bench.Add<ECNormalPulse>();
            np.T2 = Millis(50);
            np.T3 = Millis(50);
            np.E3 = MilliVolts(300);
            Assert.Equal(3u, np.Steps);
            List<LabDataBlob> blobs;
            List<double> e = RunPulse(bench, np, out blobs);
            Equal(new double[] { 0, 100, 0, 200, 0, 300, 0 }, Levels(e));
            Equal(new double[] { 100, 200, 300 }, ECBench.Values(blobs, ObservableTag.E_SAMPLED, VoltageUnits.mV));
            Equal(new double[] { 0.1, 0.2, 0.3 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
        }
    }

    [Fact]
    public void DownwardNormalPulseSamplesAtRisingEdgesTsBeforeThemInStoredPoints()
    {
        using (ECBench bench = new ECBench())
        {
            ECNormalPulse np = bench.Add<ECNormalPulse>();
            np.T2 = Millis(15);   // Ts = 10 ms: 5 stored points of 2048 us before the edge
            np.T3 = Millis(15);
            np.E2 = MilliVolts(-100);
            np.E3 = MilliVolts(-200);
            np.BinningRate = new TimeObservable(2048, TimeUnits.usec);
            Assert.Equal(2u, np.Steps);
            List<LabDataBlob> blobs;
            List<double> e = RunPulse(bench, np, out blobs);
            Equal(new double[] { 0, -100, 0, -200, 0 }, Levels(e));
            Equal(new double[] { -100, -200 }, ECBench.Values(blobs, ObservableTag.E_SAMPLED, VoltageUnits.mV));
            Equal(new double[] { -0.1, -0.2 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
        }
    }

    [Fact]
    public void DifferentialPulsePairsTheBaseBeforeEachPulseWithThePulse()
    {
        using (ECBench bench = new ECBench())
        {
            ECDifferentialPulse dp = bench.Add<ECDifferentialPulse>();
            dp.SettleTime = Millis(20);
            dp.T2 = Millis(40);
            dp.T3 = Millis(40);
            dp.E2 = MilliVolts(50);
            dp.E3 = MilliVolts(150);
            Assert.Equal(3u, dp.Steps);
            List<LabDataBlob> blobs;
            List<double> e = RunPulse(bench, dp, out blobs);
            Equal(new double[] { 0, 100, 50, 150, 100, 200, 150 }, Levels(e));
            Equal(new double[] { 0, 50, 100 }, ECBench.Values(blobs, ObservableTag.E_SAMPLED, VoltageUnits.mV));
            Equal(new double[] { 0, 0.1, 0.05, 0.15, 0.1, 0.2 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
            Equal(new double[] { 0.1, 0.1, 0.1 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED_DIFF, CurrentUnits.mA), 1e-5);
            // PSTART and PLINIT go without an error query while the stream runs: no stream
            // bytes were read as the reply to one.
            Assert.Equal("", bench.Instrument.ErrorMessage.Split(new[] { " ( reference command:" }, StringSplitOptions.None)[0]);
        }
    }

    [Fact]
    public void DifferentialNormalPulseSamplesForwardAndReverseBasesInCyclesOfSixEdges()
    {
        using (ECBench bench = new ECBench())
        {
            ECDifferentialNormalPulse dnp = bench.Add<ECDifferentialNormalPulse>();
            dnp.T2 = Millis(30);
            dnp.T3 = Millis(30);
            dnp.T4 = Millis(30);
            dnp.E3 = MilliVolts(50);
            dnp.E4 = MilliVolts(250);
            List<LabDataBlob> blobs;
            List<double> e = RunPulse(bench, dnp, out blobs);
            Equal(new double[] { 0, 100, 150, 0, 100, 50, 0, 150, 200, 0, 150, 100, 0, 200, 250, 0, 200, 150, 0 }, Levels(e));
            Equal(new double[] { 100, 150, 100, 50, 150, 200, 150, 100, 200, 250, 200, 150 }, ECBench.Values(blobs, ObservableTag.E_SAMPLED, VoltageUnits.mV));
            Equal(new double[] { 0.1, 0.15, 0.1, 0.05, 0.15, 0.2, 0.15, 0.1, 0.2, 0.25, 0.2, 0.15 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
            Equal(new double[] { 0.05, 0.05, 0.05 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED_FORWARD, CurrentUnits.mA), 1e-5);
            Equal(new double[] { -0.05, -0.05, -0.05 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED_REVERSED, CurrentUnits.mA), 1e-5);
            Equal(new double[] { 0.1, 0.15, 0.2 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED_NORMAL, CurrentUnits.mA), 1e-5);
            Equal(new double[] { 0.1, 0.1, 0.1 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED_NORMAL_DIFF, CurrentUnits.mA), 1e-5);
        }
    }

    [Fact]
    public void SquareWavePairsEachHalfPeriodWithTheNext()
    {
        using (ECBench bench = new ECBench())
        {
            ECSquareWave sw = bench.Add<ECSquareWave>();
            sw.T2 = Millis(60);
            sw.E2 = MilliVolts(50);
            sw.E3 = MilliVolts(100);
            sw.E4 = MilliVolts(150);
            List<LabDataBlob> blobs;
            List<double> e = RunPulse(bench, sw, out blobs);
            Equal(new double[] { 0, 100, 50, 150, 100, 200, 150 }, Levels(e));
            // The last half period ends the run, so no edge closes the last pair.
            Equal(new double[] { 75, 125 }, ECBench.Values(blobs, ObservableTag.E_SAMPLED, VoltageUnits.mV));
            Equal(new double[] { 0.1, 0.05, 0.15, 0.1 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
            Equal(new double[] { 0.05, 0.05 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED_DIFF, CurrentUnits.mA), 1e-5);
        }
    }

    [Fact]
    public void TastSamplesEachStepBeforeTheNextRisingEdge()
    {
        using (ECBench bench = new ECBench())
        {
            ECTast tast = bench.Add<ECTast>();
            tast.T2 = Millis(50);
            tast.E3 = MilliVolts(300);
            Assert.Equal(3u, tast.Steps);
            List<LabDataBlob> blobs;
            List<double> e = RunPulse(bench, tast, out blobs);
            Equal(new double[] { 0, 100, 200, 300 }, Levels(e));
            Equal(new double[] { 100, 200 }, ECBench.Values(blobs, ObservableTag.E_SAMPLED, VoltageUnits.mV));
            Equal(new double[] { 0.1, 0.2 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
        }
    }

    [Fact]
    public void GalvanostatNormalPulseAppliesTheCurrentsInCountsOfTheRange()
    {
        using (ECBench bench = new ECBench())
        {
            ECNormalPulse np = bench.Add<ECNormalPulse>();
            np.T2 = Millis(50);
            np.T3 = Millis(50);
            np.I1 = MilliAmps(0);
            np.I2 = MilliAmps(0.1);
            np.I3 = MilliAmps(0.3);
            np.InstrumentSettings.currentRangeIndex = 3;   // 1 mA: 2000 counts are 2 mA
            np.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            Assert.Equal(3u, np.Steps);
            List<LabDataBlob> blobs;
            List<double> i = RunPulse(bench, np, out blobs, true);
            Equal(new double[] { 0, 0.1, 0, 0.2, 0, 0.3, 0 }, Levels(i));
            Equal(new double[] { 0.1, 0.2, 0.3 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
            Equal(new double[] { 100, 200, 300 }, ECBench.Values(blobs, ObservableTag.E_SAMPLED, VoltageUnits.mV));
        }
    }

    // One skipped edge (the cell follows it a frame late, or the first pulse is shorter than Ts)
    // loses that pulse's pair, and the samples after it stay paired with their own pulse and time.
    [Fact]
    public void SampledPulsesStayPairedWhenAnEdgeIsSkipped()
    {
        ECSquareWave sw = new ECSquareWave();   // on before each falling edge, off before the next
        Store(sw, new double[] { 0, 100, 50, 150, 100, 200, 150, 250, 200 }, 5);
        List<LabDataBlob> blobs = Sampled(sw, ObservableTag.I_SAMPLED);
        Equal(new double[] { 0.1, 0.05, 0.2, 0.15 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
        Equal(new double[] { 70, 110, 230, 270 }, ECBench.Values(blobs, ObservableTag.T, TimeUnits.msec));
        Equal(new double[] { 0.05, 0.05 }, ECBench.Values(Sampled(sw, ObservableTag.I_SAMPLED_DIFF), ObservableTag.I_SAMPLED_DIFF, CurrentUnits.mA), 1e-5);

        ECDifferentialPulse dp = new ECDifferentialPulse();   // base before each rising edge, pulse before the next
        Store(dp, new double[] { 0, 100, 50, 150, 100, 200, 150, 250, 200 }, 4);
        blobs = Sampled(dp, ObservableTag.I_SAMPLED);
        Equal(new double[] { 0, 0.1, 0.1, 0.2, 0.15, 0.25 }, ECBench.Values(blobs, ObservableTag.I_SAMPLED, CurrentUnits.mA), 1e-5);
        Equal(new double[] { 30, 70, 190, 230, 270, 310 }, ECBench.Values(blobs, ObservableTag.T, TimeUnits.msec));
        Equal(new double[] { 0.1, 0.1, 0.1 }, ECBench.Values(Sampled(dp, ObservableTag.I_SAMPLED_DIFF), ObservableTag.I_SAMPLED_DIFF, CurrentUnits.mA), 1e-5);

        ECDifferentialNormalPulse dnp = new ECDifferentialNormalPulse();
        dnp.Ts = Millis(30);   // 3 frames: the first pulse's base (1 frame after 1 of settle) has no sample
        Store(dnp, new double[] { 0, 100, 150, 0, 100, 50, 0, 150, 200, 0, 150, 100, 0 }, -1, 1, 1);
        Equal(new double[] { 0.15 }, ECBench.Values(Sampled(dnp, ObservableTag.I_SAMPLED_NORMAL), ObservableTag.I_SAMPLED_NORMAL, CurrentUnits.mA), 1e-5);
        Equal(new double[] { 0.05 }, ECBench.Values(Sampled(dnp, ObservableTag.I_SAMPLED_FORWARD), ObservableTag.I_SAMPLED_FORWARD, CurrentUnits.mA), 1e-5);
        Equal(new double[] { -0.05 }, ECBench.Values(Sampled(dnp, ObservableTag.I_SAMPLED_REVERSED), ObservableTag.I_SAMPLED_REVERSED, CurrentUnits.mA), 1e-5);
        Equal(new double[] { 0.1 }, ECBench.Values(Sampled(dnp, ObservableTag.I_SAMPLED_NORMAL_DIFF), ObservableTag.I_SAMPLED_NORMAL_DIFF, CurrentUnits.mA), 1e-5);
    }

    // The step count and each pulse's Ts come back from a saved project.
    [Fact]
    public void StepCountAndTsAreSavedAndLoaded()
    {
        using (ECBench bench = new ECBench(connect: false))
        {
            bench.Add<ECStep>().Steps = 3;
            bench.Add<ECNormalPulse>().Ts = Millis(5);
            bench.Add<ECDifferentialPulse>().Ts = Millis(5);
            bench.Add<ECDifferentialNormalPulse>().Ts = Millis(5);
            bench.Add<ECSquareWave>().Ts = Millis(5);
            bench.Add<ECTast>().Ts = Millis(5);
            MemoryStream file = new MemoryStream();
            new BinaryFormatter().Serialize(file, bench.Project);
            file.Position = 0;
            LabProject loaded = (LabProject)new BinaryFormatter().Deserialize(file);
            ECStep step = (ECStep)loaded.Actions[0];
            Assert.Equal(3u, step.Steps);
            Assert.Equal(15000, step.GetTotalStepTime().getValue(TimeUnits.msec), 6);
            Assert.All(loaded.Actions.Skip(1), a => Assert.Equal(5, ((IPulse)a).GetTs().getValue(TimeUnits.msec), 6));
        }
    }

    // A step whose data processing fails, as a link error makes it fail.
    public class FailingStep : ECStep
    {
        protected override void Processing(LabDataBlob blob, LabDataPoint point) { throw new IOException("link error"); }
    }

    public class FailingSquareWave : ECSquareWave
    {
        protected override void Processing(LabDataBlob blob, LabDataPoint point) { throw new IOException("link error"); }
    }

    // A run whose processing fails still stops the pulse generator (PLINIT clears its program).
    [Theory, InlineData(typeof(FailingStep)), InlineData(typeof(FailingSquareWave))]
    public void AFailedRunStillStopsThePulseGenerator(Type type)
    {
        using (ECBench bench = new ECBench())
        {
            bench.Project.AddAction((LabAction)Activator.CreateInstance(type));
            Assert.Empty(bench.Run(30000));
            Assert.Equal(new[] { "link error" }, bench.Boxes.Texts);
            string reply = "";
            Assert.True(bench.Instrument.QueryCommand("PPROGM?\r\n", ref reply));
            Assert.Equal("1", reply);
        }
    }

    [Fact]
    public void ParametersOutOfRangeAreReportedAndNothingRuns()
    {
        using (ECBench bench = new ECBench())
        {
            ECStep step = bench.Add<ECStep>();   // 100 mA on the 1 mA range
            step.InstrumentSettings.currentRangeIndex = 3;
            step.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            bench.Add<ECNormalPulse>().E2 = MilliVolts(-100);   // E3 - E1 = 800 mV
            bench.Add<ECDifferentialPulse>().E2 = MilliVolts(-20);   // E3 - E1 = 400 mV
            bench.Add<ECDifferentialNormalPulse>().E3 = MilliVolts(-100);   // E4 - E2 = 300 mV
            bench.Add<ECSquareWave>().E2 = MilliVolts(-100);   // E4 - E1 = 500 mV
            bench.Add<ECTast>().E2 = MilliVolts(-100);   // E3 - E1 = 1000 mV
            string[] expected =
            {
                "I1 is not in the current range\nI2 is not in the current range\n",
                "mutually exclusive parameters: E1,E2,E3\n",
                "mutually exclusive parameters: E1,E2,E3\n",
                "mutually exclusive parameters: E2,E3,E4\n",
                "mutually exclusive parameters: E1,E2,E4\n",
                "mutually exclusive parameters: E1,E2,E3\n",
            };
            lock (bench.Boxes.Texts)
                bench.Boxes.Texts.Clear();
            Assert.Empty(bench.Run(30000));
            Assert.Equal(expected, bench.Boxes.Texts);
        }
    }
}
