/*
 * Base control for data derivation steps. It gives them a default title, a fixed ToString name and
 * a Title setter that notifies the parent control, and it serializes nothing beyond ECControl's
 * fields.
 */
using System;
using NORRELIXInstrumentPool;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace DorviDor
{
    [Serializable]
    public class ECDtDrvCtl : ECControl
    {
        #region constructors

        public ECDtDrvCtl()
        {
            _title = "Data Derivation Control";
        }

        protected ECDtDrvCtl(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        #endregion


        public override string ToString()
        {
            // Subclasses that don't override this also report "ECDtDrvCtl".
            return "ECDtDrvCtl";
        }

        #region Properties
        [Description("The Title of this control")]
        public override string Title
        {
            get
            {
                return _title;
            }
            // UpdateParentControl runs on every assignment, even when the title is unchanged.
            set
            {
                _title = value;
                UpdateParentControl(this);
            }
        }

        #endregion

    }
}
