/*
 * Gives observable infos their electrochemical base: each data point becomes a typed observable,
 * and its value is cached against the point's time. Processing builds the observable through the
 * MakeECObservable factory, fills it from the point and records the time. Value reads that cache
 * while the time matches, and otherwise asks the parent step. Subclasses override Processing to
 * compute other values or to produce nothing per point; the state info reuses it unchanged.
 */
using System;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
namespace DorviDor {
    [Serializable()]
    public class ECObservableInfo : ObservableInfo {
        #region ObservableInfo Constructors
        public ECObservableInfo(ObservableState activeState, string tag, ObservableType type , LabUnits units,  Type storageType, AxisType aType = AxisType.None, ObservableInfoType obsInfoType = ObservableInfoType.Measured,  string description = "" , bool bVisible = true , bool bExport = true)
        : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)  {
        }
        protected ECObservableInfo(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
        public ECObservableInfo() : base() {
        }
        #endregion ObservableInfo Constructors

        /// <summary>
        /// Yields 0.0 before any observable has been processed, and also when the time differs and
        /// the parent action is not an IStep. For a new time, the stamp moves to that time before
        /// the step is asked. A later call with that same time then takes the cached branch and
        /// reads the stored observable, not the step.
        /// </summary>
        public override double Value( LabDataPoint point )         {
            if ( this.Observable != null )             {
                if ( this.TimeStamp.Value == point.Time )
                    return this.Observable.getValue(Units);
                else if (( this.ParentAction is IStep ) ) {
                    TimeStamp.Value = point.Time;
                    return (this.ParentAction as IStep).GetObservableValue(this);
                }
                else
                    return 0.0;
            }
            else
                return 0.0;
        }
        #region Serializable
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
        #endregion Serializable
        /// <summary>
        /// Named tags are matched first, so a tag such as E yields a voltage observable whatever
        /// obsType says; only an unnamed tag falls through to the type checks. Each branch starts
        /// the value at 0.0 and casts units to the unit type its observable takes.
        /// </summary>
        protected LabObservable MakeECObservable(string tag, ObservableType obsType, LabUnits units) {

            if (tag == ObservableTag.E) {
                return new ECVoltageObservable(tag, 0.0, (VoltageUnits)units);
            }
            else if (tag == ObservableTag.I ) {
                return new ECCurrentObservable(tag, 0.0, (CurrentUnits)units);
            }
            else if (tag == ObservableTag.T) {
                return new ECTimeObservable(tag, 0.0, (TimeUnits)units);
            }
            else if (tag == ObservableTag.TEMP) {
                return new ECTemperatureObservable(tag, 0.0, (TemperatureUnits)units);
            }
            else if (tag == ObservableTag.S_AUX)
            {
                return new ECSAUXObservable(tag, 0.0, (VoltageUnits)units);
            }
            else if (tag == ObservableTag.AUX1) {
                return new ECAUX1Observable(tag, 0.0, (VoltageUnits)units);
            }
            else if (tag == ObservableTag.AUX2)
            {
                return new ECAUX2Observable(tag, 0.0, (VoltageUnits)units);
            }
            else if (tag == ObservableTag.AUX3) {
                return new ECAUX3Observable(tag, 0.0, (VoltageUnits)units);
            }
            else if (tag == ObservableTag.State ) {
                return new ECStateObservable(tag);
            }
            else if (obsType == ObservableType.Voltage  ) {
                return new VoltageObservable(tag, 0.0, (VoltageUnits)units);
            }
            else if (obsType == ObservableType.Current ) {
                return new CurrentObservable(tag, 0.0, (CurrentUnits)units);
            }
            else if (obsType == ObservableType.Frequency ) {
                return new FrequencyObservable(tag, 0.0, (FrequencyUnits)units);
            }
            else if (obsType == ObservableType.Resistance ) {
                return new ResistanceObservable(tag, 0.0, (ResistanceUnits)units);
            }
            else if (obsType == ObservableType.Phase ) {
                return new PhaseObservable(tag, 0.0, (AngleUnits)units);
            }
            // Returned when the tag matches none of the named tags and the type is not Voltage,
            // Current, Frequency, Resistance or Phase; Processing then gives no observable.
            return null;
        }
        /// <summary>
        /// Creates a fresh observable for this point and stores it with its time, in microseconds.
        /// Value then serves the cached result for the same time. An info the factory makes no
        /// observable for gives null, as the infos that produce nothing per point do.
        /// </summary>
        public override LabObservable Processing(LabAction action, LabDataPoint point) {
            // When the factory gives null, neither the observable nor the time is replaced, so
            // Value keeps working from the previous pair.
            LabObservable lecObs = MakeECObservable(Tag, Type, Units);
            if (lecObs == null)
                return null;
            lecObs.UpdateValue(point);
            LabObservable timeObs = new TimeObservable(point.Time, TimeUnits.usec);
            // Observable and TimeStamp are set together after the update, so Value pairs the
            // cached observable with the time it was filled for.
            Observable = lecObs;
            TimeStamp = timeObs;
            return lecObs;
        }        
    }
}
