/*
 * Wraps an unsigned state word of TTL and overload flags as an observable whose value is read as
 * raw bits rather than a unit-converted number.
 */
using System;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    class ECTTLStateObservable : GenericUInt32Observable
    {
        private const uint ttlIn = 0x1;
        private const uint ttlOut = 0x2;
        private const uint voltageOverload = 0x4;
        private const uint currentOverload = 0x8;
        public ECTTLStateObservable(string tag, uint uState, NumericalUnits unit)
            : base(tag, uState, unit)
        {
        }
        #region ICloneable Members

        public override object Clone()
        {
            // The copy keeps the tag, state word and unit.
            return new ECTTLStateObservable(Tag, _value, (NumericalUnits)Unit);
        }
        #endregion

        /// <summary>
        /// The requested units are ignored, and the state word is returned as a plain number.
        /// </summary>
        public override double getValue(LabUnits _units)
        {
            return (uint)Value;
        }

        public uint GetState()
        {
            return _value;
        }
    }
}
