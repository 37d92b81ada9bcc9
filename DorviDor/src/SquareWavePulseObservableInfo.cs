/*
 * Derives sampled values from a square-wave pulse step after acquisition. It walks the time list
 * and tracks flips of the State observable's edge marker. At each counted flip it compares the
 * edge observable a compensation distance before the flip with the sample just after it, to tell a
 * rising edge from a falling one. It then takes the superset value at the earlier sample as an
 * "on" or "off" reading. The Tag selects the output: I_SAMPLED emits on and off readings
 * separately, I_SAMPLED_DIFF emits their difference, and E_SAMPLED emits their mean. Every emitted
 * value is also stored on the action.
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
    public class SquareWavePulseObservableInfo : ECObservableInfo
    {
        /// <summary>
        /// Tag of the observable the on/off readings are taken from. It is set only by the
        /// constructor or by deserialization.
        /// </summary>
        private string _superSetTag = string.Empty;
        /// <summary>
        /// Tag of the observable whose values around a flip decide the edge direction. It stays
        /// empty until the property is set.
        /// </summary>
        private string _edgeObservableTag = string.Empty;

        public string EdgeObservableTag
        {
            set { _edgeObservableTag = value; }
            get { return _edgeObservableTag; }
        }
        
        public SquareWavePulseObservableInfo(ObservableState activeState, string tag, string superSetTag,
            ObservableType type, LabUnits units, Type storageType,
            AxisType aType, ObservableInfoType infoType,
            string description = "", bool bVisible = true, bool bExport = true) :
            base(activeState, tag, type, units, storageType, aType, infoType, description, bVisible, bExport)
        {
            _superSetTag = superSetTag;
        }

        #region Inherited from ECObservableInfo

        protected SquareWavePulseObservableInfo(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // These keys must match the names written in GetObjectData.
            _superSetTag = (string)info.GetValue("superSetTag", typeof(string));
            _edgeObservableTag = (string)info.GetValue("edgeObservableTag", typeof(string));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);

            info.AddValue("superSetTag", _superSetTag);
            info.AddValue("edgeObservableTag", _edgeObservableTag);
        }

        /// <summary>
        /// Nothing is computed per point; all output comes from PostProcessing.
        /// </summary>
        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            return null;
        }

        public override List<LabDataBlob> PostProcessing(LabAction action)
        {
            // The action must be both a step and a pulse; otherwise the result is null rather than
            // an empty list.
            if (!(action is IStep) || !(action is IPulse))
                return null;

            List<LabDataBlob> list = new List<LabDataBlob>();

            IPulse impulse = (IPulse)action;
            IStep step = (IStep)action;

            ObservableInfo info = action.GetObservableInfo(ObservableTag.T);
            ObservableInfo info_state = action.GetObservableInfo(ObservableTag.State);
            ObservableInfo info_edge = action.GetObservableInfo(_edgeObservableTag);
            ObservableInfo info_superSet = action.GetObservableInfo(_superSetTag);

            TimeObservable ts = (TimeObservable)impulse.GetTs();
            EdgesType etype = EdgesType.eUnknown;
            EdgesType etype_starting = impulse.GetEdgeType();
            // The required direction is the opposite of the starting one. For example, a rising
            // start makes falling edges yield on readings and rising edges yield off readings.
            EdgesType etype_required = etype_starting == EdgesType.eRising ? EdgesType.eFalling : EdgesType.eRising;

            List<LabObservable> ts_list = step.getObservableList(info);

            List<LabObservable> on_cnts = new List<LabObservable>();
            List<LabObservable> off_cnts = new List<LabObservable>();
            List<LabObservable> diffTS_on_cnts = new List<LabObservable>();
            List<LabObservable> on_cnts_tstamp = new List<LabObservable>();

            bool bFirstEdgeInfoFound = false;
            bool bState = false;

            // The pulse width Ts in bins, rounded to nearest by adding 0.5 before truncation. For
            // example, Ts 2.6 ms with 1 ms binning gives 3.1, which becomes 3.
            int compensationCnt = (int)((ts.getValue(TimeUnits.usec) / ((ECAtomicStep)action).BinningRate.getValue(TimeUnits.usec)) + 0.5);
            int pre_cnt = 0;

            for (int i = 0; i < ts_list.Count; i++)
            {
                StateObservable state = (StateObservable)step.GetObservable(info, info_state, ts_list[i], i);
                // The first sample only records the reference marker; it is not counted as a flip.
                if (!bFirstEdgeInfoFound)
                {
                    bState = state.GetEdgeMarker();
                    bFirstEdgeInfoFound = true;
                    continue;
                }
                if (bState != state.GetEdgeMarker())
                {
                    bState = state.GetEdgeMarker();

                    // Every flip is counted, including those later skipped by the bounds check.
                    // Parity therefore follows all flips after the ignored first one.
                    pre_cnt++;

                    if (pre_cnt == 1)
                        continue;

                    // An on sample whose off edge was dropped has no pair: it goes before the next
                    // on edge, so that the lists stay paired by pulse.
                    if ((pre_cnt % 2 == 0) && (on_cnts.Count > off_cnts.Count))
                    {
                        on_cnts.RemoveAt(on_cnts.Count - 1);
                        diffTS_on_cnts.RemoveAt(diffTS_on_cnts.Count - 1);
                        on_cnts_tstamp.RemoveAt(on_cnts_tstamp.Count - 1);
                    }

                    // A flip is used only when the look-back sample exists and a following sample
                    // exists, so flips too close to either end give no reading.
                    if (i - compensationCnt >= 0 && i + 1 < ts_list.Count)
                    {
                        LabObservable pre_ob = step.GetObservable(info, info_edge, ts_list[i - compensationCnt], i - compensationCnt);
                        LabObservable post_ob = step.GetObservable(info, info_edge, ts_list[i + 1], i + 1);
                        // Equal values give eUnknown, which matches neither direction check below,
                        // so no reading is taken at that flip.
                        if (pre_ob.Value > post_ob.Value)
                            etype = EdgesType.eFalling;
                        else if (pre_ob.Value < post_ob.Value)
                            etype = EdgesType.eRising;
                        else
                            etype = EdgesType.eUnknown;

                        if ((pre_cnt % 2 == 0) && (etype == etype_required))
                        {
                            // The reading is retagged with this info's own tag. Its time goes into
                            // both the per-pulse list and the combined on/off timestamp list.
                            LabObservable on_cnt = step.GetObservable(info, info_superSet, ts_list[i - compensationCnt], i - compensationCnt);
                            on_cnt.Tag = Tag;
                            on_cnts.Add(on_cnt);

                            diffTS_on_cnts.Add(ts_list[i - compensationCnt]);
                            on_cnts_tstamp.Add(ts_list[i - compensationCnt]);
                        }
                        // Odd transitions in the starting direction give the "off" sample of the
                        // on sample just taken; only the combined timestamp list grows.
                        if ((pre_cnt % 2 == 1) && (etype == etype_starting) && (on_cnts.Count > off_cnts.Count))
                        {
                            LabObservable off_cnt = step.GetObservable(info, info_superSet, ts_list[i - compensationCnt], i - compensationCnt);
                            off_cnt.Tag = Tag;
                            off_cnts.Add(off_cnt);

                            on_cnts_tstamp.Add(ts_list[i - compensationCnt]);
                        }
                    }
                }

                state = null;
            }

            // Only complete pairs are emitted. For example, 3 on readings and 2 off readings give
            // 2 pairs.
            int adjustedSize = Math.Min(on_cnts.Count, off_cnts.Count);

            // I_SAMPLED gives two blocks per pair, one at the on time and one at the off time.
            if (Tag == ObservableTag.I_SAMPLED)
            {
                for (int i = 0; i < adjustedSize; i++)
                {
                    LabDataBlob block = new LabDataBlob();
                    // The combined timestamp list holds strict on/off alternation, so entry 2i
                    // is the on time and 2i+1 the off time of pair i.
                    block.AddObservable(on_cnts_tstamp[2 * i]);
                    block.AddObservable(on_cnts[i]);
                    action.StoreObservable(on_cnts[i], on_cnts_tstamp[2 * i]);
                    list.Add(block);

                    block = new LabDataBlob();
                    block.AddObservable(on_cnts_tstamp[2 * i + 1]);
                    block.AddObservable(off_cnts[i]);
                    action.StoreObservable(off_cnts[i], on_cnts_tstamp[2 * i + 1]);
                    list.Add(block);
                }
            }
            else
            {
                // Other tags give one block per pair, stamped with the on time. A tag other than
                // the two below yields a block holding only the timestamp, and nothing is stored
                // for it.
                for (int i = 0; i < adjustedSize; i++)
                {
                    LabDataBlob block = new LabDataBlob();
                    block.AddObservable(diffTS_on_cnts[i]);

                    if (Tag == ObservableTag.I_SAMPLED_DIFF)
                    {
                        // The difference is computed twice from fresh clones, once for the block
                        // and once for the stored value.
                        block.AddObservable((LabObservable)on_cnts[i].Clone() - (LabObservable)off_cnts[i].Clone());
                        action.StoreObservable((LabObservable)on_cnts[i].Clone() - (LabObservable)off_cnts[i].Clone(), diffTS_on_cnts[i]);
                    }
                    else if (Tag == ObservableTag.E_SAMPLED)
                    {
                        // The mean of the on and off readings. For example, 0.30 and 0.10 give
                        // 0.20.
                        block.AddObservable(((LabObservable)on_cnts[i].Clone() + (LabObservable)off_cnts[i].Clone()) * 0.5);
                        action.StoreObservable(((LabObservable)on_cnts[i].Clone() + (LabObservable)off_cnts[i].Clone()) * 0.5, diffTS_on_cnts[i]);
                    }

                    list.Add(block);
                }
            }

            ts_list = null;

            return list;
        }

        #endregion
    }
}
