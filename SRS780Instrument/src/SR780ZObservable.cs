/*
 * Resistance observable for the magnitude Z, which the sweep computes as sqrt(ZR² + ZI²). Updating
 * from an SR780DataPoint copies that value and sets the unit to Ohm. Other point kinds change
 * nothing.
 */
using System;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable]
    public class SR780ZObservable : ResistanceObservable
    {
        public SR780ZObservable(string _tag, double _value, ResistanceUnits _unit) :
            base(_tag, _value, _unit) { }

        public SR780ZObservable(double _value, ResistanceUnits _unit) :
            base(_value, _unit) { }


        public override void UpdateValue(LabDataPoint point)
        {
            SR780DataPoint aPoint = point as SR780DataPoint;
            if (aPoint != null)
            {
                _value = aPoint.Z;
                Unit = ResistanceUnits.Ohm;
            }
        }
    }
}
