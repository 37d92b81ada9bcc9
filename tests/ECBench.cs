using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DorviDor;
using LabHost;
using ECSim;
using NORRELIXInstrumentPool;

/// <summary>
/// The potentiostat as the host joins it, against the stand-in on a free loopback port: a project,
/// an ECInstrument with a TCP link, connected and initialised. Run() runs the project's steps and
/// returns the blobs they reported. Message boxes are answered (and recorded) as LabHost answers them.
/// </summary>
public sealed class ECBench : IDisposable
{
    public readonly ECSimulator Device;
    public readonly LabProject Project = new LabProject();
    public readonly ECInstrument Instrument;
    public readonly MessageBoxAnswerer Boxes = new MessageBoxAnswerer(TextWriter.Null);

    public ECBench(double resistance = 1000, bool connect = true)
    {
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        Device = new ECSimulator(0, resistance);
        Device.Start();
        Instrument = new ECInstrument(Project);
        Instrument.ActiveLink = new ComLink("127.0.0.1", Device.Port);
        Project.AddInstrument(Instrument);
        if (connect)
        {
            if (!Instrument.Connect())
                throw new InvalidOperationException("connect failed: " + string.Join(" / ", Boxes.Texts));
            Instrument.InitInstrument();
        }
    }

    public T Add<T>(LabControl parent = null) where T : LabAction, new()
    {
        T step = new T();
        Project.AddAction(step, parent);
        return step;
    }

    /// <summary>
    /// Runs the project and returns every blob reported, in order; throws what the run threw.
    /// </summary>
    public List<LabDataBlob> Run(int timeoutMs = 60000)
    {
        return Run(Project, timeoutMs);
    }

    /// <summary>
    /// Runs a project (a loaded one, say) as Run does the bench's own.
    /// </summary>
    public static List<LabDataBlob> Run(LabProject project, int timeoutMs = 60000)
    {
        List<LabDataBlob> blobs = new List<LabDataBlob>();
        Exception error = null;
        EventHandler<LabProgressEventArgs> progress = (s, e) => { if (e.Blobs != null) blobs.AddRange(e.Blobs); };
        System.ComponentModel.RunWorkerCompletedEventHandler completed = (s, e) => error = e.Error;
        project.Progress += progress;
        project.Completed += completed;
        try
        {
            project.Run();
            if (!project.Wait(timeoutMs))
            {
                project.Stop();
                project.Wait(10000);
                throw new TimeoutException("the run did not end");
            }
        }
        finally
        {
            project.Progress -= progress;
            project.Completed -= completed;
        }
        if (error != null)
            throw new Exception("run failed", error);
        return blobs;
    }

    /// <summary>
    /// The values of one tag in the blobs, in the unit given.
    /// </summary>
    public static List<double> Values(IEnumerable<LabDataBlob> blobs, string tag, LabUnits unit)
    {
        List<double> values = new List<double>();
        foreach (LabDataBlob blob in blobs)
            for (int i = 0; i < blob.Size; i++)
                if (blob[i] != null && blob[i].Tag == tag)
                    values.Add(blob[i].getValue(unit));
        return values;
    }

    public void Dispose()
    {
        try { Instrument.Disconnect(); } catch (Exception) { }
        Device.Dispose();
        Boxes.Dispose();
    }
}
