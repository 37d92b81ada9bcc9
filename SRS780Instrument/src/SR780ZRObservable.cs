/*
 * Resistance observable for the ZR component, the first field of each instrument reading. Updating
 * from an SR780DataPoint copies its ZR and sets the unit to Ohm. Other point kinds change nothing.
 */
using System;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable]
    public class SR780ZRObservable : ResistanceObservable
    {
        public SR780ZRObservable(string _tag, double _value, ResistanceUnits _unit) :
            base(_tag, _value, _unit) { }

        public SR780ZRObservable(double _value, ResistanceUnits _unit) :
            base(_value, _unit) { }


        public override void UpdateValue(LabDataPoint point)
        {
            SR780DataPoint aPoint = point as SR780DataPoint;
            if (aPoint != null)
            {
                _value = aPoint.ZR;
                Unit = ResistanceUnits.Ohm;
            }
        }
    }
}
