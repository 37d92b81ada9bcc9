/*
 * Abstract base for control nodes that own a list of child lab actions and treat them as one unit.
 * Running the node runs each child in list order on the same instrument list, passing this node as
 * the parent. The node's total time is the sum of its children's times. Serialization adds no
 * fields of its own beyond what the base stores.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
using DorviDor;
#endregion

namespace DorviDor
{
    [Serializable]
    public abstract class ECControl : LabControl
    {
        public ECControl()
            : base()
        {            
        }

        protected ECControl(SerializationInfo info, StreamingContext context) : base(info, context)
        { 
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);            
        }

        public override string ToString()
        {
            return "ECControl";
        }

        #region Class Overrides

        /// <summary>
        /// Cancellation is checked only between children, so a pending cancel lets the child that
        /// is already running finish and then skips all later ones.
        /// </summary>
        protected override void Run(List<LabInstrument> instrumentList, LabControl parent, System.ComponentModel.BackgroundWorker worker)
        {              
            for (int i = 0; i < _labactions.Count; i++)
            {
                if(worker .CancellationPending)
                {
                    return;
                }
                _labactions[i].GeneralRun(instrumentList, this, worker);
            }
        }

        /// <summary>
        /// The total starts at 0 ms, so a control with no children reports zero, and each child's
        /// time is added to it.
        /// </summary>
        public override TimeObservable GetTotalStepTime()
        {
            var totalTime = new TimeObservable(0.0, TimeUnits.msec);
            
            for (int i = 0; i < _labactions.Count; i++)
            {
                totalTime.Add(_labactions[i].GetTotalStepTime());
            }
            return totalTime;
        }
        #endregion                       
    }
}
