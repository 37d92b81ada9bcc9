/*
 * Tests that run EC steps on the bench's device and check what comes back: the blobs, the message
 * boxes, files written to a temporary folder and device state read back by query. Each test adds
 * its steps with bench.Add, sometimes nesting them under a control, then runs the project and
 * reads observables out of the blobs with ECBench.Values. The helpers split blob times into runs
 * and round-trip a project through BinaryFormatter in memory. The later tests run a loaded copy,
 * either on a virtual link or on a new link to the same device.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using DorviDor;
using NORRELIXInstrumentPool;
using Xunit;

/// <summary>
/// Free run, setup run, controls, virtual mode, data logging, save and load.
/// </summary>
public class ECRunTests
{
    static string TempDir()
    {
        // A Guid in "N" format gives a new folder name on each call, so tests never share files;
        // the folder is deleted with everything in it once the test is done.
        string dir = Path.Combine(Path.GetTempPath(), "ecrun-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The blobs' time stamps cut into runs, where T starts again; the last T (ms) of each.
    /// </summary>
    static List<double> RunEnds(List<LabDataBlob> blobs)
    {
        List<double> ends = new List<double>();
        // Starting at double.MaxValue makes the first time stamp open a run, so ends is never
        // indexed while empty.
        double last = double.MaxValue;
        foreach (double t in ECBench.Values(blobs, ObservableTag.T, TimeUnits.msec))
        {
            // A time below the previous one starts a new run; an equal time does not. For T = 0,
            // 100, 200, 0, 100 the list goes [0], [100], [200], [200, 0], [200, 100].
            if (t < last)
                ends.Add(t);
            // Overwritten on every sample, so each entry ends up holding the last T of its run.
            ends[ends.Count - 1] = t;
            last = t;
        }
        return ends;
    }

    static LabProject SaveAndLoad(LabProject project)
    {
        MemoryStream file = new MemoryStream();
        new BinaryFormatter().Serialize(file, project);
        // The stream must be rewound after writing, or Deserialize would start reading at its end.
        file.Position = 0;
        return (LabProject)new BinaryFormatter().Deserialize(file);
    }

    [Fact]
    public void FreeRunRecordsForItsTimeAndEnds()
    {
        using (ECBench bench = new ECBench())
        {
            ECFreeRun step = bench.Add<ECFreeRun>();
            step.SettleTime = new TimeObservable(500, TimeUnits.msec);
            List<LabDataBlob> blobs = bench.Run();
            List<double> t = ECBench.Values(blobs, ObservableTag.T, TimeUnits.msec);
            Assert.Empty(bench.Boxes.Texts);
            Assert.Equal(0, t[0]);
            // A 500 ms settle allows 470 to 510 samples, which is about one per millisecond, and a
            // last T between 490 and 520 ms.
            Assert.InRange(t.Last(), 490, 520);
            Assert.InRange(t.Count, 470, 510);
            Assert.Equal(t.Count, ECBench.Values(blobs, ObservableTag.E, VoltageUnits.mV).Count);
        }
    }

    [Fact]
    public void FreeRunSweepSineWritesTheSingleFrequencyResultFile()
    {
        string dir = TempDir();
        using (ECBench bench = new ECBench())
        {
            // The device's sine generator is on (50 mV at 10 Hz); the free run only records it.
            bench.Instrument.RunCommand("EISAMP 50;EISFRQ 10000000;CEENAB 1\r\n");
            ECFreeRunSweepSine step = bench.Add<ECFreeRunSweepSine>();
            step.SettleTime = new TimeObservable(1, TimeUnits.sec);
            step.Freq = new FrequencyObservable(10, FrequencyUnits.Hz);
            step.FileName = Path.Combine(dir, "sweep");
            bench.Run();
            Assert.Empty(bench.Boxes.Texts);
            // The result file name is FileName plus the frequency in kHz: 10 Hz gives "_0.01kHz".
            string text = File.ReadAllText(Path.Combine(dir, "sweep_0.01kHz.txt"));
            // The file holds name=value tokens separated by spaces and line breaks; the invariant
            // culture parses the decimal point under any locale, and ToDictionary throws if a name
            // appears twice.
            Dictionary<string, double> v = text.Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Split('=')).ToDictionary(f => f[0], f => double.Parse(f[1], CultureInfo.InvariantCulture));
            Assert.Equal(new[] { "Ex", "Ey", "|E|", "Ix", "Iy", "|I|", "VarE", "VarI", "Z", "phaseE", "phaseI", "phase" }, v.Keys);
            // RMS of a 50 mV sine over 10 whole periods and 1 kOhm.
            Assert.InRange(v["|E|"], 34.5, 35.4);
            Assert.InRange(v["VarE"], 34.5, 35.9);
            Assert.InRange(v["Z"], 999, 1001);
            // |E| must be the magnitude of the components Ex and Ey, to six decimals.
            Assert.Equal(Math.Sqrt(v["Ex"] * v["Ex"] + v["Ey"] * v["Ey"]), v["|E|"], 6);
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SetupRunSendsTheSettingsAndTheAveragingAndStreamsNothing()
    {
        using (ECBench bench = new ECBench())
        {
            ECSetupRun step = bench.Add<ECSetupRun>();
            step.SamplingRate = new TimeObservable(64, TimeUnits.usec);
            step.InstrumentSettings.currentRangeIndex = 3;
            List<LabDataBlob> blobs = bench.Run();
            // A setup run streams nothing, so it returns no blobs at all.
            Assert.Empty(blobs);
            Assert.Empty(bench.Boxes.Texts);
            int exponent;
            Assert.True(bench.Instrument.GetAveraging(out exponent));
            // A 64 us sampling rate is expected to read back as averaging exponent 4.
            Assert.Equal(4, exponent);
            string range = "";
            Assert.True(bench.Instrument.QueryCommand("IRANGE?\r\n", ref range));
            // The device answers one above the range index that was set: index 3 reads back as
            // "4".
            Assert.Equal("4", range);
        }
    }

    [Fact]
    public void CustomExperimentSendsItsSamplingAndRunsItsSteps()
    {
        using (ECBench bench = new ECBench())
        {
            ECCustomExpt custom = bench.Add<ECCustomExpt>();
            custom.Average = 4;
            bench.Add<ECPause>(custom);
            List<LabDataBlob> blobs = bench.Run();
            Assert.Empty(blobs);
            Assert.Empty(bench.Boxes.Texts);
            int exponent;
            Assert.True(bench.Instrument.GetAveraging(out exponent));
            // An average of 4 reads back as exponent 2, that is 2^2.
            Assert.Equal(2, exponent);
        }
    }

    [Fact]
    public void CustomExperimentWithoutAnECInstrumentRunsNothing()
    {
        LabProject project = new LabProject();
        project.AddAction(new ECCustomExpt());
        // Without an ECInstrument in the project the custom experiment yields no blobs.
        Assert.Empty(ECBench.Run(project));
    }

    [Fact]
    public void LoopDerivationControlAndRepeatRunTheirSteps()
    {
        using (ECBench bench = new ECBench())
        {
            // The derivation control holds a loop of two 300 ms free runs; a second loop with its
            // default count follows, then a 100 ms free run repeated twice.
            ECDtDrvCtl derivation = bench.Add<ECDtDrvCtl>();
            ECLpCtl loop = bench.Add<ECLpCtl>(derivation);
            loop.NumberLoops = 2;
            bench.Add<ECFreeRun>(loop).SettleTime = new TimeObservable(300, TimeUnits.msec);
            // A new loop control counts 0 loops: its step does not run.
            bench.Add<ECFreeRun>(bench.Add<ECLpCtl>()).SettleTime = new TimeObservable(50, TimeUnits.msec);
            ECFreeRun repeated = bench.Add<ECFreeRun>();
            repeated.SettleTime = new TimeObservable(100, TimeUnits.msec);
            repeated.Repeat = 2;
            List<LabDataBlob> blobs = bench.Run();
            Assert.Empty(bench.Boxes.Texts);
            List<double> ends = RunEnds(blobs);
            // Four runs are expected, 300, 300, 100 and 100 ms; the 50 ms run under the unset loop
            // must not appear. Each end may be 10 ms short or 20 ms long.
            Assert.Equal(4, ends.Count);
            foreach (var run in ends.Zip(new double[] { 300, 300, 100, 100 }, (end, time) => new { end, time }))
                Assert.InRange(run.end, run.time - 10, run.time + 20);
        }
    }

    [Fact]
    public void VirtualModeReplaysALoadedStepsPointsInTimeWithTheCalculatedWaveform()
    {
        using (ECBench bench = new ECBench())
        {
            ECCv cv = bench.Add<ECCv>();
            cv.E2 = new VoltageObservable(30, VoltageUnits.mV);
            List<LabDataBlob> measured = bench.Run();
            List<double> t = ECBench.Values(measured, ObservableTag.T, TimeUnits.msec);
            List<double> e = ECBench.Values(measured, ObservableTag.E, VoltageUnits.mV);

            LabProject loaded = SaveAndLoad(bench.Project);
            ((ECInstrument)loaded.Instruments[0]).ActiveLink = new ECVirtualLink();
            DateTime start = DateTime.Now;
            List<LabDataBlob> replayed = ECBench.Run(loaded);
            double seconds = (DateTime.Now - start).TotalSeconds;
            Assert.Empty(bench.Boxes.Texts);
            // The stored points at their times, E as stored, and CALC_E from the CV's form.
            List<double> times = replayed.Select(b => b[0].getValue(TimeUnits.msec)).ToList();
            // The replay may deliver one point fewer than the measurement.
            Assert.InRange(times.Count, t.Count - 1, t.Count);
            Assert.Equal(t.Take(times.Count), times);
            Assert.Equal(e.Take(times.Count), ECBench.Values(replayed, ObservableTag.E, VoltageUnits.mV));
            List<double> calc = ECBench.Values(replayed, ObservableTag.CALC_E, VoltageUnits.mV);
            Assert.Equal(times.Count, calc.Count);
            for (int i = 0; i < calc.Count; i++)
                Assert.InRange(calc[i] - e[i], -2, 2);
            // Elapsed wall time must be at least the last stored T less 0.1 s, so points are
            // replayed at their times and not all at once; up to 5 s extra is allowed.
            Assert.InRange(seconds, t.Last() / 1000 - 0.1, t.Last() / 1000 + 5);
        }
    }

    [Fact]
    public void LoggingWritesTheSettingsAndOneLinePerSample()
    {
        // The log path is built with a backslash: Mono takes it as a separator only when
        // MONO_IOMAP=all is in its environment from the start (.ci/run exports it).
        Assert.True(Environment.GetEnvironmentVariable("MONO_IOMAP") == "all", "run the tests with MONO_IOMAP=all in the environment");
        string dir = TempDir();
        using (ECBench bench = new ECBench())
        {
            ECFreeRun step = bench.Add<ECFreeRun>();
            step.SettleTime = new TimeObservable(200, TimeUnits.msec);
            step.DataLogger.bLogging = true;
            step.DataLogger.LogDir = dir;
            step.DataLogger.Delimiter = DelType.Comma;
            step.DataLogger.LogPrecision = 3;
            step.DataLogger.FormatType = eFormatType.Scientific;
            List<LabDataBlob> blobs = bench.Run();
            Assert.Empty(bench.Boxes.Texts);
            // The log name is the step's name plus its StartTime formatted with the invariant
            // culture.
            string name = "Free-run Step_" + step.StartTime.ToString("MM_dd_yyyy_HH-mm-ss", CultureInfo.InvariantCulture) + ".txt";
            Assert.Equal(new[] { name }, Directory.GetFiles(dir).Select(Path.GetFileName));
            string[] lines = File.ReadAllLines(Path.Combine(dir, name));
            Assert.Contains("duration " + step.Duration, lines);
            int header = Array.FindIndex(lines, l => l.StartsWith("T(usec)"));
            // Each header column is padded to 24 characters; the first 24, which hold the time
            // column, are skipped, and the rest must be "Tag(Unit)" for every observable after
            // index 0 of the first blob.
            Assert.Equal(string.Concat(Enumerable.Range(1, blobs[0].Size - 1).Select(i => string.Format("{0,-24}", blobs[0][i].Tag + "(" + blobs[0][i].Unit + ")"))),
                lines[header].Substring(24));
            string[] samples = lines.Skip(header + 1).Where(l => l.Length > 0).ToArray();
            List<double> t = ECBench.Values(blobs, ObservableTag.T, TimeUnits.usec);
            Assert.Equal(t.Count, samples.Length);
            for (int i = 0; i < t.Count; i++)
            {
                string[] fields = samples[i].Split(',');
                // With precision 3 in scientific format, 2048 us is written "+2.048e+03" and
                // padded to 18 characters. The last field is empty because each line ends with the
                // delimiter.
                Assert.Equal(string.Format("{0,-18}", "+" + t[i].ToString("0.000e+00")), fields[0]);
                Assert.Equal("", fields.Last());
            }
        }
        Directory.Delete(dir, true);
    }

    // The controlled potential step's offset and rest potential, and the free-run sine
    // analysis's file name, range and frequency.
    [Fact]
    public void SavedStepsKeepTheirOwnParameters()
    {
        LabProject project = new LabProject();
        project.AddAction(new ECCtlPot { OffsetPot = true, RestPot = new VoltageObservable(150, VoltageUnits.mV) });
        project.AddAction(new ECFreeRunSweepSine { FileName = "cell", UseWholeRange = false, StartRange = 10, StopRange = 500,
                                                   Freq = new FrequencyObservable(50, FrequencyUnits.Hz) });
        LabProject loaded = SaveAndLoad(project);
        ECCtlPot pot = (ECCtlPot)loaded.Actions[0];
        Assert.True(pot.OffsetPot);
        Assert.Equal(150, pot.RestPot.getValue(VoltageUnits.mV), 6);
        ECFreeRunSweepSine sine = (ECFreeRunSweepSine)loaded.Actions[1];
        // StartRange and StopRange are compared as boxed uint values, so the expected values must
        // be 10u and 500u; a boxed int 10 would not equal them.
        Assert.Equal(new object[] { "cell", false, 10u, 500u }, new object[] { sine.FileName, sine.UseWholeRange, sine.StartRange, sine.StopRange });
        Assert.Equal(50, sine.Freq.getValue(FrequencyUnits.Hz), 6);
    }

    [Fact]
    public void SavedProjectLoadsWithItsSettingsAndStepsAndRuns()
    {
        using (ECBench bench = new ECBench())
        {
            bench.Instrument.InstrumentSettings.filterEType = 1;
            bench.Instrument.ActiveRE = "SCE";
            ECLpCtl loop = bench.Add<ECLpCtl>();
            loop.NumberLoops = 1;
            bench.Add<ECCv>(loop).E2 = new VoltageObservable(30, VoltageUnits.mV);
            // The filter is created by its type name, through reflection, from the assembly that
            // holds ECDtDrvCtl.
            LabControl filter = (LabControl)Activator.CreateInstance(typeof(ECDtDrvCtl).Assembly.GetType("DorviDor.EdgeVoltageSubtractionFilter"));
            bench.Project.AddAction(filter);
            bench.Add<ECPause>(filter);
            bench.Add<ECPause>().Repeat = 2;

            LabProject loaded = SaveAndLoad(bench.Project);
            ECInstrument instrument = (ECInstrument)loaded.Instruments.Single();
            Assert.Equal(1, instrument.InstrumentSettings.filterEType);
            // After loading, the "SCE" reference electrode is expected to give a reference
            // potential of 241 mV.
            Assert.Equal(241, instrument.REPotential.getValue(VoltageUnits.mV), 6);
            Assert.Equal(1u, ((ECLpCtl)loaded.Actions[0]).NumberLoops);
            Assert.Equal("EdgeVoltageSubtractionFilter", loaded.Actions[1].GetType().Name);
            Assert.Equal(2, ((ECPause)loaded.Actions[2]).Repeat);

            // The loaded CV runs, in its loop, to its own E2.
            instrument.ActiveLink = new ComLink("127.0.0.1", bench.Device.Port);
            Assert.True(instrument.Connect());
            instrument.InitInstrument();
            List<LabDataBlob> blobs = ECBench.Run(loaded);
            instrument.Disconnect();
            Assert.Empty(bench.Boxes.Texts);
            // A loop counting 1 runs the CV once, so a single run is expected.
            Assert.Single(RunEnds(blobs));
            // The highest E must be about 30 mV, the E2 the CV was saved with.
            Assert.InRange(ECBench.Values(blobs, ObservableTag.E, VoltageUnits.mV).Max(), 29, 31);
        }
    }
}
