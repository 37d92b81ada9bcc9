/*
 * Describes one bit of a parent state info. It carries a bit tag and a mask, shares the parent's
 * tag and shows the bit tag as its short name. Building one with a parent registers the bit tag in
 * that parent's list. It makes no observable per point.
 */
using System;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;
namespace DorviDor {
	[Serializable()]
    public class ECStateBitObservableInfo : ECObservableInfo, ICloneable {
        #region Member Variables
        private uint _mask;
        private ECStateObservableInfo _parentInfo;
        private string _bitTag;

        public uint Mask {
            get { return _mask; }
            set { _mask = value; }
        }
        public ECStateObservableInfo ParentInfo {
            get { return _parentInfo; }
            set { _parentInfo = value; }
        }
        #endregion Member Variables

        #region Construction
        /// <summary>
        /// The base receives an empty tag and a null storage type. The tag is then copied from the
        /// parent, or stays empty when there is none. Every construction with a parent, clones
        /// included, adds the bit tag to that parent's list again.
        /// </summary>
        public ECStateBitObservableInfo(ObservableState activeState, string bitTag, uint mask, ECStateObservableInfo parentInfo, string description = "" , bool bVisible = true , bool bExport = true )
            : base(activeState, String.Empty, ObservableType.StateBit, NumericalUnits.N, null, AxisType.None, ObservableInfoType.Measured, description, bVisible, bExport)
        {
            Type = ObservableType.StateBit;
            _bitTag = bitTag;
            _mask = mask;
            _parentInfo = parentInfo;
            Units = NumericalUnits.N;

            if (_parentInfo != null)
                Tag = _parentInfo.Tag;
            else
                Tag = String.Empty;

            ActiveState = activeState;
            if (_parentInfo != null)
                _parentInfo.AddBitTag(bitTag);
        }
        /// <summary>
        /// Only the bit tag and the mask are read back; the parent is not serialized, so ParentInfo
        /// is null after deserialization.
        /// </summary>
        protected ECStateBitObservableInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _bitTag = (string)info.GetValue("bitTag", typeof(string));
            _mask = (uint)info.GetValue("mask", typeof(uint));

        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("bitTag", _bitTag);
            info.AddValue("mask", _mask);

        }
        #endregion Construction

        #region Operations
        /// <summary>
        /// Two bit infos are equal when both their tag and their bit tag compare as zero. The mask
        /// is not compared, and an info of any other type is unequal.
        /// </summary>
        public override bool Equals(ObservableInfo info)
        {
            if (info is ECStateBitObservableInfo) {
                ECStateBitObservableInfo stsInfo = (ECStateBitObservableInfo)info;
                return (stsInfo.Tag.CompareTo(this.Tag) == 0 && stsInfo.BitTag.CompareTo(this.BitTag) == 0);
            }
            return false;
        }
        #endregion Operations

        #region ICloneable Members

        public object Clone() {
            return new ECStateBitObservableInfo(ActiveState, BitTag, Mask, ParentInfo, Description, BVisible, BExport);
        }

        #endregion

        public string BitTag { 
            get{ return _bitTag; }
            set { _bitTag = value; }
        }
        public override string ShortName { get { return _bitTag; } }

        public override LabObservable Processing(LabAction action, LabDataPoint point)
        {
            return null;
        }
    }
}
