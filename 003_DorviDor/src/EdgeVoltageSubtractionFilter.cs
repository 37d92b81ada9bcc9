using NORRELIXInstrumentPool;
using System.Collections.Generic;
using System.ComponentModel;

namespace DorviDor
{
    class EdgeVoltageSubtractionFilter : ECDtDrvCtl
    {
        /// <summary>
        /// Does nothing when run, so this step leaves the data unchanged.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parent, BackgroundWorker worker)
        {

        }

    }
}
