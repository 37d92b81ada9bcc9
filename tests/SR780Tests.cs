/*
 * These tests drive the SR780 instrument through LabHost command lines against a local
 * SR780Simulator, and check both what the host prints and what the simulated device keeps. Each
 * test builds a fresh host that writes into a StringWriter. Host returns only the text a batch of
 * commands added. Start builds a simulator with port 0, reads its Port back and points the host's
 * instrument at it, so a connect must still follow. Query and Field read the device and the
 * instrument's private fields directly, and WaitFor polls conditions that background workers
 * change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using NORRELIXInstrumentPool;
using SR780Sim;
using SRS780Instrument;
using Xunit;

/// <summary>
/// The signal-analyser jobs, run through LabHost's commands against the stand-in.
/// </summary>
public class SR780Tests : IDisposable
{
    /// <summary>
    /// Everything the host prints lands here, and the buffer only grows, so its length before a
    /// command marks where that command's output starts.
    /// </summary>
    private readonly StringWriter _output = new StringWriter();
    private readonly LabHost.Program _host;

    public SR780Tests()
    {
        // Both the default for new threads and the current thread are set, so worker threads and
        // the test thread format numbers the same way.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
        _host = new LabHost.Program(_output);
    }

    // The host's message-box answerer stops with the test, so that it answers no other test's boxes;
    // a culture a test set goes with it.
    public void Dispose()
    {
        _host.Dispose();
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    }

    /// <summary>
    /// Runs the command lines and returns what LabHost printed for them.
    /// </summary>
    private string Host(params string[] lines)
    {
        // Substring from this offset drops output that earlier commands printed.
        int start = _output.ToString().Length;
        foreach (string line in lines)
            _host.Execute(line);
        return _output.ToString().Substring(start);
    }

    private SR780Simulator Start(string model = "SR780", double capacitance = 0, double msPerPoint = 5)
    {
        // The 1000 here is the resistance the sweep test uses as R and the polling test reads
        // back. msPerPoint sets how long each point takes: the stopped-sweep test raises it to
        // 200.
        SR780Simulator simulator = new SR780Simulator(0, model, 1000, capacitance, msPerPoint);
        simulator.Start();
        Host("instrument SR780 127.0.0.1:" + simulator.Port);
        return simulator;
    }

    /// <summary>
    /// What the device keeps for a setting, asked through the instrument.
    /// </summary>
    private string Query(string query)
    {
        string reply;
        // The newline ends the command for the device. The assert fails the test when QueryCommand
        // reports no reply.
        Assert.True(((SR780Instrument)_host.Instrument).QueryCommand(query + "\n", out reply));
        return reply;
    }

    private static object Field(object target, Type type, string name)
    {
        // GetField with these flags finds only private fields declared on the given type, not
        // inherited ones, so LabInstrument's _worker must be read through typeof(LabInstrument).
        return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    private static bool WaitFor(Func<bool> condition, int milliseconds)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        // The condition is checked once more after the deadline, so a condition that turns true
        // during the last 50 ms sleep still counts.
        while (!condition() && DateTime.Now < end)
            Thread.Sleep(50);
        return condition();
    }

    [Fact]
    public void ConnectIdentifiesAndSetsUpTheDeviceAndANoShowIsReported()
    {
        using (Start())
        {
            string text = Host("connect");
            Assert.Contains("connected: Stand-in,SR780,0,1", text);
            Assert.Contains("initialised", text);
            Assert.Equal("34", Query("MEAS? 0"));      // the SR780 set-up
            Assert.Equal("0.020", Query("SSAM?"));     // the settings push
            Assert.Contains("disconnected", Host("disconnect"));
            Assert.False(_host.Instrument.IsConnected());
        }
        // The listener takes a free loopback port and releases it at once, which leaves an address
        // the connect below is expected to fail on.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.Contains("not connected", Host("instrument SR780 127.0.0.1:" + port, "connect"));
    }

    [Fact]
    public void ConnectTellsAnSR785FromAnSR780()
    {
        using (Start("SR785"))
        {
            Assert.True(_host.Instrument.Connect());   // without InitInstrument's 10-s wait
            Assert.Equal(SR780Instrument.SR78Type.SR785, Field(_host.Instrument, typeof(SR780Instrument), "_sr78Type"));
            _host.Instrument.Disconnect();
        }
    }

    [Fact]
    public void SetClampsEachSettingAndTheDeviceKeepsIt()
    {
        // Worked case: Ch2Range=-1 is clamped to 0.1, and the device keeps -20, which is 20 log10
        // of 0.1. SourceAmplitude=7.3 is clamped down to 5.
        string[,] cases =
        {
            // setting=value, value shown after the clamp, device query, what the device keeps
            { "SourceAmplitude=7.3", "5", "SSAM?", "5.000" },
            { "FrequencyStart=0", "0.001", "SSTR? 0", "0.001" },
            { "FrequencyStop=200000", "102400", "SSTP? 0", "102400.000" },
            { "PointNumber=5", "10", "SNPS? 0", "10" },
            { "FreqType=Linear", "Linear", "SSTY? 0", "0" },
            { "RepeatMode1=Continuous", "Continuous", "SRPT? 0", "1" },
            { "CH1Coupling=AC", "AC", "I1CP?", "1" },
            { "Ch2Range=-1", "0.1", "I2RG?", "-20" },
            { "AAFilter1=OFF", "OFF", "I1AF?", "0" },
            { "GroundingCh2=FLOAT", "FLOAT", "I2GD?", "0" },
            { "GroundingCh1=GROUND", "GROUND", "I1GD?", "1" },
            { "UserConstant=1 nA/V", "1 nA/V", "USRC? 1", "1E+09,0" },
        };
        using (Start())
        {
            Assert.True(_host.Instrument.Connect());
            for (int i = 0; i < cases.GetLength(0); i++)
            {
                string text = Host("set InstrumentSettings." + cases[i, 0]);
                // Trim drops the trailing newline, so the reply must end with " = " and the
                // clamped value.
                Assert.EndsWith(" = " + cases[i, 1], text.Trim());
                Assert.Equal(cases[i, 3], Query(cases[i, 2]));
            }
            _host.Instrument.Disconnect();
        }
    }

    /// <summary>
    /// The printed blobs of a run: one map of tag to value per line.
    /// </summary>
    private static List<Dictionary<string, double>> Blobs(string text)
    {
        // Only lines that start with "T=" are blobs. Each word=value pair becomes an entry, parsed
        // with the current culture, so the host's printed numbers must follow that culture. A tag
        // repeated within one line would make ToDictionary throw.
        return text.Split('\n').Where(l => l.StartsWith("T=")).Select(l => Regex.Matches(l, @"(\w+)=(\S+)").Cast<Match>()
            .ToDictionary(m => m.Groups[1].Value, m => double.Parse(m.Groups[2].Value, CultureInfo.CurrentCulture))).ToList();
    }

    // Also on a system whose numbers have a decimal comma: the device's numbers keep their point.
    [Theory]
    [InlineData("")]
    [InlineData("de-DE")]
    public void SweepGivesOneBlobPerPointAtTheSettingsFrequencies(string culture)
    {
        const double R = 1000, C = 1e-6;
        // An empty name gives the invariant culture; de-DE uses a decimal comma.
        CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
        using (Start(capacitance: C))
        {
            Assert.True(_host.Instrument.Connect());
            Host("add SR780Sweep", "step InstrumentSettings.FrequencyStart=10", "step InstrumentSettings.FrequencyStop=1000",
                "step InstrumentSettings.PointNumber=10");
            foreach (string type in new[] { "Logarithmic", "Linear" })
            {
                string text = Host("step InstrumentSettings.FreqType=" + type, "run");
                Assert.Contains("run done", text);
                List<Dictionary<string, double>> blobs = Blobs(text);
                Assert.Equal(10, blobs.Count);
                for (int i = 0; i < blobs.Count; i++)
                {
                    // Linear steps are (1000 - 10) / 9 = 110, giving 10, 120, … 1000. Logarithmic
                    // steps multiply by 100^(1/9), giving 10 at i = 0 and 1000 at i = 9.
                    double f = type == "Linear" ? 10 + i * 110 : 10 * Math.Pow(100, i / 9.0);
                    double x = 2 * Math.PI * f * R * C;
                    // This is R in parallel with C, with x = 2πfRC. At f = 10, x ≈ 0.0628, so Z ≈
                    // 998.0 and the phase is ≈ -3.6 degrees.
                    double[] expected = { f, R / Math.Sqrt(1 + x * x), R / (1 + x * x), -R * x / (1 + x * x), -Math.Atan(x) * 180 / Math.PI };
                    string[] tags = { "F", "Z", "ZR", "ZI", "PHASE" };
                    for (int k = 0; k < tags.Length; k++)
                        Assert.Equal(expected[k], blobs[i][tags[k]], 1e-5 * Math.Max(1, Math.Abs(expected[k])));
                    Assert.True(blobs[i]["T"] > 0);
                }
                // A plot asking the Z channel for the first point, twice, gets its value each time.
                LabAtomicStep step = (LabAtomicStep)_host.Step;
                // The point carries only the first time stamp, in microseconds, which is what the
                // Z lookup matches on.
                SR780DataPoint first = new SR780DataPoint { Time = step.getTimeStampList()[0].getValue(TimeUnits.usec) };
                for (int k = 0; k < 2; k++)
                    Assert.Equal(blobs[0]["Z"], step.GetObservableInfo(ObservableTag.Z).Value(first), 1e-2);
            }
            Assert.Equal("0.020", Query("SSAM?"));
            Assert.Equal("6.0206", Query("I1RG?"));   // 20 log10 of the 2-V range
            _host.Instrument.Disconnect();
        }
    }

    [Fact]
    public void AStoppedSweepEndsWhenTheDeviceHasGone()
    {
        // No using here, because the simulator is disposed by hand in mid-run. At 200 ms per
        // point, the sweep is still running when that happens.
        SR780Simulator simulator = Start(msPerPoint: 200);
        Assert.True(_host.Instrument.Connect());
        Host("add SR780Sweep");
        ManualResetEvent data = new ManualResetEvent(false);
        // Waiting for the first Progress ensures the run is under way before the device goes.
        _host.Project.Progress += (s, e) => data.Set();
        _host.Project.Run();
        Assert.True(data.WaitOne(10000));
        simulator.Dispose();
        Thread.Sleep(2500);   // the sweep's polls find no device
        _host.Project.Stop();
        // Wait reports whether the run ended within 5 s, and the host's last printed line must be
        // "run stopped".
        Assert.True(_host.Project.Wait(5000));
        Assert.EndsWith("run stopped", _output.ToString().Trim());
    }

    [Fact]
    public void IdlePollingReadsFAndRUntilDisabledOrDisconnected()
    {
        using (Start())
        {
            LabInstrument instrument = _host.Instrument;
            Assert.True(instrument.Connect());
            Host("set PollingTime=1", "set IdleAllowed=true");
            // The worker sets the device up again (its start frequency, 100 Hz) and polls.
            Assert.True(WaitFor(() => (double)Field(instrument, typeof(SR780Instrument), "Frequency") == 100, 10000));
            // This matches the resistance Start passes to the simulator.
            Assert.Equal(1000.0, Field(instrument, typeof(SR780Instrument), "Resistance"));
            // A setting read while the worker polls gets its own reply.
            for (DateTime end = DateTime.Now.AddSeconds(3); DateTime.Now < end; )
                Assert.Equal("0.020", Query("SSAM?"));
            Host("set IdleAllowed=false");
            // With IdleAllowed false, the worker ends and the field goes back to null.
            Assert.True(WaitFor(() => Field(instrument, typeof(LabInstrument), "_worker") == null, 5000));

            Host("set IdleAllowed=true", "disconnect");
            // Disconnecting also ends a running worker, here within a second.
            Assert.True(WaitFor(() => Field(instrument, typeof(LabInstrument), "_worker") == null, 1000));
        }
    }

    [Fact]
    public void ASavedSweepLoadsWithItsSettleTime()
    {
        string file = Path.GetTempFileName();
        // The instrument is never connected here; the address only lets the sweep be added and
        // saved.
        Host("instrument SR780 127.0.0.1:1", "add SR780Sweep");
        ((SR780Sweep)_host.Step).SettleTime = new TimeObservable(2.5, TimeUnits.sec);
        Assert.Contains("loaded", Host("save " + file, "load " + file));
        File.Delete(file);
        // After load, _host.Step is the loaded step, so reading 2.5 s shows the settle time made
        // the round trip through the file.
        Assert.Equal(2.5, ((SR780Sweep)_host.Step).SettleTime.getValue(TimeUnits.sec));
    }
}
