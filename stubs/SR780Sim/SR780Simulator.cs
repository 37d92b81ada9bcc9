// Stand-in for the swept-sine signal analyser (an SR780, or an SR785) that the 002 plug-in drives;
// the instrument cannot be had here. A small TCP server on 127.0.0.1 that answers the commands the
// plug-in sends (SR780Instrument, SR780InstrumentSettings, SR780Sweep): identification, *RST, the
// set-up and settings commands (kept, and returned when queried with "?"), *ESR?, *OPC?, the idle
// polls F, R and B, and a swept-sine measurement: STRT starts a sweep over the frequencies the
// settings give, SSFR? reports the newest point measured and DSPY? returns the measured re,im.
// The measured object is a dummy cell: a resistor, optionally with a capacitor in parallel.
// Commands end with CR, LF or ';'; each query gets one reply line ending in CR LF, a set command
// none. An unknown command, or a header not followed by a space, '?' or the end, sets the
// command-error bit of *ESR?, a bad argument the execution-error bit.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SR780Sim
{
    public class SR780Simulator : IDisposable
    {
        // The settings the plug-in sends; any other command is unknown.
        static readonly HashSet<string> SettingCommands = new HashSet<string>(
            ("SSAM SSTR SSTP SRPT SNPS SSTY I1CP I2CP I1RG I2RG I1AF I2AF USRC I1GD I2GD " +
             "OUTX MGRP USRS MEAS DISP DFMT VIEW SRCO SSAL SRMP SARS TMOD").Split(' '));
        // The sweep after *RST: 100 Hz to 10 kHz, 50 points, logarithmic, single sweep. Settings
        // that are not named here read 0 until they are set.
        const string ResetSweep = "SSTR 2,100;SSTP 2,10000;SNPS 2,50;SSTY 2,1;SRPT 2,0";
        const int CommandError = 32, ExecutionError = 16;   // *ESR? bits
        const int RValid = 128, FValid = 64, CommError = 8;  // B status bits, as SR780Instrument names them
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly object device = new object();
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        readonly string model;
        readonly double resistance, capacitance, msPerPoint;
        readonly Stopwatch sweepClock = new Stopwatch();
        double[] sweep;   // frequencies of the last sweep started, or of the reset settings
        int esr;

        public SR780Simulator(int port = 0, string model = "SR780", double resistance = 1000,
            double capacitance = 0, double msPerPoint = 5)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.model = model;
            this.resistance = resistance;
            this.capacitance = capacitance;
            this.msPerPoint = msPerPoint;
            Reset();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                foreach (TcpClient client in clients.ToArray())
                    client.Close();
        }

        void AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (clients) clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            var command = new StringBuilder();
            var buffer = new byte[1024];
            try
            {
                NetworkStream stream = client.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < n; i++)
                    {
                        char c = (char)buffer[i];
                        if (c != '\r' && c != '\n' && c != ';')
                        {
                            command.Append(c);
                            continue;
                        }
                        string reply;
                        lock (device) reply = Execute(command.ToString().Trim());
                        command.Clear();
                        if (reply != null)
                        {
                            byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
            }
            catch (Exception) { }   // the client went away, or Dispose closed it
            finally
            {
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        // Runs one command and returns its reply line, or null when it has none. The header is
        // the first four characters, or the whole of a shorter command; a space separates it from
        // the arguments ("I1GD1" is no command).
        string Execute(string command)
        {
            if (command.Length == 0) return null;
            string header = command.Substring(0, Math.Min(4, command.Length)).ToUpperInvariant();
            string rest = command.Substring(header.Length);
            if (rest.Length > 0 && rest[0] != ' ' && rest[0] != '?')
            {
                esr |= CommandError;
                return null;
            }
            rest = rest.Trim();
            bool query = rest.StartsWith("?");
            rest = rest.TrimStart('?').Trim();
            string[] args = rest.Length == 0 ? new string[0] : rest.Split(',').Select(a => a.Trim()).ToArray();
            try
            {
                switch (query ? header + "?" : header)
                {
                    case "*IDN?": return "Stand-in," + model + ",0,1";
                    case "*RST": Reset(); return null;
                    case "*OPC?": return "1";
                    case "*ESR?":
                        int status = esr;
                        esr = 0;
                        return status.ToString(Inv);
                    case "STRT":
                        sweep = Frequencies();
                        sweepClock.Restart();
                        return null;
                    case "SSFR?": return MeasuredIndex().ToString(Inv);
                    case "DSPY?":   // display, point
                        int index = int.Parse(args[1], Inv);
                        if (index < 0 || index >= sweep.Length) throw new ArgumentOutOfRangeException();
                        return Display(index);
                    case "F": return SourceFrequency().ToString("R", Inv);
                    case "R": return Magnitude(SourceFrequency()).ToString("R", Inv);
                    case "B": return (RValid | FValid | ((esr & CommandError) != 0 ? CommError : 0)).ToString(Inv);
                }
                if (!SettingCommands.Contains(header))
                {
                    esr |= CommandError;
                    return null;
                }
                return query ? Read(header, args) : Keep(header, args);
            }
            catch (Exception)
            {
                esr |= ExecutionError;
                return null;
            }
        }

        void Reset()
        {
            settings.Clear();
            foreach (string command in ResetSweep.Split(';'))
                Execute(command);
            sweep = Frequencies();
            sweepClock.Reset();
        }

        // A setting's first argument picks the display (or channel, or constant) when there are
        // more; 2 addresses both displays, 0 and 1, as the plug-in's SetStartFrequency says.
        string Keep(string header, string[] args)
        {
            double value;
            if (args.Length == 0 || args.Any(a => !double.TryParse(a, NumberStyles.Float, Inv, out value)
                                                 || double.IsNaN(value) || double.IsInfinity(value)))
                throw new FormatException();
            if (args.Length == 1)
                settings[header] = args[0];
            else
                foreach (string target in args[0] == "2" ? new[] { "0", "1" } : new[] { args[0] })
                    settings[header + " " + target] = string.Join(",", args.Skip(1));
            return null;
        }

        string Read(string header, string[] args)
        {
            string key = args.Length == 0 ? header : header + " " + (args[0] == "2" ? "0" : args[0]);
            string value;
            return settings.TryGetValue(key, out value) ? value : "0";
        }

        double Number(string key)
        {
            return double.Parse(settings[key], Inv);
        }

        // The frequencies of display 0's sweep, built as SR780Sweep builds its table.
        double[] Frequencies()
        {
            double start = Number("SSTR 0"), stop = Number("SSTP 0");
            int points = (int)Number("SNPS 0");
            bool logarithmic = Number("SSTY 0") == 1;
            double factor = Math.Pow(stop / start, 1.0 / (points - 1));
            var table = new double[points];
            for (int i = 0; i < points; i++)
                table[i] = logarithmic ? start * Math.Pow(factor, i) : start + i * ((stop - start) / (points - 1));
            return table;
        }

        // Points finished since STRT, each point taking msPerPoint.
        long Finished()
        {
            return (long)(sweepClock.Elapsed.TotalMilliseconds / msPerPoint);
        }

        bool Repeating()
        {
            return Number("SRPT 0") == 1;
        }

        // SSFR?: the newest point measured, -1 before the first; a single sweep then stays on its
        // last point, a repeated one starts over.
        int MeasuredIndex()
        {
            long finished = Finished();
            return (int)(Repeating() ? (finished - 1) % sweep.Length : Math.Min(finished, sweep.Length) - 1);
        }

        // The point being measured; a single sweep then stays on its last point, a repeated one
        // starts over.
        int MeasuringIndex()
        {
            long finished = Finished();
            return (int)(Repeating() ? finished % sweep.Length : Math.Min(finished, sweep.Length - 1));
        }

        // A point reads 0,0 until it has been measured.
        string Display(int i)
        {
            long finished = Finished();
            if (finished <= i && !(Repeating() && finished >= sweep.Length))
                return "0,0";
            double re, im;
            Cell(sweep[i], out re, out im);
            return re.ToString("R", Inv) + "," + im.ToString("R", Inv);
        }

        double SourceFrequency()
        {
            return sweepClock.IsRunning ? sweep[MeasuringIndex()] : Number("SSTR 0");
        }

        // The dummy cell's impedance: R, in parallel with C when C is not 0.
        void Cell(double frequency, out double re, out double im)
        {
            double x = 2 * Math.PI * frequency * resistance * capacitance;
            re = resistance / (1 + x * x);
            im = 0 - resistance * x / (1 + x * x);
        }

        double Magnitude(double frequency)
        {
            double re, im;
            Cell(frequency, out re, out im);
            return Math.Sqrt(re * re + im * im);
        }
    }

    public static class Program
    {
        // SR780Sim [port] [--model SR785] [--r ohms] [--c farads] [--ms-per-point ms]
        public static int Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            int port = 0;
            string model = "SR780";
            double r = 1000, c = 0, ms = 5;
            bool ok = args.Length == 0 || int.TryParse(args[0], out port);
            for (int i = 1; ok && i < args.Length; i += 2)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (value == null ? null : args[i])
                {
                    case "--model": model = value; break;
                    case "--r": ok = double.TryParse(value, out r); break;
                    case "--c": ok = double.TryParse(value, out c); break;
                    case "--ms-per-point": ok = double.TryParse(value, out ms); break;
                    default: ok = false; break;
                }
            }
            if (!ok)
            {
                Console.Error.WriteLine("usage: SR780Sim [port] [--model SR785] [--r ohms] [--c farads] [--ms-per-point ms]");
                return 2;
            }
            using (var simulator = new SR780Simulator(port, model, r, c, ms))
            {
                simulator.Start();
                Console.WriteLine("SR780Sim ({0}, {1} ohm, {2} F) listening on 127.0.0.1:{3}", model, r, c, simulator.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
