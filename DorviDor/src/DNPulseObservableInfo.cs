/*
 * Post-processes a pulse step's recorded series by walking the T samples, watching the State
 * observable's edge marker for transitions, and at chosen transitions sampling the superset
 * observable compensationCnt samples before the edge. Transitions are grouped in cycles of six,
 * and the samples are sorted into forward and reverse begin/end base lists, each with a matching
 * timestamp list, plus one combined list in acquisition order. This info's own Tag then picks what
 * is emitted: every captured sample, forward or reverse base differences, forward begin samples,
 * or forward minus reverse differences. Each result goes both into a returned LabDataBlob and into
 * the action through StoreObservable. The action must be an IStep and an IPulse, and it is also
 * cast to ECAtomicStep for its binning rate. The edge tag is set through EdgeObservableTag, the
 * superset tag comes from the constructor, and both are serialized.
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
    public class DNPulseObservableInfo : ECObservableInfo
    {
        /// <summary>
        /// Names the observable whose values are captured at each sampled edge; set only by the
        /// constructor or by deserialization.
        /// </summary>
        private string _superSetTag = string.Empty;
        /// <summary>
        /// Names the observable read just before and just after each in-range edge; it stays empty
        /// until assigned through EdgeObservableTag.
        /// </summary>
        private string _edgeObservableTag = string.Empty;

        public string EdgeObservableTag
        {
            set { _edgeObservableTag = value; }
            get { return _edgeObservableTag; }
        }
        public DNPulseObservableInfo(ObservableState activeState, string tag, string superSetTag,
            ObservableType type, LabUnits units, Type storageType,
            AxisType aType, ObservableInfoType infoType,
            string description = "", bool bVisible = true, bool bExport = true) :
            base(activeState, tag, type, units, storageType, aType, infoType, description, bVisible, bExport)
        {
            _superSetTag = superSetTag;
        }

        #region Inherited from ECObservableInfo

        protected DNPulseObservableInfo(SerializationInfo info, StreamingContext context) :
            base(info, context)
        {
            // These keys must match the names written in GetObjectData, or deserialization cannot
            // find the values.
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
        /// Per-point processing yields nothing here; every result of this info comes from
        /// PostProcessing.
        /// </summary>
        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            return null;
        }

        public override List<LabDataBlob> PostProcessing(LabAction action)
        {
            // An action lacking either interface gets null rather than an empty list.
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
            EdgesType etype = impulse.GetEdgeType();

            List<LabObservable> ts_list = step.getObservableList(info);
            
            List<LabObservable> on_b_base_cnts = new List<LabObservable>();
            List<LabObservable> on_e_base_cnts = new List<LabObservable>();
            List<LabObservable> off_b_base_cnts = new List<LabObservable>();
            List<LabObservable> off_e_base_cnts = new List<LabObservable>();
            List<LabObservable> on_b_base_cnts_tstamp = new List<LabObservable>();
            List<LabObservable> on_e_base_cnts_tstamp = new List<LabObservable>();
            List<LabObservable> off_b_base_cnts_tstamp = new List<LabObservable>();
            List<LabObservable> off_e_base_cnts_tstamp = new List<LabObservable>();
            List<LabObservable> all_cnts = new List<LabObservable>();
            List<LabObservable> all_cnts_tstamp = new List<LabObservable>();

            bool bFirstEdgeInfoFound = false;
            bool bState = false;

            // Samples to step back from an edge, rounded to nearest: a 50 µs pulse time with 20 µs
            // binning gives 2.5 + 0.5 = 3.0, so 3.
            int compensationCnt = (int)((ts.getValue(TimeUnits.usec) / ((ECAtomicStep)action).BinningRate.getValue(TimeUnits.usec)) + 0.5);
            int pre_cnt = 0;

            // ts_list supplies both the timestamps and the indexes used for every GetObservable
            // lookup below.
            for (int i = 0; i < ts_list.Count; i++)
            {
                StateObservable state = (StateObservable)step.GetObservable(info, info_state, ts_list[i], i);
                // The first sample only records the starting marker; it can never count as a
                // transition.
                if (!bFirstEdgeInfoFound)
                {
                    bState = state.GetEdgeMarker();
                    bFirstEdgeInfoFound = true;
                    continue;
                }
                // A transition is any change of the edge marker from the previous sample,
                // whichever way it goes.
                if (bState != state.GetEdgeMarker())
                {
                    bState = state.GetEdgeMarker();

                    pre_cnt++;

                    // Transitions are counted in cycles of six; remainder 1 opens each cycle and
                    // is skipped, 2 and 3 bound the forward base, 5 and 0 the reverse base, and 4
                    // is never sampled. A cycle that lost a sample to the range check below is
                    // dropped from the four base lists when the next one opens, so that their
                    // entries stay matched by cycle.
                    if (pre_cnt % 6 == 1)
                    {
                        // Worked case: if the second cycle lost its reverse end sample, the counts
                        // are 2, 2, 2, 1, so cycles is 1 and every list, timestamps included, is
                        // cut back to one entry. The combined all_cnts lists are not trimmed, so
                        // they keep samples from incomplete cycles.
                        int cycles = Math.Min(Math.Min(on_b_base_cnts.Count, on_e_base_cnts.Count), Math.Min(off_b_base_cnts.Count, off_e_base_cnts.Count));
                        foreach (List<LabObservable> l in new[] { on_b_base_cnts, on_e_base_cnts, off_b_base_cnts, off_e_base_cnts, on_b_base_cnts_tstamp, on_e_base_cnts_tstamp, off_b_base_cnts_tstamp, off_e_base_cnts_tstamp })
                            l.RemoveRange(cycles, l.Count - cycles);
                        continue;
                    }

                    // The compensated look-back and the look-ahead sample must both be in range,
                    // otherwise the edge is ignored.
                    if (i - compensationCnt >= 0 && i + 1 < ts_list.Count)
                    {
                        // Taking the look-back sample at i - compensationCnt reads the edge
                        // observable at the point one pulse time before the transition.
                        LabObservable pre_ob = step.GetObservable(info, info_edge, ts_list[i - compensationCnt], i - compensationCnt);
                        LabObservable post_ob = step.GetObservable(info, info_edge, ts_list[i + 1], i + 1);
                        // Computed for each edge but the phase alone decides which list a sample
                        // joins.
                        EdgesType pulseEtype = pre_ob.Value > post_ob.Value ? EdgesType.eFalling : pre_ob.Value < post_ob.Value ? EdgesType.eRising : EdgesType.eUnknown;

                        if (pre_cnt % 6 == 2)
                        {
                            // The superset value is read at the same look-back index, and its Tag
                            // is set to this info's Tag before it is kept.
                            LabObservable on_b_base_cnt = step.GetObservable(info, info_superSet, ts_list[i - compensationCnt], i - compensationCnt);
                            on_b_base_cnt.Tag = Tag;
                            on_b_base_cnts.Add(on_b_base_cnt);
                            on_b_base_cnts_tstamp.Add(ts_list[i - compensationCnt]);

                            // Every captured sample also goes, cloned, into the combined series in
                            // acquisition order.
                            all_cnts.Add((LabObservable)on_b_base_cnt.Clone());
                            all_cnts_tstamp.Add(ts_list[i - compensationCnt]);
                        }
                        else if (pre_cnt % 6 == 3)
                        {
                            LabObservable on_e_base_cnt = step.GetObservable(info, info_superSet, ts_list[i - compensationCnt], i - compensationCnt);
                            on_e_base_cnt.Tag = Tag;
                            on_e_base_cnts.Add(on_e_base_cnt);
                            on_e_base_cnts_tstamp.Add(ts_list[i - compensationCnt]);

                            all_cnts.Add((LabObservable)on_e_base_cnt.Clone());
                            all_cnts_tstamp.Add(ts_list[i - compensationCnt]);
                        }
                        else if (pre_cnt % 6 == 5)
                        {
                            LabObservable off_b_base_cnt = step.GetObservable(info, info_superSet, ts_list[i - compensationCnt], i - compensationCnt);
                            off_b_base_cnt.Tag = Tag;
                            off_b_base_cnts.Add(off_b_base_cnt);
                            off_b_base_cnts_tstamp.Add(ts_list[i - compensationCnt]);

                            all_cnts.Add((LabObservable)off_b_base_cnt.Clone());
                            all_cnts_tstamp.Add(ts_list[i - compensationCnt]);
                        }
                        else if (pre_cnt % 6 == 0)
                        {
                            LabObservable off_e_base_cnt = step.GetObservable(info, info_superSet, ts_list[i - compensationCnt], i - compensationCnt);
                            off_e_base_cnt.Tag = Tag;
                            off_e_base_cnts.Add(off_e_base_cnt);
                            off_e_base_cnts_tstamp.Add(ts_list[i - compensationCnt]);

                            all_cnts.Add((LabObservable)off_e_base_cnt.Clone());
                            all_cnts_tstamp.Add(ts_list[i - compensationCnt]);
                        }
                    }
                }

                state = null;
            }

            // These two tags emit every captured sample from all four phases in the order
            // acquired, including samples from cycles later trimmed from the base lists.
            if (Tag == ObservableTag.E_SAMPLED || Tag == ObservableTag.I_SAMPLED)
            {
                // Both combined lists grow together, so this normally equals either count.
                int adjustedSize = Math.Min(all_cnts.Count, all_cnts_tstamp.Count);
                for (int i = 0; i < adjustedSize; i++)
                {
                    LabDataBlob block = new LabDataBlob();
                    block.AddObservable((LabObservable)all_cnts_tstamp[i].Clone());
                    block.AddObservable((LabObservable)all_cnts[i].Clone());
                    action.StoreObservable((LabObservable)all_cnts[i].Clone(), (LabObservable)all_cnts_tstamp[i].Clone());
                    list.Add(block);
                }
            }

            if (Tag == ObservableTag.I_SAMPLED_FORWARD)
            {
                // Forward value is end-of-base minus beginning-of-base, stamped at the beginning
                // time; only indexes present in all lists are used.
                int adjustedSize = Math.Min(on_b_base_cnts.Count, on_e_base_cnts.Count);
                adjustedSize = Math.Min(adjustedSize, on_b_base_cnts_tstamp.Count);
                // Worked case: a forward begin value of 10 and an end value of 14 give an output
                // of 4, stamped at the time of the begin sample.
                for (int i = 0; i < adjustedSize; i++)
                {
                    LabDataBlob block = new LabDataBlob();
                    block.AddObservable((LabObservable)on_b_base_cnts_tstamp[i].Clone());
                    block.AddObservable((LabObservable)on_e_base_cnts[i].Clone() - (LabObservable)on_b_base_cnts[i].Clone());
                    action.StoreObservable((LabObservable)on_e_base_cnts[i].Clone() - (LabObservable)on_b_base_cnts[i].Clone(), on_b_base_cnts_tstamp[i]);
                    list.Add(block);
                }
            }

            if (Tag == ObservableTag.I_SAMPLED_REVERSED)
            {
                // Reverse value is built the same way from the second base within each cycle.
                int adjustedSize = Math.Min(off_b_base_cnts.Count, off_e_base_cnts.Count);
                // Reverse begin timestamps bound the count here; the reverse end timestamps are
                // not consulted, and after the trimming at each new cycle they match the begin
                // lists anyway.
                adjustedSize = Math.Min(adjustedSize, off_b_base_cnts_tstamp.Count);
                for (int i = 0; i < adjustedSize; i++)
                {
                    LabDataBlob block = new LabDataBlob();
                    block.AddObservable((LabObservable)off_b_base_cnts_tstamp[i].Clone());
                    block.AddObservable((LabObservable)off_e_base_cnts[i].Clone() - (LabObservable)off_b_base_cnts[i].Clone());
                    action.StoreObservable((LabObservable)off_e_base_cnts[i].Clone() - (LabObservable)off_b_base_cnts[i].Clone(), (LabObservable)off_b_base_cnts_tstamp[i].Clone());
                    list.Add(block);
                }
            }

            // The normal series is just the forward begin-of-base samples, each emitted as is with
            // its own timestamp.
            if (Tag == ObservableTag.I_SAMPLED_NORMAL)
            {
                int adjustedSize = Math.Min(on_b_base_cnts_tstamp.Count, on_b_base_cnts.Count);
                for (int i = 0; i < adjustedSize; i++)
                {
                    LabDataBlob block = new LabDataBlob();
                    block.AddObservable((LabObservable)on_b_base_cnts_tstamp[i].Clone());
                    block.AddObservable((LabObservable)on_b_base_cnts[i].Clone());
                    action.StoreObservable((LabObservable)on_b_base_cnts[i].Clone(), (LabObservable)on_b_base_cnts_tstamp[i].Clone());
                    list.Add(block);
                }
            }

            if (Tag == ObservableTag.I_SAMPLED_NORMAL_DIFF)
            {
                // The difference needs all four bases of a cycle, so the count is the shortest of
                // every list used.
                int adjustedSize = Math.Min(Math.Min(on_e_base_cnts_tstamp.Count, off_b_base_cnts_tstamp.Count), Math.Min(on_e_base_cnts.Count, off_b_base_cnts.Count));
                // The begin lists are folded in separately, so that with the previous line all six
                // lists used in the loop limit the count.
                adjustedSize = Math.Min(on_b_base_cnts.Count, adjustedSize);
                adjustedSize = Math.Min(off_e_base_cnts.Count, adjustedSize);

                // Worked case: forward bases of 10 and 14 give 4, reverse bases of 6 and 9 give 3,
                // so the stored value is 4 - 3 = 1.
                for (int i = 0; i < adjustedSize; i++)
                {
                    LabDataBlob block = new LabDataBlob();
                    LabObservable ob_x = on_e_base_cnts_tstamp[i];
                    LabObservable ob_forwardNormal = (LabObservable)on_e_base_cnts[i].Clone() - (LabObservable)on_b_base_cnts[i].Clone();
                    LabObservable ob_reversedNormal = (LabObservable)off_e_base_cnts[i].Clone() - (LabObservable)off_b_base_cnts[i].Clone();
                    // Forward normal minus reverse normal, stamped at the forward end-of-base
                    // time.
                    LabObservable ob_forwardNormal_sub_reversedNormal = ob_forwardNormal - ob_reversedNormal;

                    block.AddObservable(ob_x);
                    block.AddObservable(ob_forwardNormal_sub_reversedNormal);
                    action.StoreObservable(ob_forwardNormal_sub_reversedNormal, ob_x);
                    list.Add(block);
                }
            }

            ts_list = null;

            // When Tag matches none of the branches above, the list comes back empty, not null.
            return list;
        }

        #endregion
    }
}
