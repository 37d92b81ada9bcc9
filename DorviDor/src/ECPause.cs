/*
 * A pause step built on ECAtomicStep, with true passed to the base constructor and the title
 * "Pause". Its SettleTime passes reads and writes straight to the base but is hidden from the
 * property grid.
 */
using System;

using System.ComponentModel;

using NORRELIXInstrumentPool;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace DorviDor
{
    [Serializable]
    public class ECPause : ECAtomicStep
    {
        public ECPause() : base(true)
        {
			_title = "Pause";
        }

        public ECPause(SerializationInfo info, StreamingContext context) :
        base(info, context)
        {
        }

        [Browsable(false)]
        public override TimeObservable SettleTime
        {
            get
            {
                return base.SettleTime;
            }
            set
            {
                base.SettleTime = value;
            }
        }

    }
}
