/*
 * Frequency observable for SR780 sweeps. Updating it from an SR780DataPoint copies the point's
 * Frequency into the value and sets the unit to Hz. Any other kind of point leaves both unchanged.
 */
using System;

using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable]
    public class SR780FrequencyObservable : FrequencyObservable
    {
        public SR780FrequencyObservable(string _tag, double _value, FrequencyUnits _unit) :
            base(_tag, _value, _unit) { }

        public SR780FrequencyObservable(double _value, FrequencyUnits _unit) :
            base(_value, _unit) { }


        public override void UpdateValue(LabDataPoint point)
        {
            SR780DataPoint aPoint = point as SR780DataPoint;
            if (aPoint != null)
            {
                _value = aPoint.Frequency;
                Unit = FrequencyUnits.Hz;
            }
        }
    }
}
