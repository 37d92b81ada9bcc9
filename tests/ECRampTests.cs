using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorviDor;
using LabHost;
using NORRELIXInstrumentPool;
using Xunit;

/// <summary>
/// The ramp experiments (cyclic voltammetry, linear sweep, hold) against the stand-in's
/// 1 kOhm dummy cell, in potentiostat and galvanostat mode, with their calculated waveform
/// and parameter checks; and the stream rules they rest on: the end of the ramp, binning
/// and the packet checksums.
/// </summary>
public class ECRampTests
{
    const double Bin = 4096e-6;   // s: four frames of 1024 us

    // Two cycles from 0 to 100 mV and back at 200 mV/s after a 100 ms settle; in
    // galvanostat mode 0 to 0.1 mA at 0.2 mA/s on the 1 mA range, which the cell turns into the same E.
    [Theory, InlineData(false), InlineData(true)]
    public void CyclicVoltammetrySweepsToTheVertexAndBackForEachCycle(bool galvanostat)
    {
        using (ECBench bench = new ECBench())
        {
            ECCv cv = bench.Add<ECCv>();
            cv.SettleTime = new TimeObservable(100, TimeUnits.msec);
            cv.Cycles = 2;
            if (galvanostat)
            {
                cv.InstrumentSettings.currentRangeIndex = 3;
                cv.I2 = new CurrentObservable(0.1, CurrentUnits.mA);
                cv.IRate = new ARateObservable(0.2, ARateUnits.mAps);
                cv.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            }
            else
            {
                cv.E2 = new VoltageObservable(100, VoltageUnits.mV);
                cv.VRate = new VRateObservable(200, VRateUnits.mVps);
            }
            cv.BinningRate = new TimeObservable(4096, TimeUnits.usec);
            int percent;
            List<LabDataBlob> blobs = Run(bench, out percent);
            AssertRun(bench, blobs, galvanostat, 2.1, t =>
            {
                double u = Math.Max(0, t - 0.1), half = Math.Floor(u / 0.5), part = u - 0.5 * half;
                return half >= 4 ? 0 : half % 2 == 0 ? 200 * part : 100 - 200 * part;
            });
            Assert.InRange(percent, 95, 100);   // progress against the CV's own time
        }
    }

    // One sweep from 0 to 100 mV at 200 mV/s between a 100 ms settle and a 100 ms hold.
    [Theory, InlineData(false), InlineData(true)]
    public void LinearSweepRampsOnceAndHoldsTheEndPotential(bool galvanostat)
    {
        using (ECBench bench = new ECBench())
        {
            ECLsv lsv = bench.Add<ECLsv>();
            lsv.T2 = new TimeObservable(100, TimeUnits.msec);
            if (galvanostat)
            {
                lsv.InstrumentSettings.currentRangeIndex = 3;
                lsv.I2 = new CurrentObservable(0.1, CurrentUnits.mA);
                lsv.IRate = new ARateObservable(0.2, ARateUnits.mAps);
                lsv.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            }
            else
            {
                lsv.E2 = new VoltageObservable(100, VoltageUnits.mV);
                lsv.VRate = new VRateObservable(200, VRateUnits.mVps);
            }
            lsv.BinningRate = new TimeObservable(4096, TimeUnits.usec);
            int percent;
            List<LabDataBlob> blobs = Run(bench, out percent);
            AssertRun(bench, blobs, galvanostat, 0.7, t => Math.Min(100, 200 * Math.Max(0, t - 0.1)));
        }
    }

    // 200 mV (or 0.2 mA) held for 300 ms.
    [Theory, InlineData(false), InlineData(true)]
    public void HoldKeepsItsLevelForT1(bool galvanostat)
    {
        using (ECBench bench = new ECBench())
        {
            ECHoldTime hold = bench.Add<ECHoldTime>();
            hold.T1 = new TimeObservable(300, TimeUnits.msec);
            if (galvanostat)
            {
                hold.InstrumentSettings.currentRangeIndex = 3;
                hold.I1 = new CurrentObservable(0.2, CurrentUnits.mA);
                hold.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            }
            else
                hold.E1 = new VoltageObservable(200, VoltageUnits.mV);
            hold.BinningRate = new TimeObservable(4096, TimeUnits.usec);
            int percent;
            List<LabDataBlob> blobs = Run(bench, out percent);
            AssertRun(bench, blobs, galvanostat, 0.3, t => 200);
        }
    }

    // A current scan rate above the range's maximum (1000 mA/s on the 1 A range) for CV and
    // LSV, and a hold current outside a range chosen after it: the message the code builds, and
    // no program reaches the device.
    [Fact]
    public void OutOfRangeParametersAreReportedAndNothingRuns()
    {
        using (ECBench bench = new ECBench())
        {
            ECCv cv = bench.Add<ECCv>();
            cv.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            cv.IRate = new ARateObservable(2000, ARateUnits.mAps);
            ECLsv lsv = bench.Add<ECLsv>();
            lsv.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            lsv.IRate = new ARateObservable(2000, ARateUnits.mAps);
            ECHoldTime hold = bench.Add<ECHoldTime>();
            hold.InstrumentSettings.ControlLoopSettings.feedbacktype = eFeedbackType.eGalvanostatMode;
            hold.I1 = new CurrentObservable(1, CurrentUnits.mA);
            hold.InstrumentSettings.currentRangeIndex = 9;
            bench.Boxes.Texts.Clear();

            Assert.Empty(bench.Run());
            Assert.Equal(new[] { "IRate is not in the rate range\n", "IRate is not in the rate range\n", "I1 is not in the current range\n" },
                         bench.Boxes.Texts);
            string reply = string.Empty;
            Assert.True(bench.Instrument.QueryCommand("RAMPPG? 3\r\n", ref reply));
            Assert.Equal("1", reply);   // no ramp point was ever sent
        }
    }

    // When processing throws (here the host's progress handler), the error is shown and
    // the stop commands still reach the device: its stream ends.
    [Theory, InlineData(typeof(ECLsv)), InlineData(typeof(ECHoldTime))]
    public void AFailedRunStillStopsTheDevice(Type type)
    {
        using (ECBench bench = new ECBench())
        {
            bench.Project.AddAction((LabAction)Activator.CreateInstance(type));
            bench.Project.Progress += (s, e) => { throw new InvalidOperationException("plot failed"); };
            bench.Run();
            Assert.Equal(new[] { "plot failed" }, bench.Boxes.Texts);
            Assert.False(bench.Instrument.DataStreaming);
            Thread.Sleep(100);
            bench.Instrument.ActiveLink.ClearBuffer();
            Thread.Sleep(200);
            Assert.Equal(0, bench.Instrument.ActiveLink.ReadBytes(1, new byte[1], 0));
        }
    }

    // The end of the ramp and binning, across packets: frames before the ramp bit are skipped and
    // take no time, every second sample is kept, time runs on from packet to packet, the first
    // frame without the bit ends the experiment and the frames after it are dropped.
    [Fact]
    public void RampFramesAreBinnedFromTheFirstRampFrameToTheLast()
    {
        using (Feed feed = new Feed())
        {
            const uint Ramp = 0x800;
            feed.Send(new uint[] { 0, 0 }, 0);
            Assert.Empty(feed.Read(2048));
            feed.Send(new uint[] { 0, Ramp, Ramp, Ramp }, 2);
            ECDataPoint[] points = feed.Read(2048);
            feed.Send(new uint[] { Ramp, Ramp, 0, Ramp }, 6);
            points = points.Concat(feed.Read(2048)).ToArray();

            Assert.Equal(new double[] { 0, 2048, 4096 }, points.Select(p => p.Time));
            Assert.Equal(new double[] { 0.003, 0.005, 0.007 }, points.Select(p => Math.Round(p.Voltage, 6)));
            Assert.True(feed.Instrument.ExperimentDone);
            Assert.Empty(feed.Boxes.Texts);
        }
    }

    // The stream checksum: a packet whose payload was changed on the way is reported as corrupted;
    // a header whose checksum fails is no header, and the next good packet is read.
    [Fact]
    public void CorruptedPacketsAreRefused()
    {
        using (Feed feed = new Feed())
        {
            uint[] states = { 0x800, 0x800 };
            feed.Send(states, 0);
            Assert.Equal(2, feed.Read(1024).Length);
            Assert.Empty(feed.Boxes.Texts);

            byte[] packet = Feed.Packet(states, 0);
            packet[16 + 12] ^= 0x40;   // a bit of the first frame's E
            feed.Send(packet);
            feed.Read(1024);
            Assert.Equal(new[] { "Detected Corrupted packets! (Checksum is invalid)" }, feed.Boxes.Texts);

            packet = Feed.Packet(states, 0);
            packet[13] ^= 0x01;
            feed.Send(packet);
            feed.Send(states, 0);
            Assert.Null(feed.Read(1024));
            ECDataPoint[] points = null;
            for (int k = 0; k < 10 && points == null; k++)
                points = feed.Read(1024);
            Assert.Equal(2, points.Length);
            Assert.Single(feed.Boxes.Texts);
        }
    }

    // Runs the project; percent is the progress of the last report that carried data.
    static List<LabDataBlob> Run(ECBench bench, out int percent)
    {
        int last = -1;
        EventHandler<LabProgressEventArgs> progress = (s, e) => { if (e.Blobs != null && e.Blobs.Length > 0) last = e.Percent; };
        bench.Project.Progress += progress;
        List<LabDataBlob> blobs = bench.Run();
        bench.Project.Progress -= progress;
        percent = last;
        return blobs;
    }

    // A ramp run on the 1 kOhm cell against the waveform the step was given (E in mV over T in s):
    // one blob per binned sample from the start of the program to its end (total, in s), E as
    // given, I = E/R (uA = mV), and the calculated waveform on E, or on I in galvanostat mode.
    static void AssertRun(ECBench bench, List<LabDataBlob> blobs, bool galvanostat, double total, Func<double, double> expected)
    {
        Assert.Empty(bench.Boxes.Texts);
        List<double> t = ECBench.Values(blobs, ObservableTag.T, TimeUnits.sec);
        List<double> e = ECBench.Values(blobs, ObservableTag.E, VoltageUnits.mV);
        List<double> i = ECBench.Values(blobs, ObservableTag.I, CurrentUnits.uA);
        List<double> calc = galvanostat ? ECBench.Values(blobs, ObservableTag.CALC_I, CurrentUnits.uA)
                                        : ECBench.Values(blobs, ObservableTag.CALC_E, VoltageUnits.mV);
        Assert.True(blobs.Count > 10);
        Assert.All(new[] { t, e, i, calc }, list => Assert.Equal(blobs.Count, list.Count));
        Assert.Equal(0, t[0]);
        Assert.InRange(t.Last(), total - 2 * Bin, total);
        for (int k = 0; k < t.Count; k++)
        {
            if (k > 0) Assert.Equal(Bin, t[k] - t[k - 1], 9);
            Assert.InRange(e[k] - expected(t[k]), -0.5, 0.5);
            Assert.InRange(i[k] - e[k], -0.01, 0.01);
            Assert.InRange(calc[k] - (galvanostat ? i[k] : e[k]), -0.5, 0.5);
        }
    }

    /// <summary>
    /// Stream packets written by hand to an ECInstrument's link, as the device would send them,
    /// and read back by the instrument's own stream reader at 1024 us per frame.
    /// </summary>
    internal sealed class Feed : IDisposable
    {
        public readonly ECInstrument Instrument = new ECInstrument(new LabProject());
        public readonly MessageBoxAnswerer Boxes = new MessageBoxAnswerer(TextWriter.Null);
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly TcpClient device;
        TimeObservable start = new TimeObservable(0, TimeUnits.usec);

        public Feed()
        {
            listener.Start();
            Instrument.ActiveLink = new ComLink("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Instrument.ActiveLink.Connect();
            device = listener.AcceptTcpClient();
            Instrument.Reset();
        }

        // Frame k carries E = (first + k) mV and I = E / 1 kOhm.
        public static byte[] Packet(uint[] states, int first)
        {
            int n = states.Length, sum;
            byte[] p = new byte[16 + 16 * n + 24];
            p[0] = 0x1F;
            BitConverter.GetBytes(16 * n).CopyTo(p, 4);
            do
            {
                p[1]++;
                sum = 0x13 + p.Take(13).Sum(b => b);
            } while ((byte)sum == '\r' || (byte)sum == '\n');
            p[13] = (byte)sum;
            p[14] = (byte)'\r';
            p[15] = (byte)'\n';
            for (int k = 0; k < n; k++)
            {
                BitConverter.GetBytes(states[k]).CopyTo(p, 16 + 16 * k);
                BitConverter.GetBytes((first + k) * 1e-6f).CopyTo(p, 16 + 16 * k + 8);
                BitConverter.GetBytes((first + k) * 1e-3f).CopyTo(p, 16 + 16 * k + 12);
            }
            BitConverter.GetBytes(25f).CopyTo(p, 16 + 16 * n);
            p[p.Length - 1] = (byte)(0x13 + 0x1F + 2 + p.Take(14).Sum(b => b) + p.Skip(16).Take(p.Length - 17).Sum(b => b));
            return p;
        }

        public void Send(uint[] states, int first)
        {
            Send(Packet(states, first));
        }

        public void Send(byte[] packet)
        {
            device.GetStream().Write(packet, 0, packet.Length);
        }

        public ECDataPoint[] Read(double binningMicroseconds)
        {
            bool skip = false;
            return Instrument.getDataPoints(ref start, new TimeObservable(1024, TimeUnits.usec),
                                            new TimeObservable(binningMicroseconds, TimeUnits.usec),
                                            new TimeObservable(10, TimeUnits.sec), new TimeObservable(0, TimeUnits.sec),
                                            true, ref skip, WaveType.eRamp);
        }

        public void Dispose()
        {
            Instrument.ActiveLink.Close();
            device.Close();
            listener.Stop();
            Boxes.Dispose();
        }
    }
}
