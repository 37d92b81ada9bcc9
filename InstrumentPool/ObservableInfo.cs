using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// Describes one observable channel of a step (tag, kind, unit, state, axis) and builds its
    /// value for a data point. Subclasses do the building in Processing.
    /// </summary>
    [Serializable]
    public class ObservableInfo : ISerializable
    {
        private string _tag;
        private ObservableType _type;
        private LabUnits _units = LabUnits.None;
        private System.Type _storageType;
        private AxisType _aType;
        private ObservableInfoType _obsInfoType;
        private string _description = string.Empty;
        private bool _bVisible = true;
        private bool _bExport = true;
        private ObservableState _activeState;

        public ObservableInfo()
        {
        }

        public ObservableInfo(string tag, ObservableType type, LabUnits units)
        {
            _tag = tag;
            _type = type;
            _units = units;
        }

        public ObservableInfo(ObservableState activeState, string tag, ObservableType type, LabUnits units, System.Type storageType,
            AxisType aType, ObservableInfoType obsInfoType, string description = "", bool bVisible = true, bool bExport = true)
        {
            _activeState = activeState;
            _tag = tag;
            _type = type;
            _units = units;
            _storageType = storageType;
            _aType = aType;
            _obsInfoType = obsInfoType;
            _description = description;
            _bVisible = bVisible;
            _bExport = bExport;
        }

        protected ObservableInfo(SerializationInfo info, StreamingContext context)
        {
            _tag = info.GetString("ObservableInfo.tag");
            _type = (ObservableType)info.GetValue("ObservableInfo.type", typeof(ObservableType));
            _units = (LabUnits)info.GetValue("ObservableInfo.units", typeof(LabUnits));
            _storageType = (System.Type)info.GetValue("ObservableInfo.storageType", typeof(System.Type));
            _aType = (AxisType)info.GetValue("ObservableInfo.aType", typeof(AxisType));
            _obsInfoType = (ObservableInfoType)info.GetValue("ObservableInfo.infoType", typeof(ObservableInfoType));
            _description = info.GetString("ObservableInfo.description");
            _bVisible = info.GetBoolean("ObservableInfo.visible");
            _bExport = info.GetBoolean("ObservableInfo.export");
            _activeState = (ObservableState)info.GetValue("ObservableInfo.activeState", typeof(ObservableState));
        }

        /// <summary>
        /// The description only; the owning step and the cached values are not saved.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ObservableInfo.tag", _tag);
            info.AddValue("ObservableInfo.type", _type);
            info.AddValue("ObservableInfo.units", _units);
            info.AddValue("ObservableInfo.storageType", _storageType);
            info.AddValue("ObservableInfo.aType", _aType);
            info.AddValue("ObservableInfo.infoType", _obsInfoType);
            info.AddValue("ObservableInfo.description", _description);
            info.AddValue("ObservableInfo.visible", _bVisible);
            info.AddValue("ObservableInfo.export", _bExport);
            info.AddValue("ObservableInfo.activeState", _activeState);
        }

        public string Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public ObservableType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public LabUnits Units
        {
            get { return _units; }
            set { _units = value; }
        }

        public System.Type StorageType
        {
            get { return _storageType; }
        }

        public AxisType AType
        {
            get { return _aType; }
        }

        public ObservableInfoType ObservableInfoType
        {
            get { return _obsInfoType; }
        }

        public string Description
        {
            get { return _description; }
        }

        public bool BVisible
        {
            get { return _bVisible; }
            set { _bVisible = value; }
        }

        public bool BExport
        {
            get { return _bExport; }
        }

        public ObservableState ActiveState
        {
            get { return _activeState; }
            set { _activeState = value; }
        }

        /// <summary>
        /// The observable last built by Processing, and the time it was built for.
        /// </summary>
        public LabObservable Observable { get; set; }
        public LabObservable TimeStamp { get; set; }

        /// <summary>
        /// The step the info is registered with; set by the step.
        /// </summary>
        public LabAction ParentAction { get; internal set; }

        public int Index { get; set; }

        /// <summary>
        /// The name shown for the channel: its tag.
        /// </summary>
        public virtual string ShortName
        {
            get { return Tag; }
        }

        /// <summary>
        /// Equal when it is the same kind of info with the same tag.
        /// </summary>
        public virtual bool Equals(ObservableInfo info)
        {
            return info != null && info.GetType() == GetType() && info.Tag == Tag;
        }

        /// <summary>
        /// Builds the observable of this channel for one data point; null when it has none.
        /// </summary>
        public virtual LabObservable Processing(LabAction action, LabDataPoint point)
        {
            return null;
        }

        /// <summary>
        /// Called once before a run's data comes.
        /// </summary>
        public virtual void Preprocessing(LabAction action)
        {
        }

        /// <summary>
        /// Builds values from a run's stored data once the run is over; null when it has none.
        /// </summary>
        public virtual List<LabDataBlob> PostProcessing(LabAction action)
        {
            return null;
        }

        /// <summary>
        /// The stored values of the channel as [time, value] blobs.
        /// </summary>
        public virtual List<LabDataBlob> MakeBlobList()
        {
            IStep step = ParentAction as IStep;
            if (step == null)
                return null;
            List<LabObservable> values = step.getObservableList(this);
            List<LabObservable> times = step.getTimeStampList(this);
            List<LabDataBlob> blobs = new List<LabDataBlob>();
            for (int i = 0; i < values.Count && i < times.Count; i++)
            {
                LabDataBlob blob = new LabDataBlob();
                blob.AddObservable(times[i]);
                blob.AddObservable(values[i]);
                blobs.Add(blob);
            }
            return blobs;
        }

        /// <summary>
        /// Updates the last built observable from a point.
        /// </summary>
        public virtual LabObservable UpdateObservable(LabDataPoint point)
        {
            if (Observable != null)
                Observable.UpdateValue(point);
            return Observable;
        }

        /// <summary>
        /// The channel's value at a point, in its units: the last built observable's.
        /// </summary>
        public virtual double Value(LabDataPoint point)
        {
            return Observable == null ? 0.0 : Observable.getValue(Units);
        }
    }
}
