/*
 * A serializable controlled-potential step that adds an offset flag and a rest potential to the
 * state ECAtomicStep holds. GetObjectData writes both under the keys the serialization constructor
 * reads back. The RestPot getter supplies 0 V whenever no rest potential has been set or restored.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    /// <summary>
    /// Perform a controlled potential step.
    /// </summary>
    [Serializable]
    public class ECCtlPot : ECAtomicStep
    {
        bool _offsetPot;
        VoltageObservable _restPot;
        public ECCtlPot()
            :
            base(true)
        {
            _title = "Controlled Potential Step";
        }

        /// <summary>
        /// The offset flag and rest potential are restored after the base state; files saved
        /// without them keep no offset and 0 V.
        /// </summary>
        protected ECCtlPot(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Both reads share one try, so a missing offsetPot key skips the restPot read too. If
            // offsetPot is present but restPot is absent, the flag is kept and _restPot stays null
            // until the RestPot getter fills it.
            try
            {
                _offsetPot = info.GetBoolean("offsetPot");
                _restPot = (VoltageObservable)info.GetValue("restPot", typeof(VoltageObservable));
            }
            catch (SerializationException)
            {
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            // These key names must match the ones the serialization constructor reads, or restored
            // steps fall back to no offset and 0 V.
            info.AddValue("offsetPot", _offsetPot);
            info.AddValue("restPot", _restPot);
        }

        public override string ToString()
        {
            return "ECCtlPot";
        }

        #region Properties

        [Description("Title of this step"), Category("General")]
        public override string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                // UpdateParentControl is called only after _title holds the new value, so it sees
                // the updated title.
                UpdateParentControl(this);
            }
        }

        [Category("EC Parameters"), 
        Description("The rest potential at which the cell rests during the settle time.")]
        public VoltageObservable RestPot
        {
            get
            {
                // Lazy creation covers a new step, a restored step without a value and a null
                // assigned through the setter, so this getter never returns null.
                if (_restPot == null)
                {
                    _restPot = new VoltageObservable(0d, VoltageUnits.V);
                }
                return _restPot;
            }
            set
            {
                _restPot = value;
            }
        }

        [Category("EC Parameters")]
        [Description("A value indicate whether to offset the cell potential to the value of the RestPot property.")]
        public bool OffsetPot
        {
            get
            {
                return _offsetPot;
            }
            set
            {
                _offsetPot = value;
            }
        }
        #endregion
    }
}
