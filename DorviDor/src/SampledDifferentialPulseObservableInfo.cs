/*
 * Extracts sampled values from a pulsed step after it has run. Each first sample is taken before
 * an edge in the pulse's own direction and paired with one taken before the following opposite
 * edge. PostProcessing walks the step's time observables, finds edges where the state's edge
 * marker flips, and reads the super-set observable one pulse width before each edge. Depending on
 * the tag, it returns both samples in separate blobs, their difference, or the first sample alone,
 * and stores each result in the action. Nothing is produced per point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
using System.Drawing.Design;

namespace DorviDor {
    [Serializable()]
    public class SampledDifferentialPulseObservableInfo : ECObservableInfo {
        public string EdgeObservableTag {
            get {
                return _edgeObservableTag;
            }
            set {
                _edgeObservableTag = value;
            }
        }
        /// <summary>
        /// Tag of the observable that is sampled. The edge tag names the observable whose values
        /// decide each edge's direction.
        /// </summary>
        string _superSetTag = string.Empty;
        string _edgeObservableTag = string.Empty;


        public SampledDifferentialPulseObservableInfo(ObservableState activeState, string tag, string superSetTag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType infoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, infoType, description, bVisible, bExport) {
                _superSetTag = superSetTag;            
        }
        protected SampledDifferentialPulseObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context) {
                _superSetTag = (string)info.GetValue("superSetTag", typeof(string));
                _edgeObservableTag = (string)info.GetValue("edgeObservableTag", typeof(string));
        }
   
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
            info.AddValue("superSetTag", _superSetTag);
            info.AddValue("edgeObservableTag", _edgeObservableTag);
        }        

        public override LabObservable Processing(LabAction action, LabDataPoint point) {
            return null;
        }

        public override List<LabDataBlob> PostProcessing(LabAction action)
        {
            // Needs an action that is both IStep and IPulse. Below, it is also cast to
            // ECAtomicStep for its binning rate, which throws for any other type.
            if (!(action is IStep) || !(action is IPulse))
                return null;
            List<LabDataBlob> results = new List<LabDataBlob>();
            IPulse pulse = (IPulse)action;
            IStep step = (IStep)action;
            ObservableInfo tInfo = action.GetObservableInfo(ObservableTag.T);
            ObservableInfo stateInfo = action.GetObservableInfo(ObservableTag.State);
            ObservableInfo edgeInfo = action.GetObservableInfo(_edgeObservableTag);
            ObservableInfo vInfo = action.GetObservableInfo(_superSetTag);
            TimeObservable ts = (TimeObservable)pulse.GetTs();
            EdgesType localEdge = EdgesType.eUnknown;
            EdgesType pulseEdgeType = pulse.GetEdgeType();
            EdgesType oppEdgeType = (pulseEdgeType == EdgesType.eRising) ? EdgesType.eFalling : EdgesType.eRising;
            // get all the time observables
            List<LabObservable> observableList = step.getObservableList(tInfo);
            // List1 holds each pulse's first sample and list2 its second. ItList1 holds the first
            // sample's time, while itList2 takes the first and second times in turn, two entries
            // per complete pair.
            List<LabObservable> sampledValueList2 = new List<LabObservable>();
            List<LabObservable> sampledValueList1 = new List<LabObservable>();
            List<LabObservable> itList2 = new List<LabObservable>();
            List<LabObservable> itList1 = new List<LabObservable>();
            bool bFirst = false;
            bool prevEdge = false;
            // Pulse width in samples, rounded to nearest: a Ts of 50000 usec at a binning rate of
            // 1000 usec gives 50000/1000 + 0.5 = 50.5, cast to 50.
            int pulsePeriodCount = (int)(ts.getValue(TimeUnits.usec) / ((ECAtomicStep)action).BinningRate.getValue(TimeUnits.usec) + 0.5);
            int sampleCount = 0;
            for (int series = 0; series < observableList.Count; series++) {
                StateObservable sto = (StateObservable)step.GetObservable(tInfo, stateInfo, observableList[series], series);
                // The first point only seeds the marker, so no edge is ever reported at index
                // zero.
                if (!bFirst)
                {
                    prevEdge = sto.GetEdgeMarker();
                    bFirst = true;
                }
                else
                {
                    if (prevEdge != sto.GetEdgeMarker()) {
                        // Detected an actual pulse edge -> record value pulsePeriodCount samples previous
                        prevEdge = sto.GetEdgeMarker();
                        // Every flip is counted, even one the bounds check below skips, so odd
                        // counts are taken as first edges and even counts as second edges.
                        sampleCount++;
                        // A first sample whose second edge was dropped has no pair: it goes before
                        // the next first edge, so that the lists stay paired by pulse.
                        if (sampleCount % 2 == 1 && sampledValueList1.Count > sampledValueList2.Count) {
                            sampledValueList1.RemoveAt(sampledValueList1.Count - 1);
                            itList1.RemoveAt(itList1.Count - 1);
                            itList2.RemoveAt(itList2.Count - 1);
                        }
                        // Skips edges near either end. With 50 samples per pulse, an edge at
                        // series 30 has no point 50 before it, and an edge on the last point has
                        // no following point to compare.
                        if (series - pulsePeriodCount >= 0 && series + 1 < observableList.Count) {
                            LabObservable p0 = step.GetObservable(tInfo, edgeInfo, observableList[series - pulsePeriodCount], series - pulsePeriodCount);
                            LabObservable p1 = step.GetObservable(tInfo, edgeInfo, observableList[series + 1], series + 1);
                            // Direction comes from the edge observable one pulse width before the
                            // edge, compared with the point just after it; equal values give
                            // eUnknown.
                            if (p0.Value > p1.Value)
                                localEdge = EdgesType.eFalling;
                            else if (p0.Value < p1.Value)
                                localEdge = EdgesType.eRising;
                            else
                                localEdge = EdgesType.eUnknown;
                            // For the first sample
                            if (sampleCount % 2 == 1 && localEdge == pulseEdgeType) {
                                // An edge at series 120 with 50 samples per pulse reads index 70,
                                // and that index's time is cloned into both time lists.
                                LabObservable vObs = step.GetObservable(tInfo, vInfo, observableList[series - pulsePeriodCount], series - pulsePeriodCount);
                                vObs.Tag = this.Tag;
                                sampledValueList1.Add(vObs);
                                itList1.Add((LabObservable)observableList[series - pulsePeriodCount].Clone());
                                itList2.Add((LabObservable)observableList[series - pulsePeriodCount].Clone());
                            }
                            // For the second sample, of the first sample just taken
                            if (sampleCount % 2 == 0 && localEdge == oppEdgeType && sampledValueList1.Count > sampledValueList2.Count) {
                                LabObservable vObs = step.GetObservable(tInfo, vInfo, observableList[series - pulsePeriodCount], series - pulsePeriodCount);
                                vObs.Tag = this.Tag;
                                itList2.Add((LabObservable)observableList[series - pulsePeriodCount].Clone());
                                sampledValueList2.Add(vObs);
                            }

                        }
                    }
                    sto = null;
                }
            }     
            // Now create a list of data blobs with the sampled V's and I's
            int listSize = Math.Min(sampledValueList1.Count, sampledValueList2.Count);
            if (Tag == ObservableTag.I_SAMPLED) {
                // Particular case, both samples are kept, each in its own data blob.
                for (int j = 0; j < listSize; j++) {
                    LabDataBlob ldBlob = new LabDataBlob();
                    // ItList2 holds two times per pair, so pair j uses entries 2j and 2j+1; pair 1
                    // takes entries 2 and 3.
                    ldBlob.AddObservable(itList2[2*j]);
                    ldBlob.AddObservable(sampledValueList1[j]);
                    results.Add(ldBlob);
                    action.StoreObservable(sampledValueList1[j], itList2[2 * j]);
                    ldBlob = new LabDataBlob();
                    ldBlob.AddObservable(itList2[2*j + 1]);
                    ldBlob.AddObservable(sampledValueList2[j]);
                    results.Add(ldBlob);
                    action.StoreObservable(sampledValueList2[j], itList2[2 * j + 1]);
                }
            }
            else {

                for (int j = 0; j < listSize; j++) {
                    LabDataBlob ldBlob = new LabDataBlob();
                    ldBlob.AddObservable(itList1[j]);
                    // The difference is second minus first, and a separately built difference is
                    // stored in the action. Any tag other than I_SAMPLED_DIFF or E_SAMPLED yields
                    // blobs holding only the time and stores nothing.
                    if( ObservableTag.I_SAMPLED_DIFF == Tag ) {
                        ldBlob.AddObservable((LabObservable)sampledValueList2[j].Clone() - sampledValueList1[j]);
                        action.StoreObservable((LabObservable)sampledValueList2[j].Clone() - (LabObservable)sampledValueList1[j].Clone(), itList1[j]);
                    } else if( ObservableTag.E_SAMPLED == Tag ) {
                        ldBlob.AddObservable(sampledValueList1[j]);
                        action.StoreObservable(sampledValueList1[j], itList1[j]);
                    }
                    results.Add(ldBlob);
                }
            }
            observableList = null;
            return results;       
        }
    }
}
