/*
 * Computes an observable for a data point by asking a built-in experiment for its virtual form at
 * the point's time. It builds no blob list and updates nothing per point. Only Processing produces
 * a value: an info of Current type asks for the galvanostat form, and every other type asks for
 * the potentiostat form. The result then takes this info's tag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
namespace DorviDor {

    [Serializable()]
    public class CalculatedFormObservableInfo : ECObservableInfo {
        #region CalculatedFormObservableInfo Constructor
        public CalculatedFormObservableInfo(ObservableState activeState, string tag, ObservableType type, LabUnits units, Type storageType, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
            : base(activeState, tag, type, units, storageType, aType, obsInfoType, description, bVisible, bExport) {
        }
        protected CalculatedFormObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context) {
        }
        #endregion CalculatedFormObservableInfo Constructor

        #region Serializable
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }
        #endregion Serializable

        /// <summary>
        /// Gives null when the action is not an ECBuiltinExpt. The point is cast to ECDataPoint
        /// before that check, so a point of another type throws even then.
        /// </summary>
        public override LabObservable Processing(LabAction action, LabDataPoint point) {
            LabObservable result = null;
            ECBuiltinExpt builtinExpt = action as ECBuiltinExpt;
            ECDataPoint ecPoint = (ECDataPoint)point;
            eFeedbackType feedbackType = eFeedbackType.eUnknown;
            if (Type == ObservableType.Current)
                feedbackType = eFeedbackType.eGalvanostatMode;
            else
                feedbackType = eFeedbackType.ePotentiostatMode;
            if (builtinExpt != null) {

                result = builtinExpt.CalculateVirtualForm(feedbackType, ecPoint.Time);
                // Retagging only a non-null result keeps a missing form from throwing.
                if ( result != null )
                    result.Tag = Tag;
            }
            return result;
        }

        public override List<LabDataBlob> MakeBlobList() {
            return null;
        }

        public override LabObservable UpdateObservable(LabDataPoint point) {
            return null;
        }

    }
}
