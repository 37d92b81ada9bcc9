/*
 * Loop control that runs its whole child list a set number of times in a row. Each pass uses the
 * base ECControl run, so cancellation is checked before every child action. The loop count is
 * saved under "nLoops" in serialization.
 */
#region

using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
using DorviDor;
#endregion

namespace DorviDor
{
    [Serializable, System.ComponentModel.DefaultProperty("NumberLoops")]
    public class ECLpCtl : ECControl
    {
        private uint _nLoops;
        public ECLpCtl()
            : base()
        {
            _title = "Loop Control";
            // New loops start at zero, so nothing runs until NumberLoops is set.
            _nLoops = 0;
        }

          protected ECLpCtl(SerializationInfo info, StreamingContext context) : base(info, context)
        {
              _nLoops = info.GetUInt32("nLoops");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("nLoops", _nLoops);            
        }

        public override string ToString()
        {
            return "ECLpCtl";
        }
        [ Description("The Title of this control")]
        public override string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                // Changing the title notifies the parent control so it can refresh.
                UpdateParentControl(this);
            }
        }
        [Category("Control Parameters"), Description("Number of loops")]
        public uint NumberLoops
        {
            get { return _nLoops; }
            set
            {
                _nLoops = value;                
            }
        }

        /// <summary>
        /// Zero loops runs nothing. Once the worker's cancel is pending, each remaining pass
        /// returns before its first child, so the loop finishes quickly.
        /// </summary>
        protected override void Run(System.Collections.Generic.List<LabInstrument> instrumentList, LabControl parent, BackgroundWorker worker)
        {
            for (uint i = 0; i < _nLoops; i++)
                base.Run(instrumentList, parent, worker);
        }
    }
}
