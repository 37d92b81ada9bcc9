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
        /// <summary>
        /// Maps one F sample to a derived observable.
        /// </summary>
        public delegate LabObservable CalcDelegate(LabObservable ob);

        private CalcDelegate _calcFunc;

        /// <summary>
        /// Write-only; the delegate is not serialized, so after deserialization it is null until
        /// reassigned.
        /// </summary>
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
        /// Pairs each F sample with the T sample at the same index and appends the calculated
        /// value; T must have at least as many entries as F.
        /// </summary>
        public override List<LabDataBlob> PostProcessing(LabAction action)
        {
            ObservableInfo info_index = action.GetObservableInfo(ObservableTag.T);
            ObservableInfo info_k = action.GetObservableInfo(ObservableTag.F);

            IStep step = (IStep)action;

            List<LabObservable> list_index = step.getObservableList(info_index);
            List<LabObservable> list_k = step.getObservableList(info_k);

            List<LabDataBlob> list = new List<LabDataBlob>();

            for (int i = 0; i < list_k.Count; i++)
            {
                LabDataBlob block = new LabDataBlob();
                block.AddObservable(list_index[i]);
                block.AddObservable(list_k[i]);
                LabObservable ob_ECSA = _calcFunc(list_k[i]);
                block.AddObservable(ob_ECSA);
                // Clones are stored so the blob and the stored series do not share instances.
                action.StoreObservable((LabObservable)ob_ECSA.Clone(), (LabObservable)list_index[i].Clone());
                list.Add(block);
            }

            return list;
        }
        
        #endregion
    }
}
