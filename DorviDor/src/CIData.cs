/*
 * Holds lab data for this instrument family. TTL-state observables get their own state data set,
 * and every other observable type is left to the base storage logic.
 */
using System;
using System.Runtime.Serialization;
using NORRELIXInstrumentPool;

namespace DorviDor
{
    internal class SamplingInfo
    {
        public int _SamplePeriod;
        public int _Average;
        /// <summary>
        /// SkippedPoints is accepted but not stored.
        /// </summary>
        public SamplingInfo(int SamplePeriod, int Average, int SkippedPoints)
        {
            _SamplePeriod = SamplePeriod;
            _Average = Average;
        }
    }
    [Serializable]
    public class ECData : LabData
    {
        public ECData(LabAtomicStep parent) : base(parent)
        {
        }

        protected ECData(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        public override bool CreateObservableStorage(ObservableInfo info, Type StorageType)
        {
            string name = info.Tag;
            ObservableType type = info.Type;
            LabUnits units = info.Units;

            LabDataSet obsset = null;

            // A tag already present in _map counts as success and leaves its storage unchanged, so
            // repeated calls for the same tag are harmless.
            if (_map.ContainsKey(name))
                return true;


            // TTL-state observables get a LabStateDataSet keyed by their tag, and StorageType is
            // not used on this path.
            if(type == ObservableType.ECTTLState)
            {
                obsset = new LabStateDataSet(name, units, type);
                _map.Add(name, obsset);

                return true;
            }

            // Every other observable type, including its duplicate handling and result, is decided
            // by the base class.
            return base.CreateObservableStorage(info, StorageType);
        }
    }
}
