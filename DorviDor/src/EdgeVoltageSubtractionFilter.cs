/*
 * Serializable derivation control whose default constructor takes the "Data Derivation Control"
 * title set by ECDtDrvCtl, and whose deserialization reads only base-class fields.
 */
using NORRELIXInstrumentPool;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace DorviDor
{
    [System.Serializable]
    class EdgeVoltageSubtractionFilter : ECDtDrvCtl
    {
        public EdgeVoltageSubtractionFilter()
        {
        }

        protected EdgeVoltageSubtractionFilter(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        protected override void Run(List<LabInstrument> instrumentList, LabControl parent, BackgroundWorker worker)
        {

        }

    }
}
