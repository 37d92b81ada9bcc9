/*
 * Drives a potentiostat over a ComLink. It sends text commands and queries under a communication
 * lock, copies the device's front-panel settings into ECInstrumentSettings, decodes streamed
 * binary data blocks into ECDataPoint arrays, checks firmware files, and reads and writes
 * per-range calibration tables. Connect identifies the instrument and, when LiveUpdate is on,
 * starts a background loop that polls settings and display values while no run is active. During a
 * run, Prerun resets the stream state and getDataPoints is then called again and again. Each call
 * reads a header or carries on with the open block, and _bStillReadingData, _nToRead and _checksum
 * carry that block from one call to the next. SetSettings pushes InstrumentSettings to the device
 * and QuerySettings reads them back into it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using NORRELIXInstrumentPool;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using ECUtilLib;
namespace DorviDor
{
	/// <summary>
	/// Implementation of EC300 potentiostat/galvanostat.
	/// </summary>
	[Serializable()]
	public class ECInstrument : LabInstrument
	{
		#region Custom tpyes
		/// <summary>
		/// Selects the calibration table used by QueryCalValue, SetCalValue and the table
		/// accessors: Magnitude maps to MagCal and the MAGCAL?/$MGCAL commands, Phase to PhaseCal
		/// and the PHZCAL?/$PZCAL commands.
		/// </summary>
		public enum eCalType
		{
			Phase,
			Magnitude
		};
		#endregion
		#region private properties
		/// <summary>
		/// Number of current ranges that have calibration entries. The device numbers ranges 1 to
		/// RangesNumber, and the tables are indexed by range minus one.
		/// </summary>
		private const int RangesNumber = 10;
		/// <summary>
		/// Holds the three coefficients of one range, numbered 0, 1 and 2 by the calibration
		/// commands and by GetCalValueFromTable and SetCalValueToTable.
		/// </summary>
		private class CalibrationInfo
		{
			private double _c0;
			private double _c1;
			private double _c2;
			public double C0 { get { return _c0; } set { _c0 = value; } }
			public double C1 { get { return _c1; } set { _c1 = value; } }
			public double C2 { get { return _c2; } set { _c2 = value; } }
		}
		private CalibrationInfo[] MagCal = new CalibrationInfo[RangesNumber];  // pot
		private CalibrationInfo[] PhaseCal = new CalibrationInfo[RangesNumber];  // curr
		/// <summary>
		/// True until the first frame after Prerun is counted; that frame starts the binning
		/// counter at zero, so it passes the binning test.
		/// </summary>
		private bool bFirst = true;
		/// <summary>
		/// Start byte that every binary-data header must carry; it is also added into the running
		/// block checksum.
		/// </summary>
		protected const Byte FRAMEMARKER = 0x1f;
		/// <summary>
		/// Starting value of both the header checksum and the block checksum.
		/// </summary>
		protected const Byte SEED = 0x13;
		private const int FRAME_SIZE_IN_BYTE = 16;                      // size of each chunk in bytes
		int _nChunks = 512;                                     // Size of chunks in memory
		private const int FOOTER_LENGTH_IN_BYTE = 24;           // the footer has 6 entries, each in 4 bytes, so the size is 24 bytes
		/// <summary>
		/// Byte offsets inside each 16-byte frame: the first four bytes hold the state word, and
		/// the fields at these offsets are single-precision floats.
		/// </summary>
		private const int SADC_BYTE_OFFSET = 4;
		private const int IADC_BYTE_OFFSET = 8;
		private const int EADC_BYTE_OFFSET = 12;
		/// <summary>
		/// Receive buffer shared by getDataPointsProtocol_2 and ClearBuffer; it is grown when a
		/// read needs more room and is never shrunk.
		/// </summary>
		private byte[] bdbuff = null;    // private data buffer
		private long nStartMicroseconds;  // time in usec of the starting of the exp
		private long nElapsedMicroseconds; // time elapsed from the latest time we stored data
		private long nTotalMicroseconds;
        /// <summary>
        /// True while a block announced by a header still has bytes to come, so the next
        /// getDataPoints call reads a chunk instead of a header.
        /// </summary>
        private bool _bStillReadingData = false;
        /// <summary>
        /// Bytes of the current block, footer included, that have not been read yet.
        /// </summary>
        private int _nToRead = 0;
        private int _nRead = 0;
        /// <summary>
        /// Total block size from the last header, footer included.
        /// </summary>
        private int _nTotalFrameBytes = 0;
		/// <summary>
		/// Running checksum of the current block, carried between calls; it starts from the header,
		/// and only its low byte is compared at the end of the block.
		/// </summary>
		private int _checksum = 0;
        private CErrorHandler m_ErrorHandler = new CErrorHandler();
		private bool bKill = false;
		private bool _needRTDCal = false;
		private bool _burstMode = false;
        /// <summary>
        /// When set by EnableTimeToAcqureOption, runs end by time (exptTime) instead of by the
        /// pulse or ramp generator state in the frames.
        /// </summary>
        private bool _bEnableAcquireDataOption = false;
        /// <summary>
        /// Set once a frame shows the pulse or ramp generator running; the first later frame that
        /// shows it stopped ends the run.
        /// </summary>
        private bool _startGenerating = false;
        /// <summary>
        /// Set by getDataPoints when the run has ended; cleared by Reset or, with the acquire
        /// option, by a frame still within exptTime.
        /// </summary>
        private bool _experimentDone = false;
        /// <summary>
        /// Edge-marker bit of the last frame skipped before the pulse generator started.
        /// </summary>
        private bool _bInitialEdgeMarker;
		/// <summary>
		/// Data format version; getDataPoints decodes data only for 2 and returns null for any
		/// other value.
		/// </summary>
		private short _protocol = 2;
		/// <summary>
		/// Frequency toggle bit of the most recently decoded frame.
		/// </summary>
		private bool _frequencyToggleBit = true;
        private ECInstrumentSettings _instrumentSettings;
		private string _activeRE;
		/// <summary>
		/// Potential of the active reference electrode, updated by the ActiveRE setter.
		/// </summary>
		private VoltageObservable _rePotential;
		private AreaObservable _weArea;
		private bool _LiveUpdate = false;
		/// <summary>
		/// Chooses what InitInstrument does: read settings from the device when true, or send the
		/// stored settings when false.
		/// </summary>
		private bool _ReadFromFrontPanel = true;
		/// <summary>
		/// Seconds the polling loop waits between passes.
		/// </summary>
		private int _UpdateTimeInterval = 3;
		#endregion

        #region public properties
		/// <summary>
		/// Set by PrepareUpdateFirmware when the firmware major version goes from below 2 to 2 or
		/// above.
		/// </summary>
		public bool NeedRTDCal
		{
			set { _needRTDCal = value;}
			get { return _needRTDCal; }
		}
		[Browsable(false)]
		/// <summary>
		/// Indicates if the potentiostat is in burst mode
		/// </summary>
		public bool BurstMode
		{
            set
            {
                _burstMode = value;
            }
            get
            {
                return _burstMode;
            }
		}

		[Browsable(false)]
		/// <summary>
		/// Get the protocol version between computer and instrument
		/// </summary>
		public short Protocol
		{
			get { return _protocol; }
		}
		[Browsable(false)]
		/// <summary>
		/// This property indicates the polarity of the edge marker of digital output.
		/// </summary>
		public bool BInitialEdgeMarker
		{
			get { return this._bInitialEdgeMarker; }
		}
		[Browsable(false)]
		/// <summary>
		/// This property indicates the polarity of the alternation frequency toggle bit of digital output.
		/// </summary>
		public bool FrequencyToggleBit
		{
			get { return this._frequencyToggleBit; }
		}
		[Browsable(false)]
		/// <summary>
		/// Indicates if the experiment of this potentiostat is done
		/// </summary>
		public bool ExperimentDone
		{
            set
            {
                _experimentDone = value;
            }
            get
            {
                return _experimentDone;
            }
		}

        
        /// <summary>
        /// Clears the end-of-run and generator-started flags so the next run is detected from
        /// scratch; Prerun does not clear them.
        /// </summary>
        public void Reset()
        {
            _experimentDone = false;
            _startGenerating = false;
        }
        #region EC Parameters/Settings
        [DisplayName("Parameters")]
        [Category("Instrument Settings")]
        [Description("Instrument Settings")]
        [RefreshProperties(RefreshProperties.All)]
        public ECInstrumentSettings InstrumentSettings
        {
            get              
            {
                return _instrumentSettings;
            }
            set
            {
                _instrumentSettings = value;
            }
        }
        #endregion
        #region Panel Properties
		[DisplayName("Read Front Panel Settings")]
		[Category("\tGeneral")]
		[Description("Read the instrument settings with front panel after connecting to the instrument (Yes, No)")]
		public bool ReadFromFrontPanel
		{
			set { _ReadFromFrontPanel = value;}
			get { return _ReadFromFrontPanel;}
		}
		[DisplayName("Live Update")]
		[RefreshProperties(RefreshProperties.All)]
		[Description("Enable live update of instrument settings")]
		[Category("EC Panel")]
		public bool LiveUpdate
		{
			// Besides storing the flag, the setter passes it to EnablePolling: turning it on may
			// start the polling loop, and turning it off shuts the worker down.
			set { _LiveUpdate = value; this.EnablePolling(_LiveUpdate); }
			get { return _LiveUpdate;}
		}
		[Category("EC Panel")]
		[RefreshProperties(RefreshProperties.All)]
		[DisplayName("Update interval")]
		[Description("Set time interval for update")]
		public int UpdateTimeInterval
		{
			get { return _UpdateTimeInterval; }
			set { _UpdateTimeInterval = value; }
		}
        #endregion
		#endregion
		#region Constructors
		/// <summary>
		/// Creates only the settings object bound to this instance; CommonInit is not called here.
		/// </summary>
		public ECInstrument() : base()
		{
            _instrumentSettings = new ECInstrumentSettings(this);
            
		}
        public override Object GetFactoryKey()
        {
            return "ECInstrument";
        }
        public override LabCalibrationTool GetCalibrationTool()
        {
            // A new calibration tool bound to this instance is made on every call.
            EC301CalibrationTool m_tool = new EC301CalibrationTool();
            m_tool.Instrument = this;
            return m_tool;
        }
		public ECInstrument(LabControl parentControl) : base()
		{
            _parentControl = parentControl;
            _activeRE = "SHE";
            _rePotential = new VoltageObservable(0.0, VoltageUnits.V);
            _weArea = new AreaObservable(0.0, AreaUnits.sqcm);
            _title = "EC301";
			RegisterDisplayObservable("I", new CurrentObservable(0.0, CurrentUnits.A));
			RegisterDisplayObservable("V", new VoltageObservable(0.0, VoltageUnits.V));
            _instrumentSettings = new ECInstrumentSettings(this);
            CommonInit();
            
		}
        /// <summary>
        /// Set-up shared by the parent-control and deserialization constructors: it creates the
        /// monitor event, and the debug manager and panel when they are missing, and gives each
        /// range its calibration entries.
        /// </summary>
        protected override void CommonInit()
        {
			// Signalled by MonitorEventHappened to wake the polling loop before its interval ends.
			this.MonitorEvent = new ManualResetEvent(false);
            if (m_DebugManager == null)
            {
                m_DebugManager = new CDebugManager();
            }
			m_DebugManager.Terminator = "\r\n";
			// Goes through the property setter, so any polling worker is shut down.
			LiveUpdate = false;
            if (_instrumentPanel == null)
            {
                _instrumentPanel = new ECInstrumentPanel();
                _instrumentPanel.Instrument = this;
            }
            _instrumentType = "EC310";

            _startGenerating = false;

            // The arrays start filled with nulls, so each range needs an entry before the
            // calibration accessors touch it.
            for (int nrange = 0; nrange < RangesNumber; nrange++)
            {
                this.PhaseCal[nrange] = new CalibrationInfo();
                this.MagCal[nrange] = new CalibrationInfo();

			}
		}
		/// <summary>
		/// Restores the fields that GetObjectData writes, under the same keys; a key renamed in one
		/// place must be renamed in the other.
		/// </summary>
		protected ECInstrument(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			this._remark = info.GetString("remark");
			this._operatorName = info.GetString("operatorName");
			this._date = info.GetDateTime("date");
			this._activeRE = info.GetString("activeRE");
			this._weArea = (AreaObservable)info.GetValue("weArea", typeof(AreaObservable));
			this._rePotential = (VoltageObservable)info.GetValue("rePotential", typeof(VoltageObservable));
            this._instrumentSettings = (ECInstrumentSettings)info.GetValue("InstrumentSettings", typeof(ECInstrumentSettings));

            // The deserialized settings are attached again to this instance and marked not local
            // before Init runs on them.
            this._instrumentSettings.Instrument = this;
            this._instrumentSettings.BLocal = false;
            this._instrumentSettings.Init();

            // CommonInit then rebuilds the monitor event, the panel and the calibration entries,
            // which are not among the saved values.
            CommonInit();

        }
		/// <summary>
		/// Writes the remark, operator, date, reference electrode, area, reference potential and
		/// settings; calibration tables and stream state are not saved.
		/// </summary>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("remark", this._remark);
			info.AddValue("operatorName", this._operatorName);
			info.AddValue("date", this._date);
			info.AddValue("activeRE", this._activeRE);
			info.AddValue("weArea", this._weArea);
			info.AddValue("rePotential", this._rePotential);
            info.AddValue("InstrumentSettings", this._instrumentSettings);
        }
		#endregion
        public override string ToString()
        {
            return "ECInstrument";
        }

		#region public interface functions
		/// <summary>
		/// Get the ID of the instrument
		/// </summary>
		[DisplayName("ID")]
		[Category("General")]
		[RefreshProperties(RefreshProperties.All)]
		[Description("ID of the instrument"),Browsable(true)]
		public override string ID
		{
			 get 
             {
                return _id;
            }
		}

		[TypeConverter(typeof(REConverter))]
		[Category("EC Parameters")]
		[Description("Active reference electrode")]
		public string ActiveRE
		{
			set
			{
				_activeRE = value;
				// Known electrode names set the stored reference potential; any other name is
				// kept, but the previous potential stays.
				if (_activeRE.Equals("SHE"))
				{
					_rePotential.Value = 0.0;
				}
				else if (_activeRE.Equals("SCE"))
				{
					_rePotential.Value = 0.241;
				}
				else if (_activeRE.Equals("Ag/AgCl/KCl(satured)"))
				{
					_rePotential.Value = 0.197;
				}
			}
			get { 
                return _activeRE; }
		}
		[Category("EC Parameters")]
		[ReadOnly(true)]
		[Description("Active reference electrode potential")]
		public VoltageObservable REPotential { get { return _rePotential; } }

		[Category("EC Parameters")]
		[Description("Area of the working electrode")]
		public AreaObservable WEArea { set { _weArea = value; } get { return _weArea; } }
		[Category("General")]
		[Description("Title of the project")]
		public string Title { set { _title = value; } get { return _title; } }
        /// <summary>
        /// Busy only while a background worker exists and is running.
        /// </summary>
        public override bool IsBusy()
        {
            if ((_worker != null) && _worker.IsBusy)
                return true;
            return false;
        }

        public override bool IsConnected()
        {
            if (this.ActiveLink == null)
                return false;
            return this.ActiveLink.IsConnected();
        }
        /// <summary>
        /// Only requests cancellation. worker_DoWork sees it at the top of its next pass, which can
        /// be up to UpdateTimeInterval seconds later unless MonitorEvent is signalled.
        /// </summary>
        public override void StopJob()
        {
            if (_worker != null && _worker.IsBusy)
            {
                _worker.CancelAsync();
            }
        }
		#region Query interface functions
        /// <summary>
        /// Sends the identification query and reads lines until one matches IDN_STRING, discarding
        /// earlier lines. A read of zero characters (a timeout) returns false with id left empty,
        /// and a missing link throws.
        /// </summary>
        private bool QueryID(ref string id)
        {
            id = string.Empty;
            ComLink m_ActiveLink = this.ActiveLink; 
            if(m_ActiveLink== null)
            {
                throw new Exception("Cannot connect to the remote interface.");
            }

            this.ActiveLink.Write(RemoteCommands.IDN, true);
            StringBuilder strbld = new StringBuilder();
            int nRead = 0;
            do
            {
                nRead = m_ActiveLink.ReadLine(ref strbld, RemoteCommands.FIRMWARE_TIMEOUT);
				if (nRead == 0)
					return false;
            } while (System.Text.RegularExpressions.Regex.Match(strbld.ToString(), RemoteCommands.IDN_STRING).Success == false);
            id = strbld.ToString();
            return true;
        }
		/// <summary>
		/// Get protocol version between computer and instrument
		/// </summary>
		private bool QueryProtocol(ref short protocol)
		{
			string output = string.Empty;
			// A reply that is not a 16-bit integer counts as a failure and leaves protocol
			// unchanged.
			bool bSuccess = QueryCommand(RemoteCommands.GETBDP, ref output, RemoteCommands.EXPERIMENT_TIMEOUT);
			if (bSuccess == false) return false;
			try
			{
				protocol = Convert.ToInt16(output);
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// If in acquire data mode, get the averaging number that still has not been filled
		/// </summary>
		public bool GetAveraging(out int nAveraging)
		{
			string strRead = string.Empty;
			nAveraging = 0;

			// The reply is parsed even if the query failed; an empty reply then fails to convert,
			// and the method returns false with nAveraging 0.
			bool bSuccess = QueryCommand("avgexp? " + RemoteCommands.TERMINATOR, ref strRead, RemoteCommands.EXPERIMENT_TIMEOUT);
			try
			{
				nAveraging = Convert.ToInt32(strRead);
			}
			catch (Exception)
			{
				bSuccess = false;
				return bSuccess;
			}
			return bSuccess;
		}
		/// <summary>
		/// Writes one command and reads one reply line while holding the communication lock, so
		/// polling and data code cannot interleave their traffic; each exit path releases the lock
		/// once. Returns false without sending when there is no link or the link is a virtual one,
		/// and also on a timeout (zero characters) or any exception. output changes only on
		/// success.
		/// </summary>
		public override bool QueryCommand(string input, ref string output, int timeout = 3000)
		{
            CommunicationLock();
			try
			{
                ComLink m_ActiveLink = this.ActiveLink;
                if ((m_ActiveLink == null) || (m_ActiveLink is ECVirtualLink))
				{
					CommunicationUnlock();
					return false;
				}
				
                this.ActiveLink.Write(input, true);
				StringBuilder strbld = new StringBuilder();
                int nRead = m_ActiveLink.ReadLine(ref strbld,timeout);
				if (nRead == 0)
				{
					CommunicationUnlock();
					return false;
				}
				output = strbld.ToString();
			}
			catch (Exception)
			{
				CommunicationUnlock();
				return false;
			}
			CommunicationUnlock();
			return true;

		}

        /// <summary>
        /// Sends a command that expects no reply. The lock is taken before the optional delay and
        /// held through the write and the error query, so the error read belongs to this command.
        /// Returns false when the link is missing or disconnected or the write throws; a non-zero
        /// error code also returns false and refreshes the panel's error message.
        /// </summary>
        public override bool RunCommand(string input, 
            bool bErrorQuery = true, int delay = 0, 
            int timeout = 3000)
        {
            CommunicationLock();
            if (delay > 0)
            {
                System.Threading.Thread.Sleep(delay);
            }
            bool bSuccess = true;
			try
			{
				ComLink link =  this.ActiveLink;
				if (link == null || !link.IsConnected())
				{
					CommunicationUnlock();
					return false;
				}
				this.ActiveLink.Write(input, true);
			}
            catch (Exception)
            {
                CommunicationUnlock();
                return false;
            }
            if (bErrorQuery && (QueryError(input)!=0))
			{
				bSuccess = false;
				_instrumentPanel.UpdateErrorMessage();
			}
            CommunicationUnlock();
			return bSuccess;
		}

		/// <summary>
		/// Runs a query and parses the whole reply as an integer. A failed query returns false with
		/// value 0, and a reply that does not parse is caught here and also returns false.
		/// </summary>
		public bool HelperQueryState(string query, out int value, int timeout = 3000)
		{
			value = 0;
			string strRead = string.Empty;
			bool bSucceeded = true;
			try
			{
				bSucceeded = QueryCommand(query, ref strRead, timeout);
				if (bSucceeded)
				{
					value = int.Parse(strRead);
				}
			}
			catch (Exception)
			{
				return false;
			}
			return bSucceeded;
		}

        /// <summary>
        /// Float version of the integer helper; it always uses RemoteCommands.TIMEOUT.
        /// </summary>
        public bool HelperQueryState(string query, out float value)
        {
            value = 0;
            string strRead = string.Empty;
            bool bSucceeded = true;
            try
            {
                bSucceeded = QueryCommand(query, ref strRead, RemoteCommands.TIMEOUT);
                if (bSucceeded)
                {
                    value = float.Parse(strRead);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return bSucceeded;
        }
		#endregion

		/// <summary>
		/// Get the ID of the instrument and set communication plotocol
		/// </summary>
		private bool CheckInstrument()
		{
			try
			{
				// Stale bytes are drained first so that older output is not read as the
				// identification reply.
				ClearBuffer();
				
                ComLink m_ActiveLink =this.ActiveLink; 
                if(m_ActiveLink== null)
                {
                    throw new Exception("Cannot connect to the remote interface.");
                }

				string idn = string.Empty;
				if (QueryID(ref idn) == false)
				{
					if (this.BVerbose == true)
					{
                        MessageBox.Show("failed to recognize the instrument");
					}
					return false;
				}
				string[] results = idn.Split(new Char[] { ',' });
				this._id = idn;
				// The firmware version is the last comma-separated field of the ID reply.
				this._firmwareVersion = results[results.Length - 1];
				// DIAGMD(1) and VERBMD(0) are written straight to the link, without the lock or an
				// error query.
				m_ActiveLink.Write(RemoteCommands.DIAGMD(1), true);
				m_ActiveLink.Write(RemoteCommands.VERBMD(0), true);

				return true;
			}
			catch (Exception ex)
			{
				if (this.BVerbose == true)
				{
					Utils.Message(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				return false;
			}
		}/// <summary>
		/// Connect/Disconnect to the instrument.
		/// In case of connect, it resets the instrument and get the value of setting from the instrument.
		/// </summary>
		public override bool Connect()
		{
			// Toggles the link. A connected link is disconnected and ActiveLink cleared; otherwise
			// the link connects, the instrument is identified and the monitor event is hooked. A
			// failed identification closes the link and returns false. An exception before success
			// closes and clears the link, shows the message and returns false.
			bool success = false;
            ComLink m_ActiveLink = null;
			try
			{
                m_ActiveLink = this.ActiveLink; 
                if( m_ActiveLink==null)
                {
                    return false;
                }
                if (m_ActiveLink.IsConnected())
				{
                    success = m_ActiveLink.Disconnect();
					ActiveLink = null;
				}
				else
				{
                    success = m_ActiveLink.Connect();

					if (success)
					{
                        m_ActiveLink.DebugManager = this.m_DebugManager;
                        m_ActiveLink.StopCaching();
						success = CheckInstrument();
						if (success ==false)
						{

                            // The link is closed when identification fails, and is left alone.
                            m_ActiveLink.Close();
                            return false;
						}
						// setup the event handler for monitoring

                        m_ActiveLink.Instrument = this;
                        m_ActiveLink.Instrument.DataStreaming = false;
						
						_instrumentPanel.UpdateValues();
                        // Monitor events from the link wake the polling loop through
                        // MonitorEventHappened; Disconnect removes the same handler.
                        m_ActiveLink.FuncAfterMonitor += new MonitorEventHandler(MonitorEventHappened);
					}
					else
					{
                        m_ActiveLink.Close();
                        m_ActiveLink = null;
					}
				}
			}
			catch (Exception ex)
			{
				if (success == false)
				{
					if (m_ActiveLink!=null)
					{
                        ActiveLink.Close();

                        ActiveLink = null;  // if user chooses port, but does not click stop, the stop later will try to kill the thread that its not there and freezes
					}
				}
				MessageBox.Show(ex.Message);
				return false;
			}
			// Polling starts only after a successful connect with LiveUpdate on.
			if(success==true&&_LiveUpdate==true)
			{
				StartIdleLoop();
			}
			return success;
		}
		public override bool Disconnect()
		{
            // The polling loop is stopped before the link goes away.
            StopIdleLoop();
            ComLink m_ActiveLink = this.ActiveLink; 
            if(m_ActiveLink==null)
            {
                return true;
            }
            // A new delegate for the same method removes the handler added in Connect, because
            // delegates compare by target and method.
            m_ActiveLink.FuncAfterMonitor -= new MonitorEventHandler(MonitorEventHappened);
            bool success = m_ActiveLink.Disconnect();
			_instrumentPanel.UpdateValues();
			return success;
		}

        private void MonitorEventHappened(object sender, EventArgs e)
        {
            MonitorEvent.Set();
        }

        /// <summary>
        /// Raised once, after the polling loop exits, and the panel is then shown as disconnected.
        /// </summary>
        protected override void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ECInstrumentPanel p = (ECInstrumentPanel)_instrumentPanel;
            p.IsConnected = false;

            _instrumentPanel.UpdateValues();
        }

        /// <summary>
        /// Polling loop. Each pass reads settings while connected and no run is active, copies the
        /// display current and voltage to the panel, then waits up to UpdateTimeInterval seconds or
        /// until MonitorEvent is signalled. Cancellation is checked only at the top of each pass.
        /// </summary>
        protected override void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            bKill = false;
            while (!_worker.CancellationPending)
            {
                if (!_parentControl.IsRunning() && IsConnected())
                {

                    QueryObservables();
                    QuerySettings();
                }
                CurrentObservable curr = (CurrentObservable)getDisplayObservable("I");
                VoltageObservable volt = (VoltageObservable)getDisplayObservable("V");

                ECInstrumentPanel p = (ECInstrumentPanel)_instrumentPanel;
                p.IsConnected = IsConnected();
                p.Current = curr.Value;
                p.Voltage = volt.Value;

                _instrumentPanel.UpdateValues();


                MonitorEvent.WaitOne(_UpdateTimeInterval * 1000);
            }
            // Reports once after cancellation so worker_ProgressChanged can mark the panel
            // disconnected.
            _worker.ReportProgress(0);
        }
        public void QueryObservables()
        {
            CurrentObservable curr = (CurrentObservable)getDisplayObservable("I");
            VoltageObservable volt = (VoltageObservable)getDisplayObservable("V");
        }
        /// <summary>
        /// Reads every front-panel setting into InstrumentSettings. IRType is queried before the
        /// branch because it decides whether the CI parameters or the positive-feedback value
        /// apply, and before IRCompensation, whose setter sends the stored type to the device.
        /// </summary>
        public void QuerySettings()
        {
            // ask instrument about the state of last exp
            QueryEACDRange();

            QueryEADCFilterType();
            QueryIADCFilterType();
            
            QueryRotator();

            QueryAutoRange();
            QueryIVRange();

            QueryECMode();
            QueryBandwidth();
            QueryCEL();
            QueryCELVoltage();
            QueryBiasRejection();
            QueryExternalInputMode();

            QueryIRType();
            QueryIRCompensation();


                // IRType was read just above, so this branch follows the device's current
                // compensation type.
                if(this.InstrumentSettings.IRCompensationSettings.IRType == (int)IRCompensationSettings.eIRType.eCIBoost)
            {
                QueryCIPeriod();
                QueryCIOpenTime();
                QueryCIOpenDelay();
                QueryCIClosedDelay();
                QueryCICorr();
            }
                else
                {
                    QueryPFBack();
                }

            // Error query after the whole batch; with empty text, no command is named in the
            // message.
            this.QueryError("");
        }
        /// <summary>
        /// Drains replies still on a connected link, then disposes of the worker and clears it, so
        /// IsBusy turns false and a new loop can start.
        /// </summary>
        protected override void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            ComLink m_ActiveLink = this.ActiveLink; 
            if( m_ActiveLink!=null && m_ActiveLink.IsConnected())
            {
                m_ActiveLink.ClearBuffer();
            }
            _worker.Dispose();
            _worker = null;
        }
		/// <summary>
		/// Does nothing.
		/// </summary>
		public void AddData(LabDataPoint dataPoint, string tag) { }
		/// <summary>
		/// Start the experiment of the instrument
		/// </summary>
		public override void Start()
		{
        }
		/// <summary>
		/// Updates the instrument settings onto the System.Windows.Forms.PropertyGrid
		/// </summary>
		public void UpdateGrid()
		{
			// Refreshes only when the grid is showing this instrument.
			if (this.Grid != null)
			{
				if (this.Grid.SelectedObject == this)
				{
					this.Grid.Refresh();
				}
			}
		}
        public override List<ObservableInfo> getObservableInfoList()
        {
            List<ObservableInfo> list = new List<ObservableInfo>();
            for (int i = 0; i < _labactions.Count; i++)
                _labactions[i].getObservableInfoList();
            return null;
        }

        public override void ReloadData()
        {}

		/// <summary>
		/// Enable/Disable the polling thread
		/// </summary>
		void EnablePolling(bool bEnable)
		{
			// Grouped as: bEnable, and either no parent project or an idle project with no busy
			// worker. So with no parent project, enabling always starts the loop. Disabling always
			// shuts the worker down.
			if (bEnable == true && (_parentProject == null ||
				!_parentProject.IsRunning() && (_worker == null || !_worker.IsBusy)))
			{
				StartIdleLoop();
			}
			else if (bEnable == false)
			{
                ShutDownWorker();
            }
		}
		#region firmware update functions
        public override bool PrepareUpdateFirmware(string strFileName)
        {
            if (!this.IsConnected())
            {
                MessageBox.Show("Connect to instrument!");
                return false;
            }
            // Live updates are stopped before any firmware traffic.
            LiveUpdate = false;
            string idn = string.Empty;
            if(QueryID(ref idn) == false)
            {
                MessageBox.Show("Failed to recognize instrument, please try again ..");
                return false;
            }
            // Versions are the last comma-separated field of the instrument ID and of the file's
            // version text, compared as exact strings.
            string[] results = idn.Split(new Char[] { ',' });
            string strMessage = string.Empty;
            string strVersionInst = results[results.Length - 1];
            string strVersionFile = string.Empty;
            int nDataSize =0;


            ushort protocol, checksum; 
            if (CheckFileIntegrity(strFileName, ref strVersionFile, out protocol, out checksum, out nDataSize) == false)
            {
                MessageBox.Show("File is corrupted");
                return false;
            }
            results = strVersionFile.Split(new Char[] { ',' });
            string strVersionTemp = results[results.Length - 1];
            if (strVersionInst.CompareTo(strVersionTemp) == 0)
            {
                strMessage = String.Format("This firmware version {0} is already installed, do you want to reinstall?",
                                            strVersionInst);
            }
            else
            {
                strMessage = String.Format("You are about to replace firmware version {0} with \r\n firmware version {1}.",
                                            strVersionInst, strVersionTemp);
            }
            if (DialogResult.Cancel == MessageBox.Show(strMessage, "warning!", MessageBoxButtons.OKCancel))
            {
                return false;
            }
            // The major version is the text before the first period; e.g. instrument 1.9 and file
            // 2.1 give 1 and 2, which sets _needRTDCal. A major part that is not numeric throws.
            results = strVersionInst.Split(new Char[] { '.' });
            int major1 = int.Parse(results[0]);
            results = strVersionTemp.Split(new Char[] { '.' });
            int major2 = int.Parse(results[0]);
            if (major1 < 2 && major2 >= 2)    // for updating from eclib2_0 to eclib2_1
            {
                _needRTDCal = true;
            }
            else
            {
                _needRTDCal = false;
            }
            // The dialog gets the file's protocol, checksum and data size from CheckFileIntegrity;
            // Abort or Cancel returns false.
            UpdateProgressDialog d = new UpdateProgressDialog();
            d.Instrument = this;
			d.Protocol = protocol;
			d.Checksum = checksum;
			d.DataSize = nDataSize;
            DialogResult result = d.ShowDialog();
            if(result ==DialogResult.Abort || result == DialogResult.Cancel)
            {
                return false;
            }
            return true;
        }
		#endregion
		#region retrive data functions
		/// <summary>
		/// Get the data points based on the BDP streams
		/// </summary>
		public ECDataPoint[] getDataPointsProtocol_2(ref TimeObservable startTime, TimeObservable SampleRate,
				TimeObservable BinningRate, TimeObservable exptTime, TimeObservable settleTime,
				bool bAcquireSettleData, WaveType waveType, ref bool bSkipPoints)
		{
			// Decodes one piece of a data block per call. With no block open it reads a header
			// line, takes the block size from it and reads the first chunk; otherwise it reads the
			// next chunk. Each chunk is a run of 16-byte frames, and the last chunk also holds the
			// 24-byte footer with the temperature, three aux values and the checksum byte. Returns
			// null when there is no link, no header, a bad header or no data; otherwise it returns
			// the kept points, possibly none.
			StringBuilder strb = new StringBuilder();
			ComLink m_ActiveLink = this.ActiveLink;
			if(m_ActiveLink==null)
			{
				return null;
			}

			int nProcessed = 0;
			int nActualRead = 0;
			int nToReadThisTime = 0;
			int nRead;
			float auxTemp = 0;
			float aux1 = 0;
			float aux2 = 0;
			float aux3 = 0;
			// The buffer starts at 10000 bytes and is enlarged below when a chunk needs more.
			int BDBUFFSIZE = 10000;
			if (bdbuff == null)
			{
				bdbuff = new byte[BDBUFFSIZE];
			}
			string msg;
			if (_bStillReadingData == false)
			{
				// Waits up to 2 s for the header line; an empty result means no block has started
				// yet.
				m_ActiveLink.ReadLine(ref strb, 2000);
				if (strb.Length == 0) // there is no header read yet so it has timed out, just return
				{
					return null;
				}
				// Now get the length from it.

				msg = strb.ToString();
				// Only the last 14 characters form the header, so text before it on the line is
				// dropped; e.g. a 20-character line keeps characters 6 to 19.
				if (msg.Length > 14)
					msg = msg.Substring(msg.Length - 14);

				// nProcessed becomes the block size: the header's length field plus the footer.
				if (IsBDPHeaderProtocol_2(msg, out nProcessed))
				{
					if (nProcessed > 0)
					{
						_nTotalFrameBytes = nProcessed;
						_nToRead = _nTotalFrameBytes;
						// At most _nChunks frames (16 × 512 = 8192 bytes) are read per call. A
						// block of 8192 bytes or less is read whole, and so is one that would
						// leave 24 bytes or fewer; e.g. 8200 is read whole because 8192 ≥ 8176.
						// This way the footer always arrives whole in the final chunk.
						nActualRead = FRAME_SIZE_IN_BYTE * _nChunks;
                        if (nActualRead > _nTotalFrameBytes)
                        {
                            nActualRead = _nTotalFrameBytes;
                        }
                        else if ((nActualRead >= _nTotalFrameBytes - FOOTER_LENGTH_IN_BYTE) && (nActualRead <= _nTotalFrameBytes))
                        {
                            nActualRead = _nTotalFrameBytes;
                        }

						// The shared buffer grows to the chunk size when needed.
						if ((bdbuff == null) || (bdbuff.Length < nActualRead))
						{
							bdbuff = new byte[nActualRead];
						}
						// A short first read is topped up until the chunk is full or a read
						// returns nothing.
						nRead = m_ActiveLink.ReadBytes(nActualRead, bdbuff);
						// The link may hand out fewer bytes than asked for; the rest of the chunk follows.
						while (nRead > 0 && nRead < nActualRead)
						{
							byte[] rest = new byte[nActualRead - nRead];
							int nMore = m_ActiveLink.ReadBytes(rest.Length, rest);
							if (nMore == 0)
								break;
							Array.Copy(rest, 0, bdbuff, nRead, nMore);
							nRead += nMore;
						}
						if (nRead == 0)
						{
							_bStillReadingData = false;
							return null;
						}
						// A chunk still short after the top-up loop is reported in a message box
						// but decoded anyway.
						if (nActualRead != nRead)
						{
							MessageBox.Show("needed to Read:" + nActualRead.ToString() + " Read" + nRead.ToString());
						}
					}
					else
					{
						_bStillReadingData = false;
						return null;
					}
				}
				else
				{
					_bStillReadingData = false; // got to reset it to zero
					return null;
				}
				// After the first chunk, the block stays open only if bytes remain.
				_nToRead = _nToRead - nActualRead;
				_bStillReadingData = _nToRead == 0 ? false : true;
				// The block checksum starts from SEED plus the 14 header characters, kept to one
				// byte at each step, then adds FRAMEMARKER and the protocol number; the data bytes
				// of every chunk are added to it below.
				int m_checksum = SEED;
                for (int i = 0; i < 14; ++i)
                {
                    m_checksum += (byte)msg[i];
                    m_checksum &= 0xff;
                }
                m_checksum += FRAMEMARKER;
                m_checksum += RemoteCommands.PROTOCOL_2;
				m_checksum &= 0xff;
				_checksum = m_checksum;
			}
			else
			{
				// Later chunks follow the same sizing rule against the bytes still to read; e.g. a
				// 20024-byte block is read as 8192, 8192 and then 3640.
				nActualRead = FRAME_SIZE_IN_BYTE * _nChunks;
                if (nActualRead > _nToRead)
                {
                    nActualRead = _nToRead;
                }
                else if ((nActualRead >= _nToRead - FOOTER_LENGTH_IN_BYTE) && (nActualRead <= _nToRead))
                {
                    nActualRead = _nToRead;
                }

				if ((bdbuff == null) || (bdbuff.Length < nActualRead))
				{
					bdbuff = new byte[nActualRead];
				}
				// Same top-up loop as for the first chunk.
				nRead = m_ActiveLink.ReadBytes(nActualRead, bdbuff);
				// The link may hand out fewer bytes than asked for; the rest of the chunk follows.
				while (nRead > 0 && nRead < nActualRead)
				{
					byte[] rest = new byte[nActualRead - nRead];
					int nMore = m_ActiveLink.ReadBytes(rest.Length, rest);
					if (nMore == 0)
						break;
					Array.Copy(rest, 0, bdbuff, nRead, nMore);
					nRead += nMore;
				}
				if (nRead == 0)
				{
					// right now Ethernet implementation is different from RS232, the first uses the C# function which 
					// has already a time out build in so if the packets are not received fast enough it may return null. The RS232 has
					// a timeout inside so it will block till all are received.
					_bStillReadingData = false;
					return null;
				}
				if (nActualRead != nRead)
				{
					MessageBox.Show("needed to Read:" + nActualRead.ToString() + " Read" + nRead.ToString());
				}
				_nToRead = _nToRead - nActualRead;
			}
			int nValidPoints = 0;
			// The final chunk holds the footer, so its frame count leaves out those 24 bytes; e.g.
			// a final 3640-byte chunk gives (3640 − 24) / 16 = 226 frames, while a middle
			// 8192-byte chunk gives 512.
			if (_nToRead == 0)
			{
				nValidPoints = (nActualRead - FOOTER_LENGTH_IN_BYTE) / FRAME_SIZE_IN_BYTE;
				_bStillReadingData = false;
			}
			else
			{
				nValidPoints = nActualRead / FRAME_SIZE_IN_BYTE;
				_bStillReadingData = true;
			}

			// Checksum evaluation
			int checksum = _checksum;
			// Every byte of a middle chunk is added. In the final chunk the last byte is left out
			// because it is the checksum itself.
			for (int i = 0; i < nActualRead - 1; ++i)
			{
				checksum = checksum + bdbuff[i];
			}
			if (_nToRead != 0)
			{
				checksum = checksum + bdbuff[ nActualRead - 1];
			}

			_checksum = checksum;
			// Only after the final chunk is the low byte of the sum compared with the block's last
			// byte; a mismatch is shown, but the points are still returned.
			if (_nToRead == 0)
			{
				checksum &= 0xff;
				byte check = bdbuff[nActualRead - 1];
				if (check != checksum)
				{
					MessageBox.Show("Detected Corrupted packets! (Checksum is invalid)");
				}
			}

			TimeObservable time = null;
			List<ECDataPoint> points = new List<ECDataPoint>();
			// The footer's first four floats (temperature and three aux values) are read only from
			// the final chunk; for earlier chunks they stay 0.
			if (_nToRead == 0)
			{
				auxTemp = BitConverter.ToSingle(bdbuff, nActualRead - FOOTER_LENGTH_IN_BYTE);
				aux1 = BitConverter.ToSingle(bdbuff, nActualRead - FOOTER_LENGTH_IN_BYTE + 4);
				aux2 = BitConverter.ToSingle(bdbuff, nActualRead - FOOTER_LENGTH_IN_BYTE + 8);
				aux3 = BitConverter.ToSingle(bdbuff, nActualRead - FOOTER_LENGTH_IN_BYTE + 12);
			}
			// i1 counts the frames that pass the generator gating, and so sets their time offsets.
			int i1 = 0;
			for (int i = 0; i < nValidPoints; ++i)
			{
				// Bytes 0–3 of each frame are the state word that holds the generator, edge-marker
				// and toggle bits.
				StateObservable state = new StateObservable(BitConverter.ToUInt32(bdbuff, i * FRAME_SIZE_IN_BYTE));
				_frequencyToggleBit = state.GetFrequencyToggleBit();
				// For pulse waves without the acquire option, frames are skipped until the pulse
				// generator turns on. Its first off frame after that marks the experiment done.
				// Ramp waves follow the same rule using the ramp generator.
				if (!_bEnableAcquireDataOption && (waveType == WaveType.ePulse))
				{
					if (!(state.GetPulseGeneratorStatus() || _startGenerating))
					{
						_bInitialEdgeMarker = state.GetEdgeMarker();
						continue;
					}
					// Once the generator stops after having run, decoding of this chunk ends, so
					// that frame and any after it yield no points.
					if (!state.GetPulseGeneratorStatus() && _startGenerating)
					{
						_experimentDone = true;
						_startGenerating = false;
						break;
					}
					_startGenerating = true;
				}
				else if (!_bEnableAcquireDataOption && waveType == WaveType.eRamp)
				{
					// Unlike the pulse branch, no edge marker is recorded for frames before the
					// ramp starts.
					if (!(state.GetRampGeneratorStatus() || _startGenerating))
					{
						if( _bEnableAcquireDataOption)
						{}
						else
							continue;
					}
					if (!state.GetRampGeneratorStatus() && _startGenerating)
					{
						_experimentDone = true;
						_startGenerating = false;
						break;
					}
					_startGenerating = true;
				}
				
				// compute time
				long newtime = (long)(startTime.getValue(TimeUnits.usec) + 0.5) + (long)(i1 * SampleRate.getValue(TimeUnits.usec) + 0.0);
				// newtime, computed just above, is startTime rounded to whole microseconds plus i1
				// sample periods. Frames skipped by gating do not advance it; e.g. startTime 1000
				// usec and SampleRate 100 usec give 1000, 1100 and 1200 for the first three
				// counted frames.
				time = new TimeObservable(newtime, TimeUnits.usec);
				i1++;
				// The first frame after Prerun sets the binning counter to 0; each later frame
				// adds one sample period.
				if (this.bFirst)
				{
					this.bFirst = false;
					this.nElapsedMicroseconds = 0;
				}
				else
				{
					this.nElapsedMicroseconds += (long)SampleRate.getValue(TimeUnits.usec);
				}

				// Check to see if the time has reached exptTime, if so, quit after storing data, if not go onto next few packets
				// if acquire option is enabled, just check if time to finish, otherwise check state of generator
				if (_bEnableAcquireDataOption)
				{
					// With the acquire option, the run is done as soon as a frame's time passes
					// exptTime, and is marked not done otherwise.
					if (time.getValue(TimeUnits.usec) > exptTime.getValue(TimeUnits.usec))
					{
                         _experimentDone = true;
					}
					else
					{
						_experimentDone = false;
					}
				}
				else if (waveType == WaveType.eFreeRun)
				{
					// Free-run waves also end by time, but here the flag is only set, never
					// cleared.
					if (time.getValue(TimeUnits.usec) > exptTime.getValue(TimeUnits.usec))
					{
						_experimentDone = true;
					}					
				}

                // In burst mode without the acquire option, a frame past exptTime ends the run
                // before anything else is checked.
                if (this.BurstMode && !this._bEnableAcquireDataOption && time.getValue(TimeUnits.usec) > exptTime.getValue(TimeUnits.usec))
                {
                    _experimentDone = true;
                    break;
                }

				// BinningRate is rounded to whole microseconds, and a frame is kept when the
				// microseconds since the last kept frame divide by it evenly. E.g. with SampleRate
				// 100 and BinningRate 500, the counter goes 0 (kept), 100 to 400 (dropped), then
				// 500 (kept, reset to 0). A binning rate under 0.5 usec rounds to 0 and the modulo
				// throws.
				bool fpos = this.nElapsedMicroseconds % (long)(BinningRate.getValue(TimeUnits.usec) + 0.5) == 0;
				if (this._experimentDone)
				{
					break;
				}
				// Frames at or before settleTime are dropped unless settle data is wanted, and
				// bSkipPoints tells the caller so; these frames still advance time and the binning
				// counter.
				if (bAcquireSettleData == false &&
					time.getValue(TimeUnits.usec) - settleTime.getValue(TimeUnits.usec) <= 0)
				{
					bSkipPoints = true;
				}
				else if (fpos == true)
				{
					this.nElapsedMicroseconds = 0;
					// A kept frame resets the binning counter and yields the floats at offsets 4,
					// 8 and 12 as S-aux voltage, current and voltage, plus the footer values of
					// this call.
					VoltageObservable Vaux = new VoltageObservable(ObservableTag.S_AUX, BitConverter.ToSingle(bdbuff, (i * FRAME_SIZE_IN_BYTE) + SADC_BYTE_OFFSET), VoltageUnits.V);
					CurrentObservable I = new CurrentObservable(ObservableTag.I, BitConverter.ToSingle(bdbuff, (i * FRAME_SIZE_IN_BYTE) + IADC_BYTE_OFFSET), CurrentUnits.A);
					double thisCurrent = I.getValue(CurrentUnits.uA);
					VoltageObservable V = new VoltageObservable(ObservableTag.CEPot, BitConverter.ToSingle(bdbuff, (i * FRAME_SIZE_IN_BYTE) + EADC_BYTE_OFFSET), VoltageUnits.V);
					TemperatureObservable temp = new TemperatureObservable(ObservableTag.TEMP, auxTemp, TemperatureUnits.celcius);
					ECDataPoint dataPoint = new ECDataPoint();
					dataPoint.Time = time.getValue(TimeUnits.usec);
					dataPoint.Voltage = V.Value;
					dataPoint.Current = I.Value;
					dataPoint.RTD = temp.Value;
					dataPoint.State = state;
					dataPoint.SAux = Vaux.Value; 
					dataPoint.Aux1 = aux1;
					dataPoint.Aux2 = aux2;
					dataPoint.Aux3 = aux3;
					points.Add(dataPoint);
				}
			}
			// Every point returned by this call carries the footer temperature, which is 0 for
			// chunks before the last.
			double dTemp = (double)auxTemp;

			foreach (ECDataPoint p in points)
			{
				p.RTD = (float)dTemp;
			}
			// Moves startTime forward so the next chunk carries on from here. One more sample
			// period is added unless the run is done or no frame of the chunk was counted.
			if (time != null)
			{
				// startTime becomes the time of the last counted frame, in its own unit; e.g.
				// startTime 0 and SampleRate 100 usec with 512 counted frames give 51100 usec, and
				// adding one period makes the next call start at 51200.
				startTime.Value = time.getValue(startTime.Unit);
			}
            if (!_experimentDone && time != null)
			    startTime.Add(SampleRate);
			return points.ToArray();
		}

        /// <summary>
        /// Only protocol 2 streams are decoded; any other protocol value returns null. Note the
        /// argument order: this method takes bSkipPoints before waveType, while the protocol-2
        /// method takes waveType first.
        /// </summary>
        public ECDataPoint[] getDataPoints(ref TimeObservable startTime, TimeObservable SampleRate, TimeObservable BinningRate, TimeObservable exptTime, TimeObservable settletime, bool bAcquireSettleData, ref bool bSkipPoints, WaveType waveType)
        {
            if (_protocol == 1)
            {
                return null;
            }
            else if(_protocol == 2)
            {
                return this.getDataPointsProtocol_2(ref startTime, SampleRate, BinningRate, exptTime, settletime, bAcquireSettleData, waveType, ref bSkipPoints);
            }
            return null;
        }
        #endregion
        #region Query header file functions
        /// <summary>
        /// Protocol-1 header: exactly six characters, FRAMEMARKER first, and a last character equal
        /// to SEED plus the first five characters, wrapping within a byte. The length is the Int32
        /// in characters 1–4, plus 8.
        /// </summary>
        private bool IsBDPHeaderProtocol_1(string msg, out int length)
        {
            length = 0;
            if (msg.Length != 6)
            {
                return false;
            }
            Byte start = (Byte)msg[0];
            if (start != FRAMEMARKER)
            {
                return false; // there is start bit of the frame, it should've been retrieved earlier in the polling
            }
            Byte checksum = SEED;
            for (int i = 0; i < 5; i++)
            {
                checksum += ((Byte)msg[i]);
            }
            if (checksum == msg[5])
            {
                ASCIIEncoding Encoder = new ASCIIEncoding();
                length = BitConverter.ToInt32(Encoder.GetBytes(msg), 1);
                length = length + 8;    // 8 bytes for chksum, leading bytes, etc...
                return true;    // its a header
            }
            return false;
        }
        /// <summary>
        /// Protocol-2 header: exactly 14 characters, FRAMEMARKER first, and a last character equal
        /// to the low byte of SEED plus the first 13 character codes. The length field is
        /// characters 4–7 read as an Int32 in the machine's byte order, and the footer size is
        /// added; e.g. a field of 8000 gives 8024.
        /// </summary>
        private bool IsBDPHeaderProtocol_2(string msg, out int length)
        {
            length = 0;
            if (msg.Length != 14)
            {
                return false;
            }
            Byte start = (Byte)msg[0];
            int checksum = SEED;
            if (start != FRAMEMARKER)
            {
                return false; // there is start bit of the frame, it should've been retrieved earlier in the polling
            }
            for (int i = 0; i < 13; i++)
            {
                checksum += msg[i];
            }
            checksum &= 0xff;
            if (checksum == (Byte)msg[13])
            {
                ASCIIEncoding Encoder = new ASCIIEncoding();

                byte[] byteArray = new byte[4];
                for (int i = 0; i < 4; i++)
                {
                    byteArray[i] = (byte)msg[4 + i];
                }
                length = BitConverter.ToInt32(byteArray, 0);
                length = length + FOOTER_LENGTH_IN_BYTE;  //24 bytes for the timestamp, Aux, etc..in end
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the header format by _protocol; for any other protocol value nothing is a header.
        /// </summary>
        private bool IsBDPHeader(string msg, out int length)
        {
            length = 0;
            if (_protocol == 1)
            {
                return IsBDPHeaderProtocol_1(msg, out length);
            }
            else if(_protocol == 2)
            {
                return this.IsBDPHeaderProtocol_2(msg, out length);
            }
            return false;
        }
 
        #endregion
 
        /// <summary>
		/// Clear the socket buffer.
		/// </summary>
		public void ClearBuffer()
		{
			// Reads and discards incoming bytes, up to 10000 at a time with a 1 s timeout each,
			// until a read returns nothing; with no link it returns at once.
			ComLink m_ActiveLink = this.ActiveLink; 
            if(m_ActiveLink == null)
            {
                return;
            }
			int BDBUFFSIZE = 10000;
			if (bdbuff == null || bdbuff.Length < BDBUFFSIZE)
			{
				bdbuff = new byte[BDBUFFSIZE];
			}
			while (m_ActiveLink.ReadBytes(BDBUFFSIZE, bdbuff, timeout: 1000) != 0) ;
		}

		#region update firmware
        /// <summary>
        /// Checks a firmware file: a 36-character version line, then an 8-byte header holding the
        /// protocol (UInt16), checksum (UInt16) and data size (Int32), then the data. The data,
        /// read as 16-bit words, must sum to the checksum modulo 65536; e.g. bytes 01 00 02 00 give
        /// 1 + 2 = 3. Returns false on a short file, an odd size, a wrong sum or any exception, and
        /// closes the reader in each case.
        /// </summary>
        public bool CheckFileIntegrity(string fileName, ref string strVersion, out ushort protocol, out ushort checksum, out int nDataSize)
        {
            protocol = 0;
            checksum = 0;
            nDataSize = 0;
            int nVersionLineLength = 36;
            byte[] bytes = new byte[8];
            BinaryReader reader = null;
            bool bValid = true;
            int nRead = 0;
			char[] cbuf = new char[nVersionLineLength];
            try
            {
                strVersion = string.Empty;
                FileInfo myFile = new FileInfo(fileName);

                reader = new BinaryReader(myFile.OpenRead());
				// Characters are decoded with BinaryReader's default UTF-8 encoding, so
				// single-byte text takes 36 bytes.
				nRead = reader.Read(cbuf, 0, nVersionLineLength);
				if (nRead < nVersionLineLength)
				{
					return false;
				}
				// Only printable characters are kept in strVersion.
				for (int i = 0; i < nVersionLineLength; i++)
				{
					if (CUtilities.IsPrintable(cbuf[i]))
						strVersion = strVersion + cbuf[i];
				}
				nRead = reader.Read(bytes, 0, 8);
				if (nRead < 8)
				{
					return false;
				}

                protocol = BitConverter.ToUInt16(bytes, 0);
                checksum = BitConverter.ToUInt16(bytes, 2);
                int nSize = BitConverter.ToInt32(bytes, 4);
                byte[] bData = new byte[nSize];
                reader.Read(bData, 0, nSize);

                if ((nSize % 2) != 0)
                {
                    MessageBox.Show("length of data is not even number");
                    return false;
                }
                int nLength = nSize / 2;
                int check = 0;
                // Word i starts at byte 2i, and the running sum is masked to 16 bits at each step.
                for (int i = 0; i < nLength; i++)
                {
                    ushort data = BitConverter.ToUInt16(bData, i + i);
                    check = check + data;
                    check &= 0xffff;
                }

                if (((ushort)check) != checksum)
                    return false;
                // nDataSize is set only once the checksum matches.
                nDataSize = nSize;
            }
            catch (Exception)
            {
                bValid = false;
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
            return bValid;
        }
		#endregion
		#region Settings
        /// <summary>
        /// Pushes every stored setting to the device; each Set call runs its own error query
        /// through RunCommand.
        /// </summary>
        protected void SetSettings()
        {
            SetEACDRange(InstrumentSettings.MiscSettings.EadcRange);
            SetTimeBase(InstrumentSettings.MiscSettings.TimebaseState);
            SetRotator(InstrumentSettings.MiscSettings.RotatorSettings);
            SetAutoRange(InstrumentSettings.currentRangeAuto);
            if (!InstrumentSettings.currentRangeAuto)
            {
                // Settings keep a 0-based range index while the device counts from 1, so index 0
                // is sent as 1 and QueryIVRange subtracts the 1 again. The range is sent only when
                // auto-ranging is off.
                SetIVRange(InstrumentSettings.currentRangeIndex + 1);
            }
            SetECMode(InstrumentSettings.ControlLoopSettings.feedbacktype);
            SetBandwidth(InstrumentSettings.ControlLoopSettings.controlLoopBandwidth);
            SetCEL(InstrumentSettings.ControlLoopSettings.ComplianceLimit);
            SetCELVoltage(InstrumentSettings.ControlLoopSettings.ComplianceSetting);
            SetBiasRejection(InstrumentSettings.ControlLoopSettings.BiasRejection);
            SetExternalInputMode(InstrumentSettings.ControlLoopSettings.ExternalInputMode);
            SetIRCompensation(InstrumentSettings.IRCompensationSettings.Enabled);
            SetIRType(InstrumentSettings.IRCompensationSettings.IRType);

            // Only one compensation mode's parameters are sent: the CI values for CI boost,
            // otherwise the positive-feedback value.
            if(this.InstrumentSettings.IRCompensationSettings.IRType == (int)IRCompensationSettings.eIRType.eCIBoost)
            {
                SetCIPeriod(InstrumentSettings.IRCompensationSettings.CISettings.CiPeriod);
                SetCIOpenTime(InstrumentSettings.IRCompensationSettings.CISettings.CiOpenTime);
                SetCIOpenDelay(InstrumentSettings.IRCompensationSettings.CISettings.CIOpenDelay);
                SetCIClosedDelay(InstrumentSettings.IRCompensationSettings.CISettings.CIClosedDelay);
                SetCICorr(InstrumentSettings.IRCompensationSettings.CISettings.CICorrection);
            }
                else
                {
                    SetPFBack(InstrumentSettings.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback);
                }
            }

        public override void InitInstrument()
        {
			m_ErrorHandler.Instrument = this;
            // Either reads the front-panel state into the settings, or has the settings send
            // themselves to this instrument.
            if (ReadFromFrontPanel)
            {
                this.QuerySettings();
            }
			else
			{
				_instrumentSettings.UpdateInstrument(this);
			}
		}

		/// <summary>
		/// Called before a run: turns on streaming and makes the next getDataPoints call start with
		/// a header and a fresh binning count.
		/// </summary>
		public override void Prerun()
		{
			this.DataStreaming = true;
			_bStillReadingData = false;
			nStartMicroseconds = 0;
            bFirst = true;
        }
        #region Filter Type
        public void SetFilterEType(int type)
        {
            this.RunCommand(RemoteCommands.LPFILE(type));
        }
        public bool QueryFilterEType()
        {
                int val = 0;
                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.LPFILE(0)), out val);
                if (bResult == true && InstrumentSettings.filterEType != val)
                {
                    InstrumentSettings.filterEType = val;
                }
                return bResult;
        }
        public void SetFilterIType(int type)
        {
            this.RunCommand(RemoteCommands.LPFILI(type));
        }
        public bool QueryFilterIType()
        {
                int val = 0;

                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.LPFILI(0)), out val);
                if (bResult == true && InstrumentSettings.filterIType != val)
                {
                    InstrumentSettings.filterIType = val;
                }
                return bResult;
        }

        public void SetEADCFilterType(int type)
        {
            this.RunCommand(RemoteCommands.EADCFL(type));
        }

        public bool QueryEADCFilterType()
        {
            int val = 0;
            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.EADCFL(0)), out val);
            if (bResult == true && InstrumentSettings.MiscSettings.EADCfilterType != val)
            {
                InstrumentSettings.MiscSettings.EADCfilterType = val;
            }
            return bResult;
        }
        /// <summary>
        /// The settings and the device number the two IADC filter types in opposite order, so 0 and
        /// 1 are swapped before sending; other values pass through unchanged.
        /// </summary>
        public void SetIADCFilterType(int nType)
        {
            if (nType == 0)
            {
                nType = 1;
            }
            else if (nType == 1)
            {
                nType = 0;
            }
            this.RunCommand(RemoteCommands.IADCFL(nType));
        }

        public bool QueryIADCFilterType()
        {
            int nType = 0;
            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IADCFL(0)), out nType);
            // The device's code is swapped back before it is compared with the settings value.
            if (nType == 1)
            {
                nType = 0;
            }
            else if (nType == 0)
            {
                nType = 1;
            }
            if (bResult == true && InstrumentSettings.MiscSettings.IADCfilterType != nType)
            {
                InstrumentSettings.MiscSettings.IADCfilterType = nType;
            }
            return bResult;
        }
        #endregion

        public void SetEACDRange(int range)
        {
            this.RunCommand(RemoteCommands.EADCRG(range));
        }

        /// <summary>
        /// Reads the error state through the error handler and copies its message. A non-zero code
        /// with a command text appends that text, e.g. ( reference command:X). RunCommand treats
        /// any non-zero return as failure.
        /// </summary>
        public int QueryError(string mess = "")
        {
            int nRet = m_ErrorHandler.QueryError();
            this.ErrorMessage = m_ErrorHandler.ErrorMessage;
            if (mess != "" && nRet != 0)
                this.ErrorMessage = this.ErrorMessage + " ( reference command:" + mess + ")";
            return nRet;

        }

        public bool QueryEACDRange()
        {
            int val = 0;
            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.EADCRG(0)), out val);
            if (bResult == true && InstrumentSettings.MiscSettings.EadcRange != val)
            {

                InstrumentSettings.MiscSettings.EadcRange = val;
            }
            return bResult;
            
        }

        public void SetTimeBase(int nstate)
        {
            this.RunCommand(RemoteCommands.AUTOTB(nstate));
        }

        public bool QueryTimeBase()
        {
                int bState = 0;
                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.AUTOTB(0)), out bState);
                if (bResult == true && InstrumentSettings.MiscSettings.TimebaseState != bState)
                {
                    InstrumentSettings.MiscSettings.TimebaseState = bState;
                }
                return bResult;
        }

        public void SetRotator(int value)
        {
            this.RunCommand(RemoteCommands.ROTATE(value));
        }

        public bool QueryRotator()
        {

            int value = 0;
            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.ROTATE(0)), out value);
            if (bResult == true && InstrumentSettings.MiscSettings.RotatorSettings != value)
            {
                InstrumentSettings.MiscSettings.RotatorSettings = value;
            }
            return bResult;
        }

        /// <summary>
        /// Booleans go to the device as 1 or 0.
        /// </summary>
        public void SetAutoRange(bool bValue)
        {
            int bState = 0;
            bState = bValue == true ? 1 : 0;
            this.RunCommand(RemoteCommands.IRNAUT((ushort)bState));
        }

        public bool QueryAutoRange()
        {
                int nAuto = 0;
                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IRNAUT(0)), out nAuto);
                // The device reports 1 for on; any other value is stored as off.
                if (bResult == true && InstrumentSettings.currentRangeAuto != (nAuto == 1))
                {
                    InstrumentSettings.currentRangeAuto = nAuto == 1 ? true : false;
                }
                return bResult;

        }

        public void SetIVRange(int value)
        {
            this.RunCommand(RemoteCommands.IRANGE((ushort)value));
        }

        public bool QueryIVRange()
        {
                int nRange = 0;
                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IRANGE(0)), out nRange);
                if (bResult == true && InstrumentSettings.currentRangeIndex != (nRange - 1))
                {
                    InstrumentSettings.currentRangeIndex = nRange - 1;
                }
                return bResult;
        }

        /// <summary>
        /// Maps the feedback type to device mode numbers 0–3, with unknown types sending 0, and
        /// sends CEENAB(0) before changing the mode.
        /// </summary>
        public void SetECMode(eFeedbackType type)
        {
            int nType = 0;
            switch (type)
            {
                case eFeedbackType.ePotentiostatMode: nType = 0; break;
                case eFeedbackType.eGalvanostatMode: nType = 1;break;
                case eFeedbackType.eZRA:nType = 2;break;
                case eFeedbackType.eCalibrate:nType = 3;break;
                default: nType = 0;
                break;
            }
            this.RunCommand(RemoteCommands.CEENAB(0));
            this.RunCommand(RemoteCommands.ECMODE(nType));


        }

        public bool QueryECMode()
        {
                int val = 0;
                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.ECMODE(0)), out val);
                eFeedbackType type = (eFeedbackType)val;
                if (bResult == true && InstrumentSettings.ControlLoopSettings.feedbacktype != type)
                {
                    InstrumentSettings.ControlLoopSettings.feedbacktype = type;
                }
                return bResult;
        }

        public void SetBandwidth(int value)
        {
            this.RunCommand(RemoteCommands.CLBWTH(value));

        }

        public bool QueryBandwidth()
        {

                int value = 0;
                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CLBWTH(0)), out value);
                if (bResult == true && InstrumentSettings.ControlLoopSettings.controlLoopBandwidth != value)
                {
                    InstrumentSettings.ControlLoopSettings.controlLoopBandwidth = value;
                }
                return bResult;
        }

        public void SetCEL(bool bValue)
        {
            int bState = bValue == true ? 1 : 0;
            this.RunCommand(RemoteCommands.CELIMT(bState));
        }
        public bool QueryCEL()
        {
            int bState = 0;
            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CELIMT(0)), out bState);
            if (bResult == true && InstrumentSettings.ControlLoopSettings.ComplianceLimit != (bState == 1))
            {
                InstrumentSettings.ControlLoopSettings.ComplianceLimit = bState == 1 ? true : false;
            }
            return bResult;
        }

        public void SetCELVoltage(int value)
        {
            this.RunCommand(RemoteCommands.CELIMV(value));
        }
        public bool QueryCELVoltage()
        {
            int value = 0;

            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CELIMV(0)), out value);
            if (bResult == true && InstrumentSettings.ControlLoopSettings.ComplianceSetting != value)
            {
                InstrumentSettings.ControlLoopSettings.ComplianceSetting = value;
            }
            return bResult;
        }
        public void SetBiasRejection(bool bValue)
        {
            int bState = bValue == true ? 1 : 0;
            this.RunCommand(RemoteCommands.BRENAB(bState));
        }

        public bool QueryBiasRejection()
        {
            int value = 0;

                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.BRENAB(0)), out value);
                if (bResult == true && InstrumentSettings.ControlLoopSettings.BiasRejection != (value == 1))
                {
                    InstrumentSettings.ControlLoopSettings.BiasRejection = value == 1;
                }
                return bResult;
        }

        /// <summary>
        /// DCNTRL is cleared first. In each mode the control being turned off is cleared before the
        /// other is set, so the two are never on together; an unknown value leaves only the first
        /// reset applied.
        /// </summary>
        public void SetExternalInputMode(int value)
        {
            this.RunCommand(RemoteCommands.DCNTRL(0));  // reset these two commands
            if (value == (int)ControlLoopSettings.ExternalInputValue.Disabled)
            {
                this.RunCommand(RemoteCommands.ADDSCN(0));
                this.RunCommand(RemoteCommands.DCNTRL(0));
            }
            else if (value == (int)ControlLoopSettings.ExternalInputValue.AddToScan)
            {
                this.RunCommand(RemoteCommands.DCNTRL(0));
                this.RunCommand(RemoteCommands.ADDSCN(1));
            }
            else if (value == (int)ControlLoopSettings.ExternalInputValue.DirectControl)
            {
                this.RunCommand(RemoteCommands.ADDSCN(0));
                this.RunCommand(RemoteCommands.DCNTRL(1));
            }
        }

        public bool QueryExternalInputMode()
        {
            int valAux = 0;
            int valI = 0;

                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.ADDSCN(0)), out valAux);

                if (!bResult)
                {
                    return false;
                }
                bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.DCNTRL(0)), out valI);
                if (bResult)
                {
                    // first get the state of the front panel buttons
                    int nType = 0;
                    // Maps the two device flags to one mode; both flags on matches no case and
                    // stores 0.
                    if (valAux == 0 && valI == 0)
                    {
                        nType = (int)ControlLoopSettings.ExternalInputValue.Disabled;
                    }
                    else if (valAux == 1 && valI == 0)
                    {
                        nType = (int)ControlLoopSettings.ExternalInputValue.AddToScan;
                    }
                    else if (valAux == 0 && valI == 1)
                    {
                        nType = (int)ControlLoopSettings.ExternalInputValue.DirectControl;
                    }
                    if (InstrumentSettings.ControlLoopSettings.ExternalInputMode != nType)
                    {
                        InstrumentSettings.ControlLoopSettings.ExternalInputMode = nType;
                    }
                }
                return bResult;
        }


        public void SetIRCompensation(bool bValue)
        {
            int bState = bValue == true ? 1 : 0;
            this.RunCommand(RemoteCommands.IRENAB((ushort)bState));
        }
        public bool QueryIRCompensation()
        {
                int bState = 0;
                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IRENAB(0)), out bState);
                if (bResult == true && InstrumentSettings.IRCompensationSettings.Enabled != (bState == 1))
                {
                    InstrumentSettings.IRCompensationSettings.Enabled = bState == 1;
                }
                return bResult;

        }

        public void SetIRType(int value)
        {
            this.RunCommand(RemoteCommands.IRTYPE((ushort)value));
        }

        public bool QueryIRType()
        {

                int value = 0;
                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.IRTYPE(0)), out value);
                if (bResult == true && InstrumentSettings.IRCompensationSettings.IRType != value)
                {
                    InstrumentSettings.IRCompensationSettings.IRType = value;
                }
                return bResult;
        }
        public void SetPFBack(double dValue)
        {
            this.RunCommand(RemoteCommands.PFBACK(dValue));

        }

        public bool QueryPFBack()
        {

            float dValue = 0;
            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.PFBACK(0.0)), out dValue);
            if (bResult == true && InstrumentSettings.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback != dValue)
            {
                InstrumentSettings.IRCompensationSettings.PositiveFeedbackSettings.PositiveFeedback = dValue;
            }
            return bResult;
        }

        public void SetCIPeriod(float value)
        {
            this.RunCommand(RemoteCommands.CIPERD(value));
        }

        public bool QueryCIPeriod()
        {


                float val = 0;

                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CIPERD(0.0f)), out val);
                if (bResult == true && InstrumentSettings.IRCompensationSettings.CISettings.CiPeriod != val)
                {
                    InstrumentSettings.IRCompensationSettings.CISettings.CiPeriod = (int)val;
                }
                return bResult;
        }

        public void SetCIOpenTime(int value)
        {
            this.RunCommand(RemoteCommands.CIOPEN(value));
        }

        public bool QueryCIOpenTime()
        {


                int value = 0;

                bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CIOPEN(0)), out value);
                if (bResult == true && InstrumentSettings.IRCompensationSettings.CISettings.CiOpenTime != value)
                {
                    InstrumentSettings.IRCompensationSettings.CISettings.CiOpenTime = value;
                }
                return bResult;
        }
        public void SetCIOpenDelay(int value)
        {
            this.RunCommand(RemoteCommands.CIDLAY(0, value));

        }
        public bool QueryCIOpenDelay()
        {
            // The CIDLAY query is built without an argument and the selector is appended: 0 here
            // for the open delay, 1 for the closed delay below.
            int value = 0;
            // 0 is nondelay on functions
            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CIDLAY(0, 0), "") + " 0 \r\n", out value);
            if (bResult == true && InstrumentSettings.IRCompensationSettings.CISettings.CIOpenDelay != value)
            {
                InstrumentSettings.IRCompensationSettings.CISettings.CIOpenDelay = value;
            }
            return bResult;
        }

        public void SetCIClosedDelay(int value)
        {
            this.RunCommand(RemoteCommands.CIDLAY(1, value));
        }

        public bool QueryCIClosedDelay()
        {
            int value = 0;
            // 1 is delay off functions
            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CIDLAY(0, 0), "") + " 1\r\n", out value);
            if (bResult == true && InstrumentSettings.IRCompensationSettings.CISettings.CIClosedDelay != value)
            {
                InstrumentSettings.IRCompensationSettings.CISettings.CIClosedDelay = value;
            }
            return bResult;
        }
        public void SetCICorr(int value)
        {
            this.RunCommand(RemoteCommands.CICORR(value));
        }

        public bool QueryCICorr()
        {
            int value = 0;

            bool bResult = HelperQueryState(RemoteCommands.MakeQuery(RemoteCommands.CICORR(0)), out value);
            if (bResult == true && InstrumentSettings.IRCompensationSettings.CISettings.CICorrection != value)
            {
                InstrumentSettings.IRCompensationSettings.CISettings.CICorrection = value;
            }
            return bResult;
        }
        /// <summary>
        /// getDataPoints reads this flag on every frame to choose time-based run ends instead of
        /// generator-based ones.
        /// </summary>
        public void EnableTimeToAcqureOption(bool bEnable)
        {
            _bEnableAcquireDataOption = bEnable;
        }
        #endregion

        #region Cal Data
        #region interface functions
        // local calibration interface functions

        private bool Aborted(System.ComponentModel.BackgroundWorker worker)
        {
            return worker.CancellationPending;
        }
		/// <summary>
		/// Fills both tables from the device for ranges 1–10 and coefficients 0–2, magnitude before
		/// phase, checking for cancellation between queries. A cancel returns false and leaves the
		/// tables partly updated. A failed query stores 0 for that coefficient, and only an
		/// exception returns false otherwise.
		/// </summary>
		public bool ReadCalValues(System.ComponentModel.BackgroundWorker worker)
		{
			bool bSuccess = true;
			ComLink m_ActiveLink = this.ActiveLink;

			try
			{
                {

                    double dPotOffset, dPotGain, dPotGrounded;
                    double dCurrOffset, dCurrGain, dCurrGrounded;

                    for (int i = 0; i < RangesNumber; i++)
					{
                        if (Aborted(worker)) return false;
                        QueryCalValue(eCalType.Magnitude, i + 1, 0, out dPotOffset);
                        if (Aborted(worker)) return false;
                        QueryCalValue(eCalType.Magnitude, i + 1, 1, out dPotGain);

                        if (Aborted(worker)) return false;
                        QueryCalValue(eCalType.Magnitude, i + 1, 2, out dPotGrounded);
                        if (Aborted(worker)) return false;
                        MagCal[i].C0 = dPotOffset;
                        MagCal[i].C1 = dPotGain;

						MagCal[i].C2 = dPotGrounded;

                        
                        QueryCalValue(eCalType.Phase, i + 1, 0, out dPotOffset);
                        if (Aborted(worker)) return false;
                        QueryCalValue(eCalType.Phase, i + 1, 1, out dPotGain);
                        if (Aborted(worker)) return false;

                        QueryCalValue(eCalType.Phase, i + 1, 2, out dPotGrounded);
                        if (Aborted(worker)) return false;
                        PhaseCal[i].C0 = dPotOffset;
                        PhaseCal[i].C1 = dPotGain;
                        PhaseCal[i].C2 = dPotGrounded;
					}
				}
			}
			catch(Exception)
			{
				bSuccess = false;
			}
            return bSuccess;
        }
        /// <summary>
        /// Range numbers are 1-based, so range 1 reads index 0. A range outside 1–10 throws, and a
        /// coefficient other than 0–2 returns 0.
        /// </summary>
        public double GetCalValueFromTable(ECInstrument.eCalType calType, int nCurrentRange, int nCoef)
        {
            CalibrationInfo calInfo = null;
            if (calType == eCalType.Magnitude)
            {
                calInfo = MagCal[nCurrentRange -1];
            }
            else
            {
                calInfo = PhaseCal[nCurrentRange - 1]; 
            }

            if (nCoef == 0)
            {
                return calInfo.C0;
            }
            else if (nCoef == 1)
            {
                return calInfo.C1;
            }
            else if (nCoef == 2)
            {
                return calInfo.C2;
            }

            return 0;
        }
        /// <summary>
        /// Same indexing as GetCalValueFromTable; a coefficient other than 0–2 changes nothing.
        /// </summary>
        public void SetCalValueToTable(ECInstrument.eCalType calType, int nCurrentRange, int nCoef, double val)
        {
            CalibrationInfo calInfo;
            if (calType == eCalType.Magnitude)
            {
                calInfo = MagCal[nCurrentRange - 1];
            }
            else
            {
                calInfo = PhaseCal[nCurrentRange - 1];
            }
            if (nCoef == 0)
            {
                calInfo.C0 = val;
            }
            else if (nCoef == 1)
            {
                calInfo.C1 = val;
            }
            else if (nCoef == 2)
            {
                calInfo.C2 = val;
            }
        }

        /// <summary>
        /// Sends MAGCAL? or PHZCAL? with the range and coefficient and parses the reply as a
        /// double. A failed query or a reply that does not parse returns false with dVal 0, and
        /// with bErrorQuery it also reads the device error.
        /// </summary>
        public bool QueryCalValue(ECInstrument.eCalType calType, int nCurrentRange, int nCoef, out double dVal, bool bErrorQuery = false)
        {
            string cmdString = string.Empty;
            string szReading = string.Empty;
            dVal = 0;
            if (calType == ECInstrument.eCalType.Magnitude)
            {
                cmdString = "MAGCAL?";
            }
            else if (calType == ECInstrument.eCalType.Phase)
            {
                cmdString = "PHZCAL?";
            }

            bool bSucceeded = QueryCommand(
                cmdString + " " +
                nCurrentRange.ToString() + " " +
                nCoef.ToString() + " " +
                "\r\n", ref szReading);
			try
			{
				dVal = Convert.ToDouble(szReading);
			}
			catch(Exception)
			{
				bSucceeded = false;
			}
            if (bErrorQuery == true && bSucceeded == false)
                this.QueryError();

            return bSucceeded;
        }

        public bool SetCalValue(ECInstrument.eCalType calType, int nCurrentRange, int nCoef, double dVal)
        {
            string cmdString = string.Empty;
            string szReading = string.Empty;
            if (calType == ECInstrument.eCalType.Magnitude)
            {
                cmdString = "$MGCAL";
            }
            else if (calType == ECInstrument.eCalType.Phase)
            {
                cmdString = "$PZCAL";
            }
			// Builds the format 0.000000e+00, six decimals in scientific notation; e.g. 0.0012345
			// is sent as 1.234500e-03.
			int digits = 6;
			string format = "0.";
			for (int i = 0; i < digits; ++i)
			{
				format = format + '0';
			}
			format = format + "e+00";
            bool bSucceeded = RunCommand(cmdString + " " +
                                        nCurrentRange.ToString() + " " +
                                        nCoef.ToString() + " " +
                                        dVal.ToString(format) + RemoteCommands.TERMINATOR);
            // The local table changes only if the device accepted the command.
            if (bSucceeded == true)
            {
                SetCalValueToTable(calType, nCurrentRange, nCoef, dVal);

            }

            return bSucceeded;
        }


        /// <summary>
        /// Sends the device's save-calibration command, with the usual error query.
        /// </summary>
        public bool SaveCal()
        {
            return RunCommand("$CALSV " + RemoteCommands.TERMINATOR);
        }
        #endregion
        #endregion
        #endregion

    }
}
