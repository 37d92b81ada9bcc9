/*
 * Samples the super-set observable once per pulse of a pulsed step after the run. PostProcessing
 * scans the step's time observables and takes each flip of the state's edge marker as an edge.
 * Where the edge's direction equals the pulse's edge type, it reads the value one pulse width
 * earlier. Every sample goes into a blob beside its time and is stored in the action; Processing
 * yields nothing per point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
using System.Drawing.Design;

namespace DorviDor {
    [Serializable()]
    public class SampledTastObservableInfo : ECObservableInfo {
        public string EdgeObservableTag {
            get {
                return _edgeObservableTag;
            }
            set {
                _edgeObservableTag = value;
            }
        }
        /// <summary>
        /// Tag of the observable read at each edge. The edge tag names the observable compared to
        /// find the edge direction.
        /// </summary>
        string _superSetTag = string.Empty;
        string _edgeObservableTag = string.Empty;


        public SampledTastObservableInfo(ObservableState activeState, string tag, string superSetTag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType infoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, infoType, description, bVisible, bExport) {
                _superSetTag = superSetTag;
        }
        protected SampledTastObservableInfo(SerializationInfo info, StreamingContext context)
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
            // The action must be IStep and IPulse, and it is also cast to ECAtomicStep for the
            // binning rate, which throws for any other type.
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
            // get all the time observables
            List<LabObservable> observableList = step.getObservableList(tInfo);
            List<LabObservable> sampledValueList = new List<LabObservable>();
            List<LabObservable> itList = new List<LabObservable>();
            bool bFirst = false;
            bool prevEdge = false;
            // Rounded pulse width in points: a Ts of 10000 usec at a binning rate of 4000 usec
            // gives 2.5 + 0.5 = 3.0, cast to 3.
            int pulsePeriodCount = (int)(ts.getValue(TimeUnits.usec) / ((ECAtomicStep)action).BinningRate.getValue(TimeUnits.usec) + 0.5);
            int sampleCount = 0;
            for (int series = 0; series < observableList.Count; series++) {
                StateObservable sto = (StateObservable)step.GetObservable(tInfo, stateInfo, observableList[series], series);
                if (!bFirst)
                {
                    // The first point only sets the reference marker, so index zero can never be
                    // an edge.
                    prevEdge = sto.GetEdgeMarker();
                    bFirst = true;
                }
                else
                {
                    if (prevEdge != sto.GetEdgeMarker()) {
                        // Detected an actual pulse edge -> record value pulsePeriodCount samples previous
                        prevEdge = sto.GetEdgeMarker();
                        // Kept as a count of flips but not read here; every matching edge is
                        // sampled independently.
                        sampleCount++;
                        // An edge is used only with a full pulse width of points before it and a
                        // point after it.
                        if (series - pulsePeriodCount >= 0 && series + 1 < observableList.Count) {
                            LabObservable p0 = step.GetObservable(tInfo, edgeInfo, observableList[series - pulsePeriodCount], series - pulsePeriodCount);
                            LabObservable p1 = step.GetObservable(tInfo, edgeInfo, observableList[series + 1], series + 1);
                            // Compares the edge observable one pulse width before the edge against
                            // the point after it; equal values give eUnknown.
                            if (p0.Value > p1.Value)
                                localEdge = EdgesType.eFalling;
                            else if (p0.Value < p1.Value)
                                localEdge = EdgesType.eRising;
                            else
                                localEdge = EdgesType.eUnknown;
                            if (localEdge == pulse.GetEdgeType()) {
                                // With 3 points per pulse, an edge at series 12 reads index 9, and
                                // the blob receives a clone of that index's time.
                                LabObservable vObs = step.GetObservable(tInfo, vInfo, observableList[series - pulsePeriodCount], series - pulsePeriodCount);
                                vObs.Tag = this.Tag;
                                sampledValueList.Add(vObs);
                                itList.Add((LabObservable)observableList[series - pulsePeriodCount].Clone());
                            }
                        }
                    }
                    sto = null;
                }
            }     
            // Now create a list of data blobs with the sampled V's and I's
            for (int j = 0; j < itList.Count; j++) {
                LabDataBlob ldBlob = new LabDataBlob();
                ldBlob.AddObservable(itList[j]);
                ldBlob.AddObservable(sampledValueList[j]);
                results.Add(ldBlob);
                action.StoreObservable(sampledValueList[j], itList[j]);
            }
            observableList = null;
            return results;       
        }
    }
}
