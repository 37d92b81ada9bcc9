// Stand-in for the potentiostat/galvanostat that the DorviDor plug-in drives (ECInstrument and
// its experiments); the device cannot be had here. A TCP server on 127.0.0.1 that speaks the
// plug-in's text protocol: lines end in LF (a CR is dropped), a line holds commands separated by
// ';', a command's arguments are separated by blanks, names are case-insensitive and may carry a
// '$' prefix. A query (name ending in '?') gets exactly one reply line ending in CR LF, a set
// command none. Every setting it is sent is kept and returned by its query. An unknown command or a
// bad or out-of-range argument queues an error code for errlst? (text on errdcd? n).
// The parts of the device are split over this partial class: this file (connections, commands,
// settings, errors, identification), Stream.cs (the binary data stream), Cell.cs (the dummy cell
// and the state word), Ramp.cs and Pulse.cs (the waveform programs), Sine.cs (the sine generator),
// Calibration.cs (calibration table and field calibration) and Firmware.cs (the loader).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ECSim
{
    public partial class ECSimulator : IDisposable
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const string Identification = "SRS,ECSIM,0,2.000.000";   // ECInstrument looks for "SRS,EC"
        const int UnknownCommand = 1, IllegalParameter = 2, OutOfRange = 3;
        static readonly Dictionary<int, string> ErrorTexts = new Dictionary<int, string>
        {
            { 0, "No error" }, { UnknownCommand, "Unknown command" }, { IllegalParameter, "Illegal parameter" },
            { OutOfRange, "Parameter out of range" },
        };
        // The values the device takes for a setting, as the plug-in's lists and ranges give them
        // (range, filters, bandwidth, modes, rotator 0-10000 mV, compliance 500-30000 mV, positive
        // feedback 0-3); a value outside is refused with OutOfRange and not kept.
        static readonly Dictionary<string, double[]> Ranges = new Dictionary<string, double[]>
        {
            { "LPFILE", new double[] { 0, 1 } }, { "LPFILI", new double[] { 0, 1 } }, { "EADCFL", new double[] { 0, 2 } },
            { "IADCFL", new double[] { 0, 2 } }, { "EADCRG", new double[] { 0, 2 } }, { "AUTOTB", new double[] { 0, 1 } },
            { "ROTATE", new double[] { 0, 10000 } }, { "IRNAUT", new double[] { 0, 1 } }, { "IRANGE", new double[] { 1, 10 } },
            { "ECMODE", new double[] { 0, 3 } }, { "CLBWTH", new double[] { 0, 5 } }, { "CELIMT", new double[] { 0, 1 } },
            { "CELIMV", new double[] { 500, 30000 } }, { "BRENAB", new double[] { 0, 1 } }, { "ADDSCN", new double[] { 0, 1 } },
            { "DCNTRL", new double[] { 0, 1 } }, { "IRENAB", new double[] { 0, 1 } }, { "IRTYPE", new double[] { 0, 1 } },
            { "PFBACK", new double[] { 0, 3 } }, { "CEENAB", new double[] { 0, 1 } },
        };
        // Power-on values of settings queried before they are set; any other reads 0. They are the
        // plug-in's own defaults (filters 10 kHz, range 1 A, bandwidth 100 kHz, compliance on at
        // 3000 mV, positive feedback, CI 100 ms / 200 us / 17 / 50 counts) and 1024 us frames.
        static readonly Dictionary<string, string> PowerOn = new Dictionary<string, string>
        {
            { "EADCFL", "2" }, { "IADCFL", "2" }, { "IRANGE", "1" }, { "CLBWTH", "1" }, { "CELIMT", "1" },
            { "CELIMV", "3000" }, { "IRTYPE", "1" }, { "CIPERD", "100" }, { "CIOPEN", "200" },
            { "CIDLAY 0", "17" }, { "CIDLAY 1", "50" }, { "AVGEXP", "8" }, { "VERBMD", "1" }, { "SCANEM", "1" },
        };

        readonly TcpListener listener;
        readonly List<TcpClient> clients = new List<TcpClient>();
        readonly object device = new object();
        readonly double resistance;
        // Set commands whose values are kept: name -> how many leading arguments address the value
        // (CIDLAY 1 50 keeps 50 under "CIDLAY 1", read back by CIDLAY? 1).
        readonly Dictionary<string, int> kept = new Dictionary<string, int>();
        // Commands with behaviour of their own: a query returns its reply line, a set command null.
        readonly Dictionary<string, Func<string[], string>> actions = new Dictionary<string, Func<string[], string>>();
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        readonly Queue<int> errors = new Queue<int>();
        NetworkStream sender;   // the connection whose command is being run
        volatile bool disposed;

        public ECSimulator(int port = 0, double resistance = 1000)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.resistance = resistance;
            foreach (string name in ("LPFILE LPFILI EADCFL IADCFL EADCRG AUTOTB ROTATE IRNAUT IRANGE ECMODE CLBWTH " +
                                     "CELIMT CELIMV BRENAB ADDSCN DCNTRL IRENAB IRTYPE PFBACK CIPERD CIOPEN CICORR " +
                                     "CEENAB DIAGMD VERBMD AVGEXP").Split(' '))
                kept[name] = 0;
            kept["CIDLAY"] = 1;
            actions["*IDN?"] = args => Identification;
            actions["ERRLST?"] = args => (errors.Count > 0 ? errors.Dequeue() : 0).ToString(Inv);
            actions["ERRDCD?"] = args =>
            {
                string text;
                return ErrorTexts.TryGetValue(int.Parse(args[0], Inv), out text) ? text : "Unknown error code";
            };
            actions["AVGEXP"] = args => { SetAveraging(args[0]); return null; };
            // $SMPRT <sample period us> <averaging exponent>: the frame period follows the exponent.
            actions["SMPRT"] = args => { double.Parse(args[0], Inv); SetAveraging(args[1]); return null; };
            AddStreamCommands();
            AddRampCommands();
            AddPulseCommands();
            AddSineCommands();
            AddCalibrationCommands();
            AddFirmwareCommands();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
            new Thread(StreamLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            disposed = true;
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
            var line = new StringBuilder();
            var buffer = new byte[4096];
            NetworkStream stream = null;
            try
            {
                stream = client.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < n; i++)
                    {
                        char c = (char)buffer[i];
                        if (c == '\r') continue;
                        if (c != '\n') { line.Append(c); continue; }
                        foreach (string command in line.ToString().Split(';'))
                            if (command.Trim().Length > 0)
                                Run(stream, command.Trim());
                        line.Clear();
                    }
            }
            catch (Exception) { }   // the client went away, or Dispose closed it
            finally
            {
                lock (device)
                    if (streamTo == stream) streamTo = null;
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        void Run(NetworkStream stream, string command)
        {
            lock (device)
            {
                sender = stream;
                string reply = Execute(command);
                if (reply == null) return;
                byte[] bytes = Encoding.ASCII.GetBytes(reply + "\r\n");
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        string Execute(string command)
        {
            string[] words = command.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string name = words[0].TrimStart('$').ToUpperInvariant();
            string[] args = words.Skip(1).ToArray();
            bool query = name.EndsWith("?");
            string bare = name.TrimEnd('?');
            try
            {
                Func<string[], string> action;
                int index;
                if (actions.TryGetValue(name, out action))
                    return action(args);
                if (kept.TryGetValue(bare, out index))
                {
                    if (query) return Setting(Key(bare, args));
                    if (args.Length <= index) throw new FormatException();
                    foreach (string arg in args) double.Parse(arg, NumberStyles.Float, Inv);
                    double[] range;
                    double value = double.Parse(args[index], NumberStyles.Float, Inv);
                    if (Ranges.TryGetValue(bare, out range) && (value < range[0] || value > range[1]))
                    {
                        errors.Enqueue(OutOfRange);
                        return null;
                    }
                    settings[Key(bare, args.Take(index))] = string.Join(" ", args.Skip(index));
                    return null;
                }
                errors.Enqueue(UnknownCommand);
            }
            catch (Exception)
            {
                errors.Enqueue(IllegalParameter);
            }
            return query ? "" : null;
        }

        // "CIDLAY" with 1 gives "CIDLAY 1"; index arguments are whole numbers.
        static string Key(string name, IEnumerable<string> indices)
        {
            return string.Join(" ", new[] { name }.Concat(indices.Select(i => int.Parse(i, Inv).ToString(Inv))));
        }

        string Setting(string key)
        {
            string value;
            if (settings.TryGetValue(key, out value) || PowerOn.TryGetValue(key, out value)) return value;
            return "0";
        }

        // The numbers kept under a key ("PINCRM 1" keeps "1 0").
        double[] Numbers(string key)
        {
            return Setting(key).Split(' ').Select(s => double.Parse(s, NumberStyles.Float, Inv)).ToArray();
        }

        double Number(string key)
        {
            return Numbers(key)[0];
        }

        // Drops the kept values of these commands, so they read their power-on values again.
        void Forget(params string[] names)
        {
            foreach (string key in settings.Keys.ToArray())
                if (names.Any(name => key == name || key.StartsWith(name + " ")))
                    settings.Remove(key);
        }

        // Averaging exponent e: each frame averages 2^e samples of 4 us.
        void SetAveraging(string exponent)
        {
            int e = int.Parse(exponent, Inv);
            if (e < 0 || e > 8) throw new ArgumentOutOfRangeException();
            settings["AVGEXP"] = e.ToString(Inv);
        }
    }

    public static class Program
    {
        // ECSim [port] [ohms]
        public static int Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            int port = 0;
            double ohms = 1000;
            if (args.Length > 2 || (args.Length > 0 && !int.TryParse(args[0], out port))
                || (args.Length > 1 && (!double.TryParse(args[1], out ohms) || ohms <= 0)))
            {
                Console.Error.WriteLine("usage: ECSim [port] [ohms]");
                return 2;
            }
            using (var simulator = new ECSimulator(port, ohms))
            {
                simulator.Start();
                Console.WriteLine("ECSim ({0} ohm) listening on 127.0.0.1:{1}", ohms, simulator.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
