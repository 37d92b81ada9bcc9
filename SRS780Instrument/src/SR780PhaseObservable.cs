/*
 * Phase observable for SR780 sweeps. Updating it from an SR780DataPoint copies the point's Phase,
 * which the sweep computes in degrees, and sets the unit to Degrees. Other point kinds change
 * nothing.
 */
using System;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable]
    public class SR780PhaseObservable : PhaseObservable
    {
        public SR780PhaseObservable(string _tag, double _value, AngleUnits _unit) :
            base(_tag, _value, _unit) { }

        public SR780PhaseObservable(double _value, AngleUnits _unit) :
            base(_value, _unit) { }


        public override void UpdateValue(LabDataPoint point)
        {
            SR780DataPoint aPoint = point as SR780DataPoint;
            if (aPoint != null)
            {
                _value = aPoint.Phase;
                Unit = AngleUnits.Degrees;
            }
        }
    }
}
