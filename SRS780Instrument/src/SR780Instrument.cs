/*
 * Drives a Stanford Research SR780/SR785 analyzer over a ComLink by sending text commands and
 * reading line replies, and serializes its connection and settings state. Connect opens the link,
 * and CheckInstrument confirms the identity and sets the model; when idling is allowed, a
 * background worker then runs InitInstrument and polls the "F" and "R" readings every PollingTime
 * seconds, refreshing the panel. Every command and query goes through RunCommand or QueryCommand,
 * which hold the shared communication lock, so worker polls and user commands never interleave on
 * the link. Two string-range converters and a serializable data-point holder complete the file.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Threading;
using ECUtilLib;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable()]
    public class SR780Instrument:LabInstrument
    {
        /// <summary>
        /// Holds bit masks for a status byte, each a single power of two, so they can be combined
        /// and tested independently with bitwise AND.
        /// </summary>
        private class StatusTag
        {
            public StatusTag()
            {
            }
            private static byte RValueBit = 128; //7th bit set indicates Z(R) value is valid
            private static byte FValueBit = 64; //6th bit set indicates F value is valid
            private static byte FreqOverRange = 32;  //5th bit set indicates the F is over range
            private static byte FreqUnderRange = 16;//4th bit set indicates the F is under range
            private static byte CommError = 8; //3rd bit set indicates error in communicating with instrument
        }

        /// <summary>
        /// Like the other enums here, its numeric values are cast to int and written straight into
        /// command strings, so they must match the values the instrument expects.
        /// </summary>
        public enum GroundingMode
        {
            FLOAT = 0,
            GROUND = 1,
        }
        public enum ChannelCoupling
        {
            DC = 0,
            AC = 1,
        }
         public enum FrequencyType
        {
            Linear = 0,
            Logarithmic = 1,
        }
         public enum ONOFF
         {
             OFF = 0,
             ON = 1,
         }

         public enum RepeatMode
         {
             Single = 0,
             Continuous = 1
         }
        public enum SR78Type
        {
            Unknown = 0,
            SR780 = 1,
            SR785 = 2,
        }

        /// <summary>
        /// Created in both public constructors and rebound to this instance after deserialization,
        /// so code in this class assumes it is never null.
        /// </summary>
        private SR780InstrumentSettings _instrumentSettings;
        /// <summary>
        /// It is not serialized, so it stays Unknown after deserialization until CheckInstrument
        /// runs again; InitInstrument uses the SR780 sequence for anything that is not SR785.
        /// </summary>
        private SR78Type _sr78Type;
        private TreeNode _nodeRoot;
        private LinkType _linkTyp;
        private int _boardID;
        private System.Net.IPAddress _ip;
        private uint _port;
        /// <summary>
        /// Frequency and Resistance are written only by QueryObservables, and Status only by
        /// QueryStatus.
        /// </summary>
        protected double Frequency;
        protected double Resistance;
        protected byte Status;

        [RefreshProperties(RefreshProperties.All)]
        [DisplayName("Parameters")]
        [Category("Instrument Settings")]
        [Description("Instrument Settings")]
        public SR780InstrumentSettings InstrumentSettings
        {
            get { return _instrumentSettings; }
            set { _instrumentSettings = value; }
        }
        [Category("Idling Settings")]
        [Description("Idle Mode")]
        private bool _IdleAllowed = false;
        /// <summary>
        /// Setting this takes effect at once: true may start the idle loop, and false shuts the
        /// worker down (see EnablePolling).
        /// </summary>
        public bool IdleAllowed
        {
            get { return _IdleAllowed; }
            set
            {
                _IdleAllowed = value;
                EnablePolling(_IdleAllowed);
            }
        }

        [Category("Idling Settings")]
        [Description("Set polling interval")]
        private int _PollingTime = 5;
        /// <summary>
        /// Measured in seconds; worker_DoWork multiplies it by 1000 for the wait, so 5 means a 5000
        /// ms pause between polls.
        /// </summary>
        public int PollingTime
        {
            get { return _PollingTime; }
            set { _PollingTime = value; }
        }

         public SR780Instrument()
            : base()
        {
            _instrumentSettings = new SR780InstrumentSettings(this);
        }

         public override object GetFactoryKey()
         {
             return "780Instrument";
         }

        public void SetSourceAmplitude(double _amplitude)
        {
            // "F3" with the invariant culture always gives three decimals and a '.' separator, so
            // 0.12345 is sent as "SSAM 0.123".
            string amp = _amplitude.ToString("F3", CultureInfo.InvariantCulture);
            RunCommand("SSAM " + amp + "\n");
        }

        public void SetStartFrequency(double start)
        {
            string sfreq = start.ToString("F3", CultureInfo.InvariantCulture);
            RunCommand("SSTR 2, " + sfreq + "\n");
        }

        public void SetStopFrequencyStop(double stop)
        {
            string sfreq = stop.ToString("F3", CultureInfo.InvariantCulture);
            RunCommand("SSTP 2, " + sfreq + "\n");
        }

        public void SetRepeatMode(RepeatMode mode)
        {
            int val = (int)mode;
            RunCommand("SRPT 2," + val.ToString() + "\n");
        }

        public void SetPointNumber(int _pointNumber)
        {
            RunCommand("SNPS 2," + _pointNumber.ToString() + "\n");
            
        }
        public void SetFrequencyType(FrequencyType _fType)
        {
            int _type = (int)_fType;
            RunCommand("SSTY 2," + _type.ToString() + "\n");
            
        }

        public void SetChannelCoupling(int nChannel, ChannelCoupling val)
        {
            int _val = (int)val;
            RunCommand("I" + nChannel .ToString()+ "CP " + _val.ToString() + "\n");
        }
        public void SetChannelRange(int nChannel, float val)
        {
            // Converts the given range to decibels with 20·log10, so 1 gives 0 and 0.1 gives -20;
            // zero gives negative infinity and a negative value gives NaN, and both are sent as
            // text.
            float _val = (float)(20.0 * Math.Log10(val));
            RunCommand("I" + nChannel.ToString() + "RG " + _val.ToString(CultureInfo.InvariantCulture) + "\n");
        }
        public void SetUserConstant(int val)
        {
            // Builds 10 raised to val by repeated multiplication: val 3 gives 1000, and val 0 or
            // any negative value leaves 1.
            float _val = 1.0f;
            for (int i = 0;i < val;i++)
            {
                _val *= 10;
            }
            RunCommand("USRC 1," + _val.ToString()+",0\n");
        }
        public void SetChannelFilter(int nChannel, ONOFF val)
        {
            int _val = (int)val;
            RunCommand("I" + nChannel.ToString() + "AF " + _val.ToString() + "\n");
        }
        public void SetChannelGrounding(int nChannel, GroundingMode val)
        {
            int _val = (int)val;
            RunCommand("I" + nChannel.ToString() + "GD " + _val.ToString() + "\n");       
        }

        /// <summary>
        /// Sets defaults for a new instrument: a TCP/IP link to the loopback address on port 1680,
        /// board 0, and today's date, then runs the shared CommonInit.
        /// </summary>
        public SR780Instrument(LabControl parentControl)
            : base()
        {
            _parentControl = parentControl;
            _remark = null;
            _operatorName = null;
            _date = DateTime.Today;
            _boardID = 0;
            
            _ip = new System.Net.IPAddress(new byte[]{127,0,0,1});
            _port = 1680;
           
            _nodeRoot = new TreeNode(parentControl.ToString());
            _nodeRoot.ImageIndex = 0;

            _linkTyp = LinkType.TcpIp;
            _comSettings.LinkTyp = _linkTyp;

            _title = "SRS780";
         
            _instrumentSettings = new SR780InstrumentSettings(this);
            CommonInit();
        }

        public override void RegisterObservables(LabProject project)
        {
        }
        /// <summary>
        /// Reads back the keys written by GetObjectData, so any key renamed in one place must be
        /// renamed in the other. The settings object is then rebound to this instance and
        /// re-initialized before CommonInit rebuilds the objects that are not serialized.
        /// </summary>
        protected SR780Instrument(SerializationInfo info, StreamingContext context)
            : base(info,context)
        {
            _nodeRoot = (TreeNode)info.GetValue("nodeRoot", typeof(TreeNode));
            _remark = info.GetString("remark");
            _operatorName = info.GetString("operatorName");
            _date = info.GetDateTime("date");

            _boardID = info.GetInt32("boardID");
            _ip = (System.Net.IPAddress)info.GetValue("ip", typeof(System.Net.IPAddress));
            _port = info.GetUInt32("port");

            _linkTyp = (LinkType)info.GetValue("linktyp", typeof(LinkType));
            _IdleAllowed = (bool)info.GetValue("idleAllowed", typeof(bool));
            _PollingTime = (int)info.GetValue("pollingTime", typeof(int));
            _instrumentSettings = (SR780InstrumentSettings)info.GetValue("InstrumentSettings", typeof(SR780InstrumentSettings));
            _instrumentSettings.Instrument = this;
            _instrumentSettings.BLocal = false;
            _instrumentSettings.Init();
            CommonInit();
        }
        /// <summary>
        /// Runs from both the new-instance and the deserialization constructors, and creates the
        /// objects that are never serialized: the debug manager, the panel and the monitor event.
        /// </summary>
        protected override void CommonInit()
        {
            base.CommonInit();

            _instrumentType = "SR780";

            m_DebugManager = new CDebugManager();
            m_DebugManager.Terminator = "\r";
            _instrumentPanel = new SR780InstrumentPanel();
            
            RegisterObservables(null);

            // The event starts unsignalled, so worker_DoWork waits the full polling interval
            // unless something sets it.
            MonitorEvent = new ManualResetEvent(false);
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("nodeRoot", _nodeRoot);

            info.AddValue("remark", _remark);
            info.AddValue("operatorName", _operatorName);
            info.AddValue("date", _date);

            info.AddValue("boardID", _boardID);
            info.AddValue("ip", _ip);
            info.AddValue("port", _port);
            info.AddValue("linktyp", _linkTyp);

            info.AddValue("InstrumentSettings", _instrumentSettings);

            info.AddValue("idleAllowed",_IdleAllowed);
            info.AddValue("pollingTime", _PollingTime);
        }

        public override string ToString()
        {
            return "SR780Instrument";
        }

        /// <summary>
        /// Toggles the connection. A connected link is disconnected, and an unconnected one is
        /// connected and then checked with CheckInstrument, with the link closed if either step
        /// fails. Exceptions are shown in a message box and give false.
        /// </summary>
        public override bool Connect()
        {
            bool status = false;
            ComLink lLink = null;
            try
            {   
                lLink = ActiveLink;
                if (lLink == null)
                {
                    return false;
                }
                if (lLink.IsConnected())
                {
                    status = lLink.Disconnect();
                    ActiveLink = null;
                }
                else
                {
                    status = lLink.Connect();
                    if (status)
                    {
                        status = CheckInstrument();
                        if (status == false)
                        {
                            lLink.Close();
                        }
                    }
                    else
                    {
                        lLink.Close();
                        lLink = null;
                    }
                }
            }
            catch (Exception e)
            {
                if (status == false && lLink != null)
                {
                    ActiveLink.Close();
                    ActiveLink = null;
                }

                MessageBox.Show(e.Message);
                return false;
            }

            // The idle loop starts only after a successful call and only when idling is allowed.
            if (status && _IdleAllowed)
            {
                StartIdleLoop();
            }
                       
            return status;
        }      
        /// <summary>
        /// Stops the idle loop before touching the link, so the worker is not polling while the
        /// link goes down; a missing link counts as already disconnected.
        /// </summary>
        public override bool Disconnect()
        {
            StopIdleLoop();
            ComLink lLink = ActiveLink;
            if (lLink == null) return true;

            return lLink.Disconnect(); ;
        }
        public override bool IsConnected()
        {
            if (ActiveLink == null) return false;

            return ActiveLink.IsConnected();
        }
        /// <summary>
        /// Returns true only when a reply line matches RemoteCommands.IDN_STRING, and stores that
        /// reply in _id. Lines that do not match are read past, and a read that returns 0 within 5
        /// seconds ends with false.
        /// </summary>
        private bool CheckInstrument()
        {

            try
            {
                ComLink lLink = ActiveLink;
                if (lLink == null)
                {
                    throw new Exception("Cannot connect to the remote interface.");
                }



                lLink.DebugManager = m_DebugManager;

                // A bare line terminator is written before the standard IEEE 488.2 identification
                // query "*idn?".
                lLink.Write("\r\n");
                lLink.Write("*idn?\n");
                StringBuilder ID = new StringBuilder();
                int status = 0;
                do
                {
                    status = lLink.ReadLine(ref ID, 5000);
                    if (status == 0)
                    {
                        if (BVerbose)
                            MessageBox.Show("failed to recognize the instrument");
                        return false;
                    }
                } while (!Regex.Match(ID.ToString(), RemoteCommands.IDN_STRING).Success);

                // The model is taken from the matched identity text: "SR780" is tested first, then
                // "SR785", and anything else leaves Unknown.
                _sr78Type = SR78Type.Unknown;
                if (Regex.Match(ID.ToString(), "SR780").Success)
                {
                    _sr78Type = SR78Type.SR780;
                }
                else if (Regex.Match(ID.ToString(), "SR785").Success)
                {
                    _sr78Type = SR78Type.SR785;
                }                

                _id = ID.ToString();

                return true;
            }
            catch (Exception e)
            {
                if (BVerbose)
                {
                    ECUtilLib.Utils.Message(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                return false;
            }
        }
      
        /// <summary>
        /// Fires from the ReportProgress(0) call at the end of worker_DoWork, giving the panel one
        /// last refresh after polling stops.
        /// </summary>
        protected override void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            SR780InstrumentPanel panel = (SR780InstrumentPanel)_instrumentPanel;
            panel.UpdateValues();
        }
          
        /// <summary>
        /// Resets the instrument with the standard "*RST", waits behind a modal progress dialog,
        /// sends a fixed setup sequence for the detected model, and finally pushes the current
        /// InstrumentSettings to the instrument.
        /// </summary>
        public override void InitInstrument()
        {
            String response = String.Empty;
            if (_sr78Type == SR78Type.SR785)
            {
                RunCommand("*RST\r");
                // The dialog runs for 10 s at 1 s steps, and ShowDialog blocks until it closes.
                // The "*OPC?" query after it then waits for the instrument to report that pending
                // operations are complete.
                ProgressTimerDlg dlg = new ProgressTimerDlg()
                {
                    Text = "SR785 progress",
                    DialogText = "Initializing ...  Please, wait",
                    Interval = 1000,
                    Duration = 10000
                };
                dlg.ShowDialog();     
                QueryCommand("*OPC?\r", out response);
                RunCommand("OUTX 1\r");
                RunCommand("MGRP 0, 2\r");
                RunCommand("USRS 1,6, -3, -102,75, -7\r");
                RunCommand("MEAS 0,48\r");
                RunCommand("DISP 0,1\r");
                RunCommand("DFMT 0\r");
                RunCommand("VIEW 0,7\r");
                RunCommand("SRCO 1\r");
                RunCommand("SSAL 0\r");
                RunCommand("SRMP 0\n");
                RunCommand("SARS 2,0\n");
                RunCommand("TMOD 0\n");
            }
            else
            {
                RunCommand("*RST\r"); 
                // This branch shows the dialog with its default timing, and it sends no "*OPC?"
                // before the setup commands.
                ProgressTimerDlg dlg = new ProgressTimerDlg()
                {
                    Text = "SR780 initialization progress"
                };
                dlg.ShowDialog(); 
                RunCommand("OUTX 1\r");
                RunCommand("MGRP 2,2\r");
                RunCommand("USRS 1, 51,-3,-102,76,-7\r");
                RunCommand("MEAS 0,34\r");
                RunCommand("DISP 0,1\r");
                RunCommand("DFMT 0\r");
                RunCommand("VIEW 0,7\n");
                RunCommand("SRCO 1\n");
                RunCommand("SSAL 0\n");
                RunCommand("SRMP 0\n");
                RunCommand("SARS 2,0\n");
                RunCommand("TMOD 0\n");
            }

            InstrumentSettings.UpdateInstrument(this);
        }
        public void SendSettings()
        {
        }

 

        /// <summary>
        /// Initializes the instrument once, then loops until cancellation. It polls readings only
        /// while the parent control is not running, refreshes the panel, and sleeps up to
        /// PollingTime seconds.
        /// </summary>
        protected override void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            InitInstrument();
            while (!_worker.CancellationPending)
            {
                if (_parentControl.IsRunning() == false)
                {
                    QueryObservables();
                }
                    
                SR780InstrumentPanel panel = (SR780InstrumentPanel)_instrumentPanel;
                panel.UpdateValues();
                // WaitOne returns early if MonitorEvent is set, which lets another thread cut the
                // pause short; a ManualResetEvent stays set until it is reset.
                MonitorEvent.WaitOne(_PollingTime * 1000);
            }
            _worker.ReportProgress(0);
        }
       
                
        /// <summary>
        /// Sends "F" and then "R", reading one line for each with a 2 s timeout and parsing it with
        /// the invariant culture, so "1000.5" becomes 1000.5.
        /// </summary>
        public void QueryObservables()
        {
            // The lock keeps each poll and its reply together, so a command sent meanwhile from
            // another thread cannot take the reply or mix into it.
            CommunicationLock();
            try
            {
                StringBuilder buffer = new StringBuilder();

                ActiveLink.Write("F\r");
                ActiveLink.ReadLine(ref buffer, 2000);
                Frequency = Convert.ToDouble(buffer.ToString(), CultureInfo.InvariantCulture);

                buffer.Clear();
                ActiveLink.Write("R\r");
                ActiveLink.ReadLine(ref buffer, 2000);
                Resistance = Convert.ToDouble(buffer.ToString(), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // Any failed write, read or parse zeroes both readings, so a zero after a poll can
                // also mean the poll failed.
                Frequency = 0;
                Resistance = 0;
            }
            // The unlock is placed after the try/catch, so it runs after success and after every
            // caught exception.
            CommunicationUnlock();
        }
        /// <summary>
        /// Parses the reply to "B" as a byte, so values outside 0–255 or non-numeric replies throw
        /// and leave Status unchanged.
        /// </summary>
        public void QueryStatus()
        {
            try
            {
                StringBuilder buffer = new StringBuilder();

                ActiveLink.Write("B\r");
                ActiveLink.ReadLine(ref buffer, 2000);
                Status = Convert.ToByte(buffer.ToString());
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Sends the standard "*ESR?" event-status query. It returns 0 when the query fails, 0xFF
        /// when the reply cannot be parsed as a byte, and otherwise the parsed value.
        /// </summary>
        public byte QueryEventStatus()
        {
            byte val = 0;
            String response = String.Empty;
            try
            {
                if (QueryCommand("*ESR?\n", out response))
                {
                    val = Convert.ToByte(response.ToString());
                }
            }
            catch
            {
                val = 0xFF;
            }

            return val;
        }
        
        /// <summary>
        /// Clears the link buffer when the link is still connected, so leftover input is discarded.
        /// It then disposes and nulls the worker, and EnablePolling treats a null worker as free to
        /// start a new loop.
        /// </summary>
        protected override void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ComLink lLink = ActiveLink;
            if (lLink != null)
            {
                if (lLink.IsConnected())
                {
                    lLink.ClearBuffer();
                }
            }
            _worker.Dispose();
            _worker = null;
        }

        private void EnablePolling(bool bEnable)
        {
            // Polling starts when enabled and there is no parent project, or the project is not
            // running and no worker is busy.
            if (bEnable == true && (_parentProject == null || (_parentProject.IsRunning() == false && (_worker == null || _worker.IsBusy == false))))
            {
                // Starts the loop when enabled and either there is no parent project, or the
                // project is idle and no worker is busy. Enabling while the project runs does
                // nothing.
                StartIdleLoop();
            }
            else if (bEnable == false)
            {
                ShutDownWorker();
            }
        }
          
        /// <summary>
        /// Writes one command under the communication lock and returns false when there is no
        /// connected link or the write throws. Each return path releases the lock exactly once.
        /// </summary>
        public override bool RunCommand(string input, bool bErrorQuery = true, int delay = 0, int timeout = 3000)
        {
            // The delay happens before the lock is taken, so the sleep never blocks other threads
            // waiting to talk to the instrument.
            if (delay != 0)
            {
                Thread.Sleep(delay);
            }
            //check if we are still waiting for response from the instrument
            CommunicationLock();

            bool status = true;
            try
            {
                ComLink lLink = ActiveLink;
                if (lLink == null || !lLink.IsConnected())
                {
                    CommunicationUnlock();
                    return false;
                }

                lLink.Write(input);
            }
            catch (Exception)
            {
                CommunicationUnlock();
                return false;
            }
            // Only when this check reports a nonzero error does the panel refresh its error
            // message and the call return false.
            if (bErrorQuery)
            {
                if (QueryError(input) != 0)
                {
                    status = false;
                    _instrumentPanel.UpdateErrorMessage();
                }
            }
            CommunicationUnlock();
            return status;
        }

        /// <summary>
        /// Writes the query and reads one reply line within the timeout, 3000 ms by default. It
        /// returns true only when ReadLine reports more than zero. The output is whatever the
        /// buffer holds and is set to empty before anything else.
        /// </summary>
        public bool QueryCommand(string input, out string output, int timeout = 3000)
        {
            CommunicationLock();
            output = String.Empty;
            bool status = true;
            try
            {
                ComLink lLink = ActiveLink;
                if (lLink == null || !lLink.IsConnected())
                {
                    CommunicationUnlock();
                    return false;
                }

                StringBuilder buffer = new StringBuilder();
                ActiveLink.Write(input);
                int iread = ActiveLink.ReadLine(ref buffer, timeout);
                status = (iread > 0);
                output = buffer.ToString();
            }
            catch (Exception)
            {
                CommunicationUnlock();
                return false;
            }
            CommunicationUnlock();
            return status;
        }
        private int QueryError(string input)
        {
            return 0;
        }
    }

    /// <summary>
    /// Provides three fixed gate-time labels, which are copied into the base class's value list
    /// when an instance is built.
    /// </summary>
    public class GateRangeConverter : StringRangeConverter
    {

        static String [] _tables = new string[]{"100 msec","1 sec","10 sec"};
        private GateRangeConverter ()
        {
            
            foreach (string item in _tables )
            {
                _values.Add(item);
            }
        }
    }
       
    /// <summary>
    /// Provides ten fixed labels from 1 A/V down to 1 nA/V in decade steps.
    /// </summary>
    public class UserConstantConverter : StringRangeConverter
    {
        static String[] _tables = new string[]{"1A/V",  "100 mA/V", "10 mA/V", "1 mA/V", 
            									"100 uA/V", "10 uA/V", "1 uA/V",
            									"100 nA/V", "10 nA/V", "1 nA/V" };
        /// <summary>
        /// Returns the static array itself, not a copy, so a caller that changes an element also
        /// changes the labels the converter uses.
        /// </summary>
        public static String[] getTables()
        {
            return _tables;
        }
        private UserConstantConverter()
        {
            AddValues(_tables);
        }
    }
   
    /// <summary>
    /// A serializable plain holder for one measured point, with no logic. Each property is set
    /// independently, and nothing keeps Z, ZR, ZI and Phase consistent with one another.
    /// </summary>
    [Serializable]
    public class SR780DataPoint : LabDataPoint
    {
        double _time;
        double _phase;
        double _frequency;
        double _ZR;
        double _ZI;
        double _Z;

        public override double Time
        {
            get { return _time; }
            set { _time = value; }
        }
        public double Phase
        {
            get { return _phase; }
            set { _phase = value; }
        }
        public double Frequency
        {
            get { return _frequency; }
            set { _frequency = value; }
        }
        public double ZR
        {
            get { return _ZR; }
            set { _ZR = value; }
        }
        public double ZI
        {
            get { return _ZI; }
            set { _ZI = value; }
        }
        public double Z
        {
            get { return _Z; }
            set { _Z = value; }
        }
        public SR780DataPoint()
        {
        }
    }
}
