/*
 * An experiment control that programs the first EC instrument it finds with a sampling interval
 * and an averaging count, then calls ECControl's Run and zeroes an elapsed-time counter. The
 * averaging count is held as a power of two from 1 to 256 and sent to the instrument as its base-2
 * exponent. Sampling rate and averaging survive serialization. The elapsed time does not, and is
 * recreated at 0 ms when first needed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NORRELIXInstrumentPool;
using System.ComponentModel;
using System.Runtime.Serialization;
using ECUtilLib;

namespace DorviDor
{
    /// <summary>
    /// A common custom method for EC Instrument
    /// </summary>
    [Serializable]
    public class ECCustomExpt : ECControl
    {
        /// <summary>
        /// Not serialized; created on demand by Run or the ElapsedTime getter.
        /// </summary>
        protected TimeObservable _elapsedTime;
        protected TimeObservable _samplingRate = new TimeObservable(100, TimeUnits.msec);
        protected int _average = 1;

        public ECCustomExpt()
        {
            _title = "Multiple Instrument Experiment";
        }

        protected ECCustomExpt(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Each key has its own try, so a stream lacking one value still restores the other.
            // Missing values fall back to 100 ms and 1.
            try
            {
                _samplingRate = (TimeObservable)info.GetValue("rate", typeof(TimeObservable));
            }
            catch (SerializationException)
            {
                _samplingRate = new TimeObservable(100, TimeUnits.msec);   // default 100 ms
            }
            try
            {
                _average = info.GetInt32("average");
            }
            catch (SerializationException)
            {
                _average = 1;
            }
        }

        #region ISerializable Members

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("rate", _samplingRate);
            info.AddValue("average", _average);
        }
        #endregion

        public override string ToString()
        {
            return "ECExpt";
        }

        #region God control methods

        protected override void Run(System.Collections.Generic.List<LabInstrument> instrumentList, LabControl parent, System.ComponentModel.BackgroundWorker worker)
        {
            // Returns without sending a command or calling base.Run when the list is null, holds
            // no ECInstrument, or the instrument has no active link.
            if (instrumentList == null)
            {
                return;
            }

            // search for EC instrument
            ECInstrument instrument = null;
            // Only the first ECInstrument in list order is configured; any later ones are left
            // untouched here.
            foreach (ILabInstrument lab in instrumentList)
            {
                if (lab is ECInstrument)
                {
                    instrument = (ECInstrument)lab;
                    break;
                }
            }
            if (instrument == null) return;

            // get active port
            ComLink link = instrument.ActiveLink;
            if (link == null)
            {
                return;
            }
            string command;
            StringBuilder sb = new StringBuilder();
            // The interval goes out in microseconds and the averaging as an exponent. For example,
            // 100 ms and 64 averages are sent as 100000 and 6.
            command = RemoteCommands.SMPPAR(_samplingRate.getValue(TimeUnits.usec),
                DataAverageInExponent(_average));
            link.Write(command, true);

            // The sampling parameters are written before base.Run starts, and the elapsed time is
            // reset only after it returns.
            base.Run(instrumentList, parent, worker);

            if (_elapsedTime == null)
            {
                _elapsedTime = new TimeObservable(0, TimeUnits.msec);
            }
            _elapsedTime.Value = 0; //Sets elapsed time observable
        }
        #endregion

        #region Properties

        [Description("The title of the experiment"), Category("General")]
        public override string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                UpdateParentControl(this);
            }
        }

        [Description("The number of data averaging in this step. Must be a power-of-two interger in the range of 1 to 256."),
        Category("EC Parameters")]
        public int Average
        {
            get
            {
                return _average;
            }
            set
            {
                // Values are clamped to 1..256, then rounded down to the highest power of two not
                // above them. For 100 the top bit is at i = 6 (100 >> 6 = 1, 100 >> 7 = 0), giving
                // 64. A value of 3 gives 2, and 1 matches no i and stays 1.
                if (value < 1)
                {
                    value = 1;
                }
                else if (value > 256)
                {
                    value = 256;
                }
                // test if value is the power of two
                for (int i = 1; i <= 8; ++i)
                {
                    if (((value >> i) != 0) && ((value >> (i + 1)) == 0))
                    {
                        value = (1 << i);
                        break;
                    }
                }

                _average = value;
            }
        }

        [Category("EC Parameters"), Description("The time interval in which a data point will be read.")]
        public TimeObservable SampleRate
        {
            get
            {
                return _samplingRate;
            }
            set
            {
                // A rate that DoubleEqual treats as 0 ms is silently dropped and the previous rate
                // stays.
                if (ECUtilLib.Utils.DoubleEqual(value.getValue(TimeUnits.msec), 0) == false)
                {
                    _samplingRate = value;
                }
            }
        }


        [Browsable(false)]
        public TimeObservable ElapsedTime
        {
            get
            {
                if (_elapsedTime == null)
                {
                    _elapsedTime = new TimeObservable(0, TimeUnits.msec);
                }
                return _elapsedTime;
            }
            set
            {
                _elapsedTime = value;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns the index of the highest set bit, which for the powers of two kept by Average is
        /// the exact exponent (1 gives 0, 256 gives 8). Values outside 1..256 throw
        /// ArgumentException.
        /// </summary>
        private int DataAverageInExponent(int value)
        {
            if ((value < 1) || (value > 256))
            {
                throw new ArgumentException();
            }
            for (int i = 0; i <= 8; ++i)
            {
                if (((value >> i) != 0) && ((value >> (i + 1)) == 0))
                {
                    return i;
                }
            }
            return 0;
        }
        #endregion
    }

}
