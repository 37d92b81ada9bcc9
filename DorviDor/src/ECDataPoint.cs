/*
 * Holds one sampled reading of an electrochemical measurement: time, current, voltage, three
 * auxiliary channels, a signal called SAux, an RTD reading and a StateObservable of status bits,
 * each exposed as a plain get/set property. Clone copies every numeric field and makes its own
 * copy of the state through that object's Clone. getObservable maps an ObservableType to the
 * matching getter. In this class only Time yields a value; the current, voltage, RTD, temperature
 * and type-list getters return null and are virtual so derived point types can override them.
 */
using System;
using System.Collections.Generic;
using NORRELIXInstrumentPool;
using ECUtilLib;


namespace DorviDor
{
    [Serializable]
    public class ECDataPoint : LabDataPoint
    {
        //Combine Time Current and voltage into an object 
        #region private members

        // All units are based on mA and mV
        // current unit is mA
        // voltage unit is mV
        private double _time = 0;
        private double _current = 0;
        private double _voltage = 0;
        private double _saux = 0;
        private double _aux1 = 0;
        private double _aux2 = 0;
        private double _aux3 = 0;
        private double _rtd = 0;
        /// <summary>
        /// _state has no default and stays null until State is set. Clone, GetEdgeMarker and
        /// GetPulseGeneratorStatus all call through it, so a point must have its state assigned
        /// before any of them is used.
        /// </summary>
        private StateObservable _state;

        #endregion

        #region public properties

        /// <summary>
        /// Time in msec
        /// </summary>
        public override double Time
        {
            get { return _time; }
            set { _time = value; }
        }
        /// <summary>
        /// Measured current
        /// </summary>
        public double Current
        {
            get { return _current; }
            set { _current = value; }
        }
        /// <summary>
        /// Measured Cell Potential On WE
        /// 
        /// </summary>
        public double Voltage
        {
            get { return _voltage; }
            set { _voltage = value; }
        }
        /// <summary>
        /// verror signal
        /// </summary>
        public double SAux
        {
            get { return _saux; }
            set { _saux = value; }
        }
        /// <summary>
        /// aux1 voltage ~cell
        /// </summary>
        public double Aux1
        {
            get { return _aux1; }
            set { _aux1 = value; }
        }
        /// <summary>
        /// Aux2 voltage
        /// </summary>
        public double Aux2
        {
            get { return _aux2; }
            set { _aux2 = value; }
        }
        /// <summary>
        /// Measured Cell Potential On CE
        /// </summary>
        public double Aux3
        {
            get { return _aux3; }
            set { _aux3 = value; }
        }
        /// <summary>
        /// RTD value
        /// </summary>
        public double RTD
        {
            get { return _rtd; }
            set { _rtd = value; }
        }
        /// <summary>
        /// state of the status bits
        /// </summary>
        public StateObservable State
        {
            get
            {
                return _state;
            }
            set { _state = value; }
        }


        #endregion
        #region ICloneable interface
        /// <summary>
        /// Numeric fields are plain value copies, while the state object is cloned, so the copy
        /// does not hold this point's state object.
        /// </summary>
        public Object Clone()
        {
            ECDataPoint ecp = new ECDataPoint();
            ecp._aux1 = _aux1; ecp._aux2 = _aux2; ecp._aux3 = _aux3;
            ecp._current = _current; ecp._rtd = _rtd; ecp._saux = _saux;
            ecp._state = (StateObservable)_state.Clone();
            ecp._time = _time;
            ecp._voltage = _voltage;
            return ecp;
        }
        #endregion

        #region public functions

        virtual public ECDataType getECType()
        {
            // Derived point types can override this to report a different data layout; this class
            // reports the full time, current, voltage, RTD and state combination.
            return ECDataType.TIME_CURRENT_VOLTAGE_RTD_STATE;
        }

        virtual public List<ObservableType> getObservableTypeList()
        {
            // Returns null rather than an empty list, so callers must test for null before
            // iterating.
            return null;
        }

        public LabObservable getObservable(ObservableType type)
        {
            switch (type)
            {
                case ObservableType.Current:
                    return getCurrent();
                case ObservableType.Voltage:
                    return getVoltage();
                case ObservableType.Temperature:
                    return getTemperature();
                case ObservableType.Time:
                    return getTime();
                default:
                    // Any type outside these four yields null, and getRTD is not reached through
                    // this switch.
                    return null;
            }

        }

        virtual public LabObservable getTime()
        {
            // Time is stored in milliseconds, so it is wrapped as msec; a Time of 1500 becomes a
            // 1500 msec observable.
            return new TimeObservable(this.Time, TimeUnits.msec);
        }

        virtual public LabObservable getCurrent()
        {
            return null;
        }

        virtual public LabObservable getVoltage()
        {
            return null;
        }

        virtual public LabObservable getRTD()
        {
            return null;
        }

        virtual public LabObservable getTemperature()
        {
            return null;
        }

        public bool GetEdgeMarker()
        {
            // Both status queries delegate to the state bits, so State must be non-null.
            return State.GetEdgeMarker();
        }

        public bool GetPulseGeneratorStatus()
        {
            return State.GetPulseGeneratorStatus();
        }
        #endregion

    }
}
