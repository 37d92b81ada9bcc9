/*
 * Describes the state observable and keeps the list of bit tags that its bit infos register
 * through AddBitTag. Per-point processing is the base one, which builds a state observable when
 * the tag is State.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
namespace DorviDor {
    [Serializable()]
    public class ECStateObservableInfo : ECObservableInfo, ICloneable {
        /// <summary>
        /// Serialized with the info. Duplicates are kept, and RemoveBitTag drops only the first
        /// match, giving false when the tag is absent.
        /// </summary>
        private List<string> _subtagList = new List<string>();
        /// <summary>
        /// Takes the storage type before the units and hands them to the base in the order units,
        /// then storage type.
        /// </summary>
        public ECStateObservableInfo(ObservableState activeState, string tag, ObservableType obsType, Type type, LabUnits units, AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true) : base(activeState, tag, obsType, units, type, aType, obsInfoType, description, bVisible, bExport)
         {
        }
        protected ECStateObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _subtagList = (List<string>)info.GetValue("subtagList", typeof(List<string>));
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("subtagList", _subtagList);

        }
        #region ICloneable Members

        /// <summary>
        /// The clone starts with an empty bit tag list, because the constructor does not copy this
        /// one.
        /// </summary>
        public object Clone() {
            return new ECStateObservableInfo(this.ActiveState, this.Tag, this.Type, this.StorageType, this.Units, this.AType, this.ObservableInfoType, this.Description, this.BVisible, this.BExport);
        }

        #endregion

        public void AddBitTag( string subTag ) { _subtagList.Add(subTag); }
        public bool RemoveBitTag(string subTag) { return _subtagList.Remove(subTag); }

        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            return base.Processing(action, point);
        }
    }
}
