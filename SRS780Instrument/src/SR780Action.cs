/*
 * Base for SR780 steps. When run, it takes the first SR780Instrument in the list it is given and
 * returns without doing anything if there is none. If the instrument's active link is a virtual
 * link, control goes to RunVirtualExperiment, which does nothing unless a subclass overrides it.
 * Otherwise the stored data is cleared and the base Run does the work.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;


namespace SRS780Instrument
{
    public abstract class SR780Action : LabAtomicStep
    {
        public SR780Action()
        {
            _title = null;
        }

        protected SR780Action(SerializationInfo info, StreamingContext context) :
            base(info, context)
       {
       }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        public override void GeneralRun(List<LabInstrument> instrumentList, LabControl parentCtl, BackgroundWorker worker, CallBackDelegate callback)
        {
            SR780Instrument instrument = null;
            foreach (ILabInstrument o in instrumentList)
            {
                if (o is SR780Instrument)
                {
                    instrument = (SR780Instrument)o;
                    break;
                }
            }
            if (instrument == null)
                return;
            if(instrument.ActiveLink is ECVirtualLink)
            {
                RunVirtualExperiment(instrument);
            }
            else 
            {
                // Clearing before Run means readings from an earlier run are not kept alongside
                // the new ones.
                ClearData();
                Run(instrumentList, parentCtl, worker);
            }
        }

        public virtual void RunVirtualExperiment(SR780Instrument instrument)
        {
        }
    }
}
