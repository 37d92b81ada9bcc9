/*
 * Holds a phase angle pushed in as a plain double; UpdateValue stores it unchanged and labels it
 * in degrees without using its units argument, so callers must pass degrees.
 */
using System;
using NORRELIXInstrumentPool;

[Serializable()]
public class ECPhaseObservable : PhaseObservable, ICloneable
{
    #region ICloneable Members

    public ECPhaseObservable(String _tag, double _value, AngleUnits _unit) : base(_tag,  _value,  _unit) { }
    public ECPhaseObservable(double _value, AngleUnits _unit) : base(_value, _unit) { }

    public override void UpdateValue(double value, LabUnits units)
    {
        this._value = value;
        base.Unit = (LabUnits)AngleUnits.Degrees;
    }
    #endregion
}
