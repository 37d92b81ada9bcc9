using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DorviDor;
using LabHost;
using NORRELIXInstrumentPool;
using Xunit;

/// <summary>
/// Connecting to the potentiostat, reading its front-panel settings, pushing and editing
/// settings, live update; against the stand-in. The front panel's knobs are played by a second
/// client of the stand-in.
/// </summary>
public class ECConnectTests
{
    [Fact]
    public void ConnectIdentifiesTheInstrumentAndDisconnectEnds()
    {
        using (ECBench bench = new ECBench())
        {
            Assert.True(bench.Instrument.IsConnected());
            Assert.Equal("SRS,ECSIM,0,2.000.000", bench.Instrument.ID);
            // The firmware version sits in a non-public LabInstrument field and is read by
            // reflection. It must match the last comma field of the identification.
            FieldInfo version = typeof(LabInstrument).GetField("_firmwareVersion", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal("2.000.000", version.GetValue(bench.Instrument));
            Assert.Equal("0", Device(bench, "VERBMD?"));
            Assert.True(bench.Instrument.Disconnect());
            Assert.False(bench.Instrument.IsConnected());
            Assert.Empty(bench.Boxes.Texts);
        }
    }

    [Fact]
    public void ConnectWithNothingListeningFailsQuietly()
    {
        using (ECBench bench = new ECBench(connect: false))
        {
            bench.Device.Dispose();
            Assert.False(bench.Instrument.Connect());
            Assert.False(bench.Instrument.IsConnected());
            Assert.Empty(bench.Boxes.Texts);
        }
    }

    [Fact]
    public void ConnectReadsTheFrontPanelSettings()
    {
        using (ECBench bench = new ECBench(connect: false))
        {
            // The front panel sets these before Connect, so InitInstrument has to read them back.
            // The device's range code is one above the instrument's index: IRANGE 4 comes back as
            // index 3. CIDLAY takes the delay's index first, 0 for the open delay (20) and 1 for
            // the closed delay (60).
            Device(bench, "IRANGE 4;EADCRG 1;EADCFL 0;ROTATE 1234;IRNAUT 1;CLBWTH 3;CELIMV 5000;BRENAB 1;ADDSCN 1;IRENAB 1;" +
                          "IRTYPE 0;CIPERD 250;CIOPEN 300;CIDLAY 0 20;CIDLAY 1 60;CICORR 40");
            Assert.True(bench.Instrument.Connect());
            bench.Instrument.InitInstrument();
            ECInstrumentSettings s = bench.Instrument.InstrumentSettings;
            Assert.Equal(3, s.currentRangeIndex);
            Assert.Equal(1, s.MiscSettings.EadcRange);
            Assert.Equal(0, s.MiscSettings.EADCfilterType);
            Assert.Equal(1234, s.MiscSettings.RotatorSettings);
            Assert.True(s.currentRangeAuto);
            Assert.Equal(3, s.ControlLoopSettings.controlLoopBandwidth);
            Assert.Equal(5000, s.ControlLoopSettings.ComplianceSetting);
            Assert.True(s.ControlLoopSettings.BiasRejection);
            Assert.Equal(1, s.ControlLoopSettings.ExternalInputMode);
            Assert.True(s.IRCompensationSettings.Enabled);
            Assert.Equal(0, s.IRCompensationSettings.IRType);
            CISettings ci = s.IRCompensationSettings.CISettings;
            Assert.Equal(new[] { 250, 300, 20, 60, 40 }, new[] { ci.CiPeriod, ci.CiOpenTime, ci.CIOpenDelay, ci.CIClosedDelay, ci.CICorrection });

            // With positive feedback, its value is read instead of the CI values.
            Device(bench, "IRTYPE 1;PFBACK 1.5;CIPERD 400");
            bench.Instrument.QuerySettings();
            Assert.Equal(1, s.IRCompensationSettings.IRType);
            Assert.Equal(1.5f, s.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback);
            // The device now holds CIPERD 400, yet the CI values read earlier stay at 250, and the
            // successful query leaves ErrorMessage empty.
            Assert.Equal(250, ci.CiPeriod);
            Assert.Equal("", bench.Instrument.ErrorMessage);
        }
    }

    [Fact]
    public void FrontPanelCurrentAdcFilterIsReadThroughTheSwappedCode()
    {
        using (ECBench bench = new ECBench())
        {
            // 10 Hz lowpass (1) goes out as the device's code 0; the front panel then selects
            // None, which the device reports as 1.
            bench.Instrument.InstrumentSettings.MiscSettings.IADCfilterType = 1;
            Assert.Equal("0", Device(bench, "IADCFL?"));
            Device(bench, "IADCFL 1");
            bench.Instrument.QuerySettings();
            // QuerySettings maps the device's 1 back to index 0, None, so the swap holds in both
            // directions.
            Assert.Equal(0, bench.Instrument.InstrumentSettings.MiscSettings.IADCfilterType);
            Assert.Equal("1", Device(bench, "IADCFL?"));
        }
    }

    [Fact]
    public void RejectedCommandPutsTheDeviceErrorWithTheCommandIntoErrorMessage()
    {
        using (ECBench bench = new ECBench())
        {
            Set(bench.Instrument, "InstrumentSettings.ControlLoopSettings.ComplianceSetting", "40000");
            Assert.Equal("Parameter out of range ( reference command:CELIMV 40000 \r\n)", bench.Instrument.ErrorMessage);
            Assert.Equal("3000", Device(bench, "CELIMV?"));

            // The device kept its value: the next read of the front panel brings it back.
            bench.Instrument.QuerySettings();
            Assert.Equal(3000, bench.Instrument.InstrumentSettings.ControlLoopSettings.ComplianceSetting);
            Assert.Equal("", bench.Instrument.ErrorMessage);
        }
    }

    [Fact]
    public void SetSendsEachSettingAndGetShowsTheConvertersText()
    {
        using (ECBench bench = new ECBench())
        {
            // path, text, device query, kept value; the feedback mode last, since galvanostatic
            // locks IR compensation and autorange.
            string[][] settings =
            {
                new[] { "currentRangeIndex", "10mA", "IRANGE?", "3" },
                new[] { "currentRangeAuto", "True", "IRNAUT?", "1" },
                new[] { "filterEType", "10 Hz Low-pass", "LPFILE?", "1" },
                new[] { "filterIType", "10 Hz Low-pass", "LPFILI?", "1" },
                new[] { "MiscSettings.EadcRange", "±15", "EADCRG?", "2" },
                new[] { "MiscSettings.TimebaseState", "Manual", "AUTOTB?", "1" },
                new[] { "MiscSettings.RotatorSettings", "1234", "ROTATE?", "1234" },
                new[] { "MiscSettings.EADCfilterType", "10 Hz lowpass", "EADCFL?", "1" },
                new[] { "MiscSettings.IADCfilterType", "None", "IADCFL?", "1" },
                new[] { "ControlLoopSettings.controlLoopBandwidth", "10Hz", "CLBWTH?", "5" },
                new[] { "ControlLoopSettings.ComplianceLimit", "False", "CELIMT?", "0" },
                new[] { "ControlLoopSettings.ComplianceSetting", "5000", "CELIMV?", "5000" },
                new[] { "ControlLoopSettings.BiasRejection", "True", "BRENAB?", "1" },
                new[] { "ControlLoopSettings.ExternalInputMode", "Direct Control", "DCNTRL?", "1" },
                new[] { "IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback", "2.5", "PFBACK?", "2.5" },
                new[] { "IRCompensationSettings.IRType", "CI Boost(F)", "IRTYPE?", "0" },
                new[] { "IRCompensationSettings.Enabled", "True", "IRENAB?", "1" },
                new[] { "ControlLoopSettings.feedbacktype", "Galvanostatic", "ECMODE?", "1" },
            };
            // Each row is set from its converter text, read back as the same text through
            // Program.Get, and checked against the device's reply, with the property name as the
            // failure message. For example, 10mA is the third range entry and goes out as IRANGE
            // 3, and None for the current filter goes out as the swapped code 1.
            foreach (string[] setting in settings)
            {
                string path = "InstrumentSettings." + setting[0];
                Set(bench.Instrument, path, setting[1]);
                Assert.Equal(setting[1], Program.Get(bench.Instrument, path));
                Assert.True(setting[3] == Device(bench, setting[2]), setting[0]);
            }
            // With Direct Control chosen, the write-to-scan switch ADDSCN must still read 0, and
            // no command may have been refused.
            Assert.Equal("0", Device(bench, "ADDSCN?"));
            Assert.Equal("", bench.Instrument.ErrorMessage);

            Set(bench.Instrument, "ActiveRE", "SCE");
            Assert.Equal(0.241, bench.Instrument.REPotential.getValue(VoltageUnits.V), 9);
        }
    }

    [Fact]
    public void ConnectWithoutFrontPanelPushesTheStoredSettings()
    {
        using (ECBench bench = new ECBench(connect: false))
        {
            ECInstrument instrument = bench.Instrument;
            // With ReadFromFrontPanel off, Connect and InitInstrument push the stored values
            // instead of reading the device's.
            Set(instrument, "ReadFromFrontPanel", "False");
            Set(instrument, "InstrumentSettings.currentRangeIndex", "100µA");
            Set(instrument, "InstrumentSettings.MiscSettings.IADCfilterType", "None");
            Set(instrument, "InstrumentSettings.IRCompensationSettings.IRType", "CI Boost(F)");
            Set(instrument, "InstrumentSettings.IRCompensationSettings.Enabled", "True");
            // The CI values are read-only in the grid: the CI editor writes them.
            CISettings ci = instrument.InstrumentSettings.IRCompensationSettings.CISettings;
            ci.CiPeriod = 250;
            ci.CiOpenTime = 300;
            ci.CIOpenDelay = 20;
            ci.CIClosedDelay = 60;
            Assert.True(instrument.Connect());
            instrument.InitInstrument();
            // The expected replies follow the mappings checked above: 100µA is index 4 and goes
            // out as IRANGE 5, None as IADCFL 1, and CI Boost(F) as IRTYPE 0.
            Assert.Equal(new[] { "5", "1", "0", "1", "250", "300", "20", "60" },
                         new[] { "IRANGE?", "IADCFL?", "IRTYPE?", "IRENAB?", "CIPERD?", "CIOPEN?", "CIDLAY? 0", "CIDLAY? 1" }.Select(q => Device(bench, q)));
            Assert.Equal("", instrument.ErrorMessage);
        }
    }

    [Fact]
    public void ConvertersOfferTheirValueLists()
    {
        // No device is involved. Each list is the converter's standard values turned into text,
        // compared exactly and in order, spaces included.
        ECInstrument instrument = new ECInstrument(new LabProject());
        ECInstrumentSettings s = instrument.InstrumentSettings;
        Assert.Equal(new[] { "1A", "100mA", "10mA", "1mA", "100µA", "10µA", "1µA", "100nA", "10nA", "1nA" }, Offered(s, "currentRangeIndex"));
        Assert.Equal(new[] { "None", "10 Hz Low-pass" }, Offered(s, "filterEType"));
        Assert.Equal(new[] { "1MHz", "100kHz", "10kHz", "1kHz", "100Hz", "10Hz" }, Offered(s.ControlLoopSettings, "controlLoopBandwidth"));
        Assert.Equal(new[] { "Potentiostatic", "Galvanostatic", "ZRA" }, Offered(s.ControlLoopSettings, "feedbacktype"));
        Assert.Equal(new[] { "Disabled", "Write to scan", "Direct Control" }, Offered(s.ControlLoopSettings, "ExternalInputMode"));
        Assert.Equal(new[] { "None", "10 Hz lowpass", "10 kHz (anti-alias)" }, Offered(s.MiscSettings, "IADCfilterType"));
        Assert.Equal(new[] { "±2V", "±5V", "±15" }, Offered(s.MiscSettings, "EadcRange"));
        Assert.Equal(new[] { "CI Boost(F)", " Positive Feedback(T)" }, Offered(s.IRCompensationSettings, "IRType"));
        Assert.Equal(new[] { "SHE", "SCE", "Ag/AgCl/KCl(satured)" }, Offered(instrument, "ActiveRE"));
        Assert.Equal(new[] { "1024 usec", "512 usec", "256 usec", "128 usec", "64 usec", "32 usec", "16 usec", "8 usec", "4 usec" },
                     Offered(new ECCv(), "SamplingRate"));
    }

    [Fact]
    public void LiveUpdatePollsTheSettingsUntilItIsTurnedOff()
    {
        using (ECBench bench = new ECBench())
        {
            ECInstrument instrument = bench.Instrument;
            // With live update on, the instrument keeps polling. Within ten seconds, a compliance
            // of 7000 set on the front panel must reach the settings while the panel labels say
            // Connected and show zero current and voltage.
            instrument.UpdateTimeInterval = 1;
            Set(instrument, "LiveUpdate", "True");
            Device(bench, "CELIMV 7000");
            Func<string[]> labels = () => instrument.InstrumentPanel.Controls.Cast<Control>().Select(c => c.Text).ToArray();
            Assert.True(WaitFor(() => instrument.InstrumentSettings.ControlLoopSettings.ComplianceSetting == 7000
                                      && labels().Contains("Connected"), 10000));
            Assert.Contains("Current: 0 A", labels());
            Assert.Contains("Voltage: 0 V", labels());

            // Once live update is off and the instrument no longer reports busy, a front-panel
            // change to 8000 must not be picked up during the next 1.5 s, so 7000 stays.
            Set(instrument, "LiveUpdate", "False");
            Assert.True(WaitFor(() => !instrument.IsBusy(), 10000));
            Device(bench, "CELIMV 8000");
            Thread.Sleep(1500);
            Assert.Equal(7000, instrument.InstrumentSettings.ControlLoopSettings.ComplianceSetting);
            Assert.Empty(bench.Boxes.Texts);
        }
    }

    [Fact]
    public void LiveUpdateLeavesTheLinkToARun()
    {
        using (ECBench bench = new ECBench())
        {
            bench.Instrument.UpdateTimeInterval = 1;
            bench.Instrument.LiveUpdate = true;
            bench.Add<ECCv>();
            // Live update stays on while an ECCv step runs, and E is collected in mV from every
            // blob the run reports.
            var e = ECBench.Values(bench.Run(), ObservableTag.E, VoltageUnits.mV);
            // A query on the link while the data stream runs would cost packets: E would jump.
            Assert.Equal(1000, e.Max(), 0);
            // The peak must round to 1000 mV, and no two neighbouring samples may differ by 1 mV
            // or more.
            Assert.True(e.Zip(e.Skip(1), (a, b) => Math.Abs(b - a)).Max() < 1);
            // The instrument still reports busy after the run, with live update left on.
            Assert.True(bench.Instrument.IsBusy());
            Assert.Empty(bench.Boxes.Texts);
        }
    }

    [Fact]
    public void CurrentLimitsTakeACurrentInRangeAndClampOneOutside()
    {
        ECInstrumentSettings s = new ECInstrument(new LabProject()).InstrumentSettings;
        CurrentObservable i = new CurrentObservable(0, CurrentUnits.mA);
        // 50 µA lies inside the limits and is kept as 0.05 mA. -1 A lies outside and is replaced
        // by GetMinCurrent, compared in mA.
        s.SetCurrentLimits(new CurrentObservable(50, CurrentUnits.uA), i);
        Assert.Equal(0.05, i.getValue(CurrentUnits.mA), 9);
        s.SetCurrentLimits(new CurrentObservable(-1, CurrentUnits.A), i);
        Assert.Equal(s.GetMinCurrent(), i.getValue(CurrentUnits.mA), 9);
    }

    [Fact]
    public void DataChunksComeWholeThroughALinkThatReturnsFewerBytesThanAsked()
    {
        // The listener plays the device by hand: the instrument's link connects to it, and the
        // accepted socket writes one packet built by ECRampTests.Feed.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ECInstrument instrument = new ECInstrument(new LabProject());
        instrument.ActiveLink = new ShortLink(((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.True(instrument.ActiveLink.Connect());
        using (MessageBoxAnswerer boxes = new MessageBoxAnswerer(TextWriter.Null))
        using (TcpClient device = listener.AcceptTcpClient())
        {
            // 600 frames: read as a chunk of 512 frames, then the rest with the footer.
            byte[] packet = ECRampTests.Feed.Packet(Enumerable.Repeat(0x800u, 600).ToArray(), 0);
            device.GetStream().Write(packet, 0, packet.Length);
            TimeObservable start = new TimeObservable(0, TimeUnits.usec), rate = new TimeObservable(1024, TimeUnits.usec);
            List<double> e = new List<double>();
            // Between them, two calls to getDataPoints must return all 600 points. E, rounded to
            // six places, must run 0, 0.001 up to 0.599 in order, so no frame is lost, doubled or
            // misjoined across the capped reads.
            for (int chunk = 0; chunk < 2; chunk++)
            {
                bool skip = false;
                e.AddRange(instrument.getDataPoints(ref start, rate, rate, new TimeObservable(10, TimeUnits.sec), new TimeObservable(0, TimeUnits.sec),
                                                    true, ref skip, WaveType.eRamp).Select(p => Math.Round(p.Voltage, 6)));
            }
            Assert.Equal(Enumerable.Range(0, 600).Select(k => Math.Round(k * 1e-3, 6)), e);
            Assert.Empty(boxes.Texts);
        }
        instrument.ActiveLink.Close();
        listener.Stop();
    }

    /// <summary>
    /// A link that hands out at most 1000 bytes a read, as a network stream's Read may.
    /// </summary>
    private class ShortLink : ComLink
    {
        public ShortLink(int port) : base("127.0.0.1", port)
        {
        }

        /// <summary>
        /// 1000 bytes is not a whole number of 16-byte frames, so a frame straddles two reads and
        /// the reader has to loop until it holds the count it asked for.
        /// </summary>
        public override int ReadBytes(int count, byte[] buffer, int timeout = 3000)
        {
            return base.ReadBytes(Math.Min(count, 1000), buffer, timeout);
        }
    }

    /// <summary>
    /// Sends commands to the device as a second client (its front panel), and returns the reply
    /// to the last one when it is a query.
    /// </summary>
    private static string Device(ECBench bench, string commands)
    {
        using (TcpClient client = new TcpClient("127.0.0.1", bench.Device.Port))
        {
            NetworkStream stream = client.GetStream();
            // Only the last command's first word decides whether a reply is expected. A set
            // command gets *IDN? appended, so the device answers one line after the commands and
            // ReadLine waits for it before the client is closed.
            bool query = commands.Split(';').Last().Split(' ')[0].EndsWith("?");
            byte[] bytes = Encoding.ASCII.GetBytes(commands + (query ? "" : ";*IDN?") + "\n");
            stream.Write(bytes, 0, bytes.Length);
            return new StreamReader(stream, Encoding.ASCII).ReadLine();
        }
    }

    private static bool WaitFor(Func<bool> condition, int milliseconds)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        // Polls every 50 ms until the condition holds or time runs out, then checks once more, so
        // a condition met at the deadline still passes.
        while (!condition() && DateTime.Now < end)
            Thread.Sleep(50);
        return condition();
    }

    /// <summary>
    /// Sets a property at a dotted path from its text, through the property's TypeConverter, as a
    /// property grid does.
    /// </summary>
    private static void Set(object target, string path, string text)
    {
        // Program.Find walks the dotted path and returns the descriptor together with the object
        // that owns it. The converter then parses the text with a context for that owner.
        object owner;
        PropertyDescriptor property = Program.Find(target, path, out owner);
        property.SetValue(owner, property.Converter.ConvertFromString(new Program.Context(owner, property), text));
    }

    private static string[] Offered(object owner, string name)
    {
        // The converter's standard values, each turned back into display text with the same
        // context, give the list that the grid would offer.
        PropertyDescriptor property = TypeDescriptor.GetProperties(owner)[name];
        Program.Context context = new Program.Context(owner, property);
        return property.Converter.GetStandardValues(context).Cast<object>()
            .Select(v => property.Converter.ConvertToString(context, v)).ToArray();
    }
}
