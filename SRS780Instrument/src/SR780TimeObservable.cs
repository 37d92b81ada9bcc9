/*
 * Time observable for SR780 sweeps. An SR780DataPoint supplies its Time, the microseconds since
 * the sweep started, and the unit becomes usec. Any other kind of point leaves value and unit
 * unchanged.
 */
using System;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable]
    public class SR780TimeObservable : TimeObservable
    {
        public SR780TimeObservable(string _tag, double _value, TimeUnits _unit) :
            base(_tag, _value, _unit) { }

        public SR780TimeObservable(double _value, TimeUnits _unit) :
            base(_value, _unit) { }

        public override void UpdateValue(LabDataPoint point)
        {
            SR780DataPoint aPoint = point as SR780DataPoint;
            if (aPoint != null)
            {

                _value = aPoint.Time;
                Unit = TimeUnits.usec;
            }
        }
    }
}
