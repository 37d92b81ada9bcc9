/*
 * Holds an impedance pushed in as a plain double; UpdateValue stores it unchanged and labels it in
 * ohms without using its units argument, so callers must pass ohms.
 */
using System;
using NORRELIXInstrumentPool;

[Serializable()]
public class ECZObservable : ResistanceObservable, ICloneable
{
    #region ICloneable Members

    public ECZObservable(String _tag, double _value, ResistanceUnits _unit) : base(_tag,  _value,  _unit) { }
    public ECZObservable(double _value, ResistanceUnits _unit) : base(_value, _unit) { }

    public override void UpdateValue(double value, LabUnits units)
    {
        this._value = value;
        base.Unit = (LabUnits)ResistanceUnits.Ohm;
    }

    #endregion
}
