using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading;

namespace NORRELIXInstrumentPool
{
    /// <summary>
    /// One raw sample from a device; Time is in microseconds.
    /// </summary>
    [Serializable]
    public abstract class LabDataPoint
    {
        private double _time;

        public virtual double Time
        {
            get { return _time; }
            set { _time = value; }
        }
    }

    /// <summary>
    /// A data point that carries only its time.
    /// </summary>
    [Serializable]
    public class TimeDataPoint : LabDataPoint
    {
    }

    /// <summary>
    /// The observables of one time point, in order; index 0 holds the time (or null).
    /// </summary>
    public class LabDataBlob
    {
        private readonly List<LabObservable> _observables = new List<LabObservable>();

        public void AddObservable(LabObservable obs)
        {
            _observables.Add(obs);
        }

        public void InsertObservable(int index, LabObservable obs)
        {
            _observables.Insert(index, obs);
        }

        public int Size
        {
            get { return _observables.Count; }
        }

        public LabObservable this[int index]
        {
            get { return _observables[index]; }
        }
    }

    /// <summary>
    /// The stored series of one tag: its observables in order, with the time stamps given with them.
    /// </summary>
    [Serializable]
    public class LabDataSet : ISerializable
    {
        protected string _tag;
        protected LabUnits _units = LabUnits.None;
        private List<LabObservable> _values = new List<LabObservable>();
        private List<LabObservable> _timeStamps = new List<LabObservable>();

        public LabDataSet()
        {
        }

        public LabDataSet(string tag, LabUnits units, ObservableType type)
        {
            _tag = tag;
            _units = units;
        }

        protected LabDataSet(SerializationInfo info, StreamingContext context)
        {
            _tag = info.GetString("LabDataSet.tag");
            _units = (LabUnits)info.GetValue("LabDataSet.units", typeof(LabUnits));
            _values = (List<LabObservable>)info.GetValue("LabDataSet.values", typeof(List<LabObservable>));
            _timeStamps = (List<LabObservable>)info.GetValue("LabDataSet.timeStamps", typeof(List<LabObservable>));
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("LabDataSet.tag", _tag);
            info.AddValue("LabDataSet.units", _units);
            info.AddValue("LabDataSet.values", _values);
            info.AddValue("LabDataSet.timeStamps", _timeStamps);
        }

        public LabUnits Units
        {
            get { return _units; }
        }

        public virtual int Count
        {
            get { return _values.Count; }
        }

        /// <summary>
        /// The time stamps given with the stored values; empty when they were stored without.
        /// </summary>
        public List<LabObservable> TimeStamps
        {
            get { return new List<LabObservable>(_timeStamps); }
        }

        /// <summary>
        /// Appends a value; a LabObservable param is kept as its time stamp.
        /// </summary>
        public virtual void StoreObservable(LabObservable ob, object param = null)
        {
            _values.Add(ob);
            LabObservable timeStamp = param as LabObservable;
            if (timeStamp != null)
                _timeStamps.Add(timeStamp);
        }

        public virtual LabObservable getObservable(int index)
        {
            return index >= 0 && index < _values.Count ? _values[index] : null;
        }

        /// <summary>
        /// Makes the observable of a stored raw value.
        /// </summary>
        public virtual LabObservable MakeObservable(string tag, LabUnits units, Type obType, object value)
        {
            return new StandardObservable(tag, Convert.ToDouble(value), units);
        }

        public virtual List<LabObservable> MakeObservableList()
        {
            return new List<LabObservable>(_values);
        }

        public virtual void Clear()
        {
            _values.Clear();
            _timeStamps.Clear();
        }
    }

    /// <summary>
    /// A series kept as raw values of type T, made into observables when read.
    /// </summary>
    [Serializable]
    public class LabGenericDataSet<T> : LabDataSet
    {
        protected List<T> data = new List<T>();
        protected Type _obType = typeof(T);

        public LabGenericDataSet(string tag, LabUnits units, ObservableType type) : base(tag, units, type)
        {
        }

        protected LabGenericDataSet(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            data = (List<T>)info.GetValue("LabGenericDataSet.data", typeof(List<T>));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("LabGenericDataSet.data", data);
        }

        public void AddDataPoint(T value)
        {
            data.Add(value);
        }

        public override int Count
        {
            get { return data.Count; }
        }

        public override void StoreObservable(LabObservable ob, object param = null)
        {
            AddDataPoint((T)Convert.ChangeType(ob.getValue(Units), typeof(T)));
        }

        public override LabObservable getObservable(int index)
        {
            return index >= 0 && index < data.Count ? MakeObservable(_tag, _units, _obType, data[index]) : null;
        }

        public override List<LabObservable> MakeObservableList()
        {
            List<LabObservable> list = new List<LabObservable>();
            foreach (T value in data)
                list.Add(MakeObservable(_tag, _units, _obType, value));
            return list;
        }

        public override void Clear()
        {
            base.Clear();
            data.Clear();
        }
    }

    /// <summary>
    /// The data of one step: a series per tag. Every member takes the data lock, which is
    /// re-entrant, so LockData/UnlockData can bracket several calls.
    /// </summary>
    [Serializable]
    public class LabData : ISerializable, IDeserializationCallback
    {
        protected Dictionary<string, LabDataSet> _map = new Dictionary<string, LabDataSet>();
        private readonly object _lock = new object();
        private bool _clearFlag;

        public LabData(LabAtomicStep parent)
        {
        }

        private string[] _savedTags;
        private LabDataSet[] _savedSets;

        /// <summary>
        /// The series are saved as two arrays. The sets in the array may be read after this
        /// constructor, so the map takes them once the whole graph is read (OnDeserialization).
        /// </summary>
        protected LabData(SerializationInfo info, StreamingContext context)
        {
            _savedTags = (string[])info.GetValue("LabData.tags", typeof(string[]));
            _savedSets = (LabDataSet[])info.GetValue("LabData.sets", typeof(LabDataSet[]));
        }

        void IDeserializationCallback.OnDeserialization(object sender)
        {
            for (int i = 0; i < _savedTags.Length; i++)
                _map[_savedTags[i]] = _savedSets[i];
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            lock (_lock)
            {
                info.AddValue("LabData.tags", new List<string>(_map.Keys).ToArray());
                info.AddValue("LabData.sets", new List<LabDataSet>(_map.Values).ToArray());
            }
        }

        /// <summary>
        /// Adds an empty series for the info's tag; a tag that has one keeps it.
        /// </summary>
        public virtual bool CreateObservableStorage(ObservableInfo info, Type storageType)
        {
            lock (_lock)
            {
                if (!_map.ContainsKey(info.Tag))
                    _map.Add(info.Tag, new LabDataSet(info.Tag, info.Units, info.Type));
                return true;
            }
        }

        /// <summary>
        /// Marks the data for clearing: the next store clears every series first.
        /// </summary>
        public bool ClearFlag
        {
            get { return _clearFlag; }
            set { _clearFlag = value; }
        }

        /// <summary>
        /// Empties every series and keeps them.
        /// </summary>
        public void ClearData()
        {
            lock (_lock)
            {
                foreach (LabDataSet set in _map.Values)
                    set.Clear();
                _clearFlag = false;
            }
        }

        public void LockData()
        {
            Monitor.Enter(_lock);
        }

        public void UnlockData()
        {
            Monitor.Exit(_lock);
        }

        /// <summary>
        /// Stores an observable in the series of its tag (made when missing), with an optional
        /// time stamp.
        /// </summary>
        public void StoreObservable(LabObservable obs, LabObservable timeStamp = null)
        {
            lock (_lock)
            {
                if (_clearFlag)
                    ClearData();
                LabDataSet set;
                if (!_map.TryGetValue(obs.Tag, out set))
                {
                    set = new LabDataSet(obs.Tag, obs.Unit, default(ObservableType));
                    _map.Add(obs.Tag, set);
                }
                set.StoreObservable(obs, timeStamp);
            }
        }

        /// <summary>
        /// The stored observables of a tag, in order; empty when there are none.
        /// </summary>
        public List<LabObservable> GetObservableList(string tag)
        {
            lock (_lock)
            {
                LabDataSet set;
                return tag != null && _map.TryGetValue(tag, out set) ? set.MakeObservableList() : new List<LabObservable>();
            }
        }

        /// <summary>
        /// The time stamps stored with a tag; empty when it was stored without.
        /// </summary>
        public List<LabObservable> GetTimeStamps(string tag)
        {
            lock (_lock)
            {
                LabDataSet set;
                return tag != null && _map.TryGetValue(tag, out set) ? set.TimeStamps : new List<LabObservable>();
            }
        }

        /// <summary>
        /// The stored observable of a tag at a time: found by its time stamp when the series has
        /// them, else the one at index. Null when there is none.
        /// </summary>
        public LabObservable GetObservable(string tag, LabObservable time, int index)
        {
            lock (_lock)
            {
                LabDataSet set;
                if (tag == null || !_map.TryGetValue(tag, out set))
                    return null;
                List<LabObservable> stamps = set.TimeStamps;
                if (stamps.Count > 0 && time != null)
                {
                    double usec = time.getValue(TimeUnits.usec);
                    index = stamps.FindIndex(t => Math.Abs(t.getValue(TimeUnits.usec) - usec) < 0.5);
                }
                return set.getObservable(index);
            }
        }
    }
}
