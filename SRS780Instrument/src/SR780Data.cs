/*
 * Serializable LabData subclass for SR780 results that adds no fields of its own; both
 * constructors and GetObjectData pass straight through to LabData, so what gets stored is exactly
 * what the base writes.
 */
using System;
using System.Runtime.Serialization;

using System.Windows.Forms;
using NORRELIXInstrumentPool;

namespace SRS780Instrument
{
    [Serializable]
    public class SR780Data : LabData
    {
        public SR780Data(LabAtomicStep parent) :
            base(parent)
        {
        }
        #region seriazation

        protected SR780Data(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
        #endregion
    }
}
