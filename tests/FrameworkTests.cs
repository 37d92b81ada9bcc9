/*
 * Exercises framework types directly, without a device: observables and their units, a step's data
 * store, the TCP link's buffered reads, a project's threaded run, observable registration,
 * locking, logging and a settings converter. The nested Step exposes its store and reports three
 * fixed progress events, so the store and the run can be checked on their own. InterlockedMax lets
 * two racing threads record the most that were inside a lock at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DorviDor;
using NORRELIXInstrumentPool;
using SRS780Instrument;
using Xunit;

// Mono's WinForms is not safe for controls made on several threads at once; the tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FrameworkTests
{
    /// <summary>
    /// A step that exposes its store, and reports three blobs when run.
    /// </summary>
    private class Step : LabAtomicStep
    {
        /// <summary>
        /// Creates the store up front so Store can be called before any run.
        /// </summary>
        public Step() { _dataNew = new LabData(this); }
        public void Store(LabObservable ob) { _dataNew.StoreObservable(ob); }
        /// <summary>
        /// Reports percents 0, 1 and 2, each with one empty blob. The project run test expects that
        /// order for each repeat.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker)
        {
            for (int i = 0; i < 3; i++)
                worker.ReportProgress(i, new[] { new LabDataBlob() });
        }
    }

    [Fact]
    public void UnitsConvertByTheirFactorsWithinOneKind()
    {
        // Each unit converts by its factor: 1.5 ms is 1500 us, 2 uHz is 2e-6 Hz, 1.003 kOhm is
        // 1003 ohm and 20 mA is 0.02 A.
        Assert.Equal(1500, new TimeObservable(1.5, TimeUnits.msec).getValue(TimeUnits.usec), 9);
        Assert.Equal(2e-6, new FrequencyObservable(2, FrequencyUnits.uHz).getValue(FrequencyUnits.Hz), 15);
        Assert.Equal(1003, new ResistanceObservable(1.003, ResistanceUnits.kOhm).getValue(ResistanceUnits.Ohm), 9);
        Assert.Equal(0.02, new CurrentObservable(20, CurrentUnits.mA).getValue(CurrentUnits.A), 12);

        VoltageObservable v = new VoltageObservable(250, VoltageUnits.mV);
        // ConvertTo changes the observable in place: the value becomes 0.25 and the unit V.
        v.ConvertTo(VoltageUnits.V);
        Assert.Equal(0.25, v.Value, 12);
        VoltageUnits unit = v.Unit;
        Assert.Equal(VoltageUnits.V, unit);

        // Asking for a unit of another kind, or casting the unit to another kind's enum, throws
        // InvalidCastException instead of converting.
        Assert.Throws<InvalidCastException>(() => v.getValue(TimeUnits.sec));
        Assert.Throws<InvalidCastException>(() => (TimeUnits)v.Unit);
    }

    [Fact]
    public void DataStoreHandsOutCopiesAndClearsLazily()
    {
        Step step = new Step();
        ObservableInfo z = new ObservableInfo(ObservableState.UserSelectable, ObservableTag.Z, ObservableType.Resistance,
            ResistanceUnits.Ohm, typeof(double), AxisType.IMPEDANCE, ObservableInfoType.Measured);
        step.Store(new ResistanceObservable(ObservableTag.Z, 5, ResistanceUnits.Ohm));

        // GetObservable hands out a copy: changing its tag and value leaves the stored observable
        // with tag Z and value 5.
        LabObservable copy = step.GetObservable(null, z, null, 0);
        copy.Tag = "other";
        copy.Value = 7;
        Assert.Equal(ObservableTag.Z, step.GetObservable(null, z, null, 0).Tag);
        Assert.Equal(5, step.getObservableList(z)[0].Value);

        // MarkToClear leaves the old value in place until the next Store, which then replaces it
        // instead of adding a second entry.
        step.MarkToClear();
        Assert.Single(step.getObservableList(z));
        step.Store(new ResistanceObservable(ObservableTag.Z, 9, ResistanceUnits.Ohm));
        Assert.Equal(9, Assert.Single(step.getObservableList(z)).Value);
    }

    [Fact]
    public void LinkReadsLinesAndBytesFromOneBuffer()
    {
        // Port 0 lets the system pick a free port, which is read back from the listener.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        ComLink link = new ComLink("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        Assert.True(link.Connect());
        using (Socket peer = listener.AcceptSocket())
        {
            StringBuilder sb = new StringBuilder();
            peer.Send(Encoding.ASCII.GetBytes("12"));
            // A line without its terminator returns 0 after the 100 ms timeout. The bytes stay
            // buffered and join the rest once the line ends.
            Assert.Equal(0, link.ReadLine(ref sb, 100));
            peer.Send(Encoding.ASCII.GetBytes("3\r\n"));
            // The count is the line's length without CR LF.
            Assert.Equal(3, link.ReadLine(ref sb, 2000));
            Assert.Equal("123", sb.ToString());

            // Bytes above 127 become chars of the same code, one per byte. The line ends at the
            // first CR LF, and the 0x0A and 0x0D after it are left for ReadBytes.
            peer.Send(new byte[] { 0x1F, 0xB5, 0xFF, (byte)'\r', (byte)'\n', 0x80, 0x0A, 0x0D });
            Assert.Equal(3, link.ReadLine(ref sb, 2000));
            // The second ReadLine replaces sb's content instead of appending to "123".
            Assert.Equal("\u001F\u00B5\u00FF", sb.ToString());
            byte[] buffer = new byte[8];
            // ReadBytes takes from the same buffer the line reader filled, so bytes that arrived
            // after the line are not lost.
            Assert.Equal(3, link.ReadBytes(3, buffer, 2000));
            Assert.Equal(new byte[] { 0x80, 0x0A, 0x0D }, new ArraySegment<byte>(buffer, 0, 3));

            peer.Send(new byte[] { 1, 2 });
            // Asking for 5 bytes when only 2 arrive returns 2 once the 300 ms timeout passes.
            Assert.Equal(2, link.ReadBytes(5, buffer, timeout: 300));
        }
        link.Close();
        listener.Stop();
    }

    [Fact]
    public void ProjectRunDeliversProgressInOrderToAWaitingThread()
    {
        using (new UserControl())
        {
            LabProject project = new LabProject();
            // Repeat = 2 runs the step twice, so its three progress events come twice.
            Step step = new Step { Repeat = 2 };
            project.AddAction(step);
            List<int> percents = new List<int>();
            bool completed = false;
            // Every event must name the step, and percents are gathered in arrival order.
            project.Progress += (s, e) => { Assert.Same(step, e.Action); percents.Add(e.Percent); };
            project.Completed += (s, e) => completed = e.Error == null;
            project.Run();
            // Wait blocks this thread until the run ends, up to 5000 ms, and returns true when it
            // ended in time.
            Assert.True(project.Wait(5000));
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 2 }, percents);
            // Completed must have fired with no error.
            Assert.True(completed);
            Assert.False(project.IsRunning());
        }
    }

    [Fact]
    public void RegisteringAgainKeepsOneInfoPerTagAndOneFilterPerBit()
    {
        LabProject project = new LabProject();
        ECSine sine = new ECSine();
        project.AddAction(sine);
        // AddAction already registers the sine. Registering again must still leave one E info and
        // 11 State entries.
        sine.RegisterObservables(project);

        List<ObservableInfo> infos = sine.getObservableInfoList();
        Assert.Single(infos, i => i.Tag == ObservableTag.E);
        Assert.Equal(11, infos.Count(i => i.Tag == ObservableTag.State));
        // Looking up the State tag returns the EC kind of state info.
        Assert.IsType<ECStateObservableInfo>(sine.GetObservableInfo(ObservableTag.State));
        // Every info points back to the sine as its parent.
        Assert.All(infos, i => Assert.Same(sine, i.ParentAction));
    }

    [Fact]
    public void DataSetLockAdmitsOneThreadAtATimeFromTheFirstLock()
    {
        int inside = 0, most = 0;
        // Runs up to 200 rounds and stops early once two threads were seen inside together.
        // Overlap depends on timing, so one round alone proves little.
        for (int round = 0; round < 200 && most < 2; round++)
        {
            ECDataSet set = new ECDataSet("E");
            // The Barrier releases both threads at once, so they race for a new set's first lock.
            using (Barrier start = new Barrier(2))
            {
                ThreadStart locker = () =>
                {
                    start.SignalAndWait();
                    set.LockData();
                    // inside counts the threads holding the lock. The 2 ms sleep widens the window
                    // in which a second thread could enter.
                    int now = Interlocked.Increment(ref inside);
                    InterlockedMax(ref most, now);
                    Thread.Sleep(2);
                    Interlocked.Decrement(ref inside);
                    set.UnlockData();
                };
                Thread other = new Thread(locker);
                other.Start();
                // The test thread itself is the second locker.
                locker();
                other.Join();
            }
        }
        // most stays 1 only if no two threads ever held the lock together.
        Assert.Equal(1, most);
    }

    /// <summary>
    /// Raises most to value atomically. The compare-exchange succeeds only if most still equals the
    /// value just read; otherwise it rereads and retries, and the loop ends once most is not below
    /// value. Example: with most 1 and value 2, most becomes 2; with most 2 and value 1, nothing
    /// changes.
    /// </summary>
    private static void InterlockedMax(ref int most, int value)
    {
        int seen;
        while (value > (seen = most) && Interlocked.CompareExchange(ref most, value, seen) != seen)
        {
        }
    }

    [Fact]
    public void EcInfoOfAnotherTypeGivesNoObservableForAPoint()
    {
        // Processing returns null for this Time-typed info with tag T2, even though the point has
        // a Time set.
        ECObservableInfo info = new ECObservableInfo(ObservableState.UserSelectable, "T2", ObservableType.Time, TimeUnits.usec, typeof(double));
        Assert.Null(info.Processing(null, new ECDataPoint { Time = 5 }));
    }

    [Fact]
    public void StateObservableCloneKeepsTheKindThatReadsThePoint()
    {
        ECStateObservable state = new ECStateObservable(ObservableTag.State) { State = 5 };
        // Clone keeps the derived type and the tag.
        LabObservable copy = (LabObservable)state.Clone();
        Assert.IsType<ECStateObservable>(copy);
        Assert.Equal(ObservableTag.State, copy.Tag);
        // The clone reads 9 from the point's state while the original keeps 5, so the clone and
        // the original are independent.
        copy.UpdateValue(new ECDataPoint { State = new StateObservable(9u) });
        Assert.Equal(9, copy.Value);
        Assert.Equal(5, state.Value);
    }

    [Fact]
    public void LoggerWritesNothingWhileLoggingIsOff()
    {
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        // With logging off, writes, buffered appends and flushes do nothing, Open fails and no
        // file is created.
        CLogger logger = new CLogger { FileName = file, bLogging = false };
        logger.WriteAppend("x");
        logger.AppendBuffer("x");
        logger.FlushData();
        Assert.False(logger.Open());
        Assert.False(File.Exists(file));

        // Once logging is on, a direct write and a buffered append reach the file in call order
        // with nothing added between them: "ab".
        logger.bLogging = true;
        logger.WriteAppend("a");
        logger.AppendBuffer("b");
        logger.FlushData();
        Assert.Equal("ab", File.ReadAllText(file));
        File.Delete(file);
    }

    [Fact]
    public void RangeConverterMapsPositionsToTheirTexts()
    {
        // The settings are built with a null action only to reach the property's converter.
        PropertyDescriptor property = TypeDescriptor.GetProperties(new SR780InstrumentSettings((SR780Action)null))["UserConstant"];
        TypeConverter converter = property.Converter;
        // The converter maps a position to its text and back: 3 is "1 mA/V", "10 uA/V" is 5, and
        // the standard values are positions 0 to 9.
        Assert.Equal("1 mA/V", converter.ConvertToString(3));
        Assert.Equal(5, converter.ConvertFromString("10 uA/V"));
        Assert.Equal(Enumerable.Range(0, 10).Cast<object>(), converter.GetStandardValues().Cast<object>());
    }
}
