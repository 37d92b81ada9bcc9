/*
 * A serializable step titled "AC Impedence"; its deserialization constructor only forwards to the
 * base.
 */
using System;
using System.Runtime.Serialization;

namespace DorviDor
{
    [Serializable]
    public class ECImpedence : ECAtomicStep
    {
        public ECImpedence()
            : base(true)
        {
            _title = "AC Impedence";
        }

        public ECImpedence(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
