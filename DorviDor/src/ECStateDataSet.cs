/*
 * Builds one state observable from a value, stamped with the given units and tag, for the lab data
 * set framework.
 */
using System;

namespace DorviDor
{
    [Serializable]
    public class ECStateDataSet : NORRELIXInstrumentPool.LabDataSet
    {
        public override NORRELIXInstrumentPool.LabObservable MakeObservable(string tag, NORRELIXInstrumentPool.LabUnits units, Type obType, object value)
        {
            NORRELIXInstrumentPool.LabObservable ob = null;
            // Any other units yield null, and the value must be a boxed uint or the unboxing cast
            // throws.
            if (units is NORRELIXInstrumentPool.NumericalUnits)
            {
                // init first before set value
                ob = new StateObservable((uint)value);
                ob.Unit = units;
                ob.Tag = tag;

            }
            return ob;
        }        
    }
}
