/*
 * Computes a derived observable from a step's frequency readings during post-processing, through a
 * caller-supplied delegate. Per-point processing, blob-list creation and point updates all return
 * null, so values come only from PostProcessing. That method reads the step's T and F lists, pairs
 * them by index, applies the delegate to each frequency value, and both returns the blocks and
 * stores a copy of each result on the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Permissions;

using NORRELIXInstrumentPool;

namespace DorviDor
{
    [Serializable]
    public class CalcObservableInfo : ECObservableInfo
    {
        public delegate LabObservable CalcDelegate(LabObservable ob);

        /// <summary>
        /// Maps one frequency observable to its calculated observable. It is set by the constructor
        /// or the write-only CalcFunc property. GetObjectData and the deserialization constructor
        /// neither write nor restore it, so after deserialization it stays null until CalcFunc is
        /// assigned.
        /// </summary>
        private CalcDelegate _calcFunc;

        public CalcDelegate CalcFunc
        {
            set { _calcFunc = value; }
        }

        public CalcObservableInfo(ObservableState activeState, string tag,
            ObservableType type, LabUnits units, Type storageType,
            AxisType aType, ObservableInfoType obsInfoType, CalcDelegate calcFunc,
            string description = "", bool bVisible = true, bool bExport = true) :
            base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport)
        {
            _calcFunc = calcFunc;
        }


        #region Inherited from ECObservableInfo

        protected CalcObservableInfo(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Returns null for every point; results are produced only after acquisition, by
        /// PostProcessing.
        /// </summary>
        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            return null;
        }

        public override List<LabDataBlob> MakeBlobList()
        {
            return null;
        }

        public override LabObservable UpdateObservable(LabDataPoint point)
        {
            return null;
        }

        /// <summary>
        /// The loop runs over the frequency count and indexes the time list with the same i, so the
        /// time list needs at least as many entries. For example, 5 frequencies and 5 times give 5
        /// blocks of (time, frequency, calculated value).
        /// </summary>
        public override List<LabDataBlob> PostProcessing(LabAction action)
        {
            ObservableInfo timeInfo = action.GetObservableInfo(ObservableTag.T);
            ObservableInfo freqInfo = action.GetObservableInfo(ObservableTag.F);

            IStep step = (IStep)action;

            List<LabObservable> timeList = step.getObservableList(timeInfo);
            List<LabObservable> freqList = step.getObservableList(freqInfo);

            List<LabDataBlob> list = new List<LabDataBlob>();

            for (int i = 0; i < freqList.Count; i++)
            {
                LabDataBlob block = new LabDataBlob();
                block.AddObservable(timeList[i]);
                block.AddObservable(freqList[i]);
                // The delegate receives the frequency observable itself. Clones of the result and
                // of the time are stored, so the stored pair and the block's entries are separate
                // instances.
                LabObservable calculated = _calcFunc(freqList[i]);
                block.AddObservable(calculated);
                action.StoreObservable((LabObservable)calculated.Clone(), (LabObservable)timeList[i].Clone());
                list.Add(block);
            }

            return list;
        }
        
        #endregion
    }
}
