/*
 * Describes one SR780 observable and produces its values for sweep points. Processing builds a
 * fresh observable from the tag, or from the observable type when the tag is not special. It fills
 * that observable from the point and keeps it with a microsecond time stamp. Value then answers
 * from this cache when the point's time matches, and otherwise refreshes it through the parent
 * step.
 */
using System;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable]
    class SR780LabObservableInfo : NORRELIXInstrumentPool.ObservableInfo
    {
        public SR780LabObservableInfo
            (ObservableState activeState, string tag,
            ObservableType type, LabUnits units, Type storageType,
            AxisType aType, ObservableInfoType obsInfoType,
            string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport) { }

        /// <summary>
        /// Deserialization constructor. All state comes back through the base class, and
        /// GetObjectData likewise writes only base data.
        /// </summary>
        protected SR780LabObservableInfo(System.Runtime.Serialization.SerializationInfo info,
                 System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }

        public SR780LabObservableInfo()
            : base() { }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                                   System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Tags take precedence over types: F, ZI, ZR, Z and T map to the SR780 observables that
        /// read the matching SR780DataPoint field. Only other tags fall through to the type checks.
        /// The LabUnits value is cast straight to the unit enum of the chosen observable, so it
        /// must hold a value of that enum. With neither a listed tag nor one of the five listed
        /// types, the result is null.
        /// </summary>
        protected LabObservable MakeSR780Observable(string tag, ObservableType obsType, LabUnits units)
        {
            if (tag == ObservableTag.F)
            {
                return new SR780FrequencyObservable(tag, 0.0, (FrequencyUnits)units);
            }
            else if (tag == ObservableTag.ZI)
            {
                return new SR780ZIObservable(tag, 0.0, (ResistanceUnits)units);
            }
            else if (tag == ObservableTag.ZR)
            {
                return new SR780ZRObservable(tag, 0.0, (ResistanceUnits)units);
            }
            else if (tag == ObservableTag.Z)
            {
                return new SR780ZObservable(tag, 0.0, (ResistanceUnits)units);
            }
            else if (tag == ObservableTag.T)
            {
                return new SR780TimeObservable(tag, 0.0, (TimeUnits)units);
            }
           
            // Of the type fallbacks only Phase gets an SR780 observable. Voltage, current,
            // frequency and resistance use the generic library types, which are filled by their
            // own UpdateValue.
            if (obsType == ObservableType.Phase)
            {
                return new SR780PhaseObservable(tag, 0.0, (AngleUnits)units);
            }
            else if (obsType == ObservableType.Voltage)
            {
                return new VoltageObservable(tag, 0.0, (VoltageUnits)units);
            }
            else if (obsType == ObservableType.Current)
            {
                return new CurrentObservable(tag, 0.0, (CurrentUnits)units);
            }
            else if (obsType == ObservableType.Frequency)
            {
                return new FrequencyObservable(tag, 0.0, (FrequencyUnits)units);
            }
            else if (obsType == ObservableType.Resistance)
            {
                return new ResistanceObservable(tag, 0.0, (ResistanceUnits)units);
            }
            return null;
        }

        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            // A type with no case has no observable, and null is returned for it.
            LabObservable obs = MakeSR780Observable(Tag, Type, Units);
            if (obs == null)
                return null;
            obs.UpdateValue(point);
            // The stamp is the point's own Time in usec, which is what Value compares against to
            // recognise the same point.
            TimeObservable tm = new TimeObservable(point.Time, TimeUnits.usec);
            Observable = obs;
            TimeStamp = tm;
            return obs;
        }

        /// <summary>
        /// After Processing a point with Time 5000, a later call with Time 5000 returns the cached
        /// value in this.Units. For Time 6000 the value is refreshed through the parent step.
        /// Without an IStep parent, or before any Processing, the result is 0.0.
        /// </summary>
        public override double Value(LabDataPoint point)
        {
            if (Observable != null)
            {
                if (TimeStamp.Value == point.Time)
                {
                    return Observable.getValue(this.Units);
                }
                else
                {
                    if (ParentAction is IStep)
                    {
                        // The stamp is moved before the step is asked for the value, and the value
                        // is kept in a copy of the observable (the old one may sit in a reported
                        // blob), so a repeat request for the same time hits the cache.
                        TimeStamp.Value = point.Time;
                        Observable = (LabObservable)Observable.Clone();
                        Observable.UpdateValue(((IStep)ParentAction).GetObservableValue(this), Units);
                        return Observable.getValue(this.Units);
                    }
                    else
                    {
                        return 0.0;
                    }
                }
            }
            return 0.0;
        }
    }
}
