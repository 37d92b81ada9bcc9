/*
 * Holds a series of 32-bit state words and turns them into state observables on demand. Words
 * arrive through StoreObservable and leave through MakeObservableList or getObservable, both of
 * which call MakeObservable. A map from tag to bit settings is kept alongside and edited through
 * AddBitState, RemoveBitState and ClearBitStates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviDor
{
    [Serializable]
    public class LabStateDataSet : NORRELIXInstrumentPool.LabGenericDataSet<UInt32>
    {
        // make map for getting individual bits
        private Dictionary<string, bitInfo> maskMap = new Dictionary<string, bitInfo>();

        public LabStateDataSet(string tag, NORRELIXInstrumentPool.LabUnits units, NORRELIXInstrumentPool.ObservableType type) : base(tag, units, type)
        {
        }

        /// <summary>
        /// The serialization constructor restores only what the base class reads back.
        /// </summary>
        protected LabStateDataSet(System.Runtime.Serialization.SerializationInfo info,
           System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

        // Make mask
        public static UInt32 MakeMask(int bitIndex, int numberOfBit)
        {
            // Sets numberOfBit consecutive bits from bitIndex upward. For example, bitIndex 2 and
            // numberOfBit 3 set bits 2, 3 and 4, giving 0x1C (28). A count of zero or less gives
            // 0.
            UInt32 one = 1;
            UInt32 Mask = 0;
            for (int i = bitIndex; i < bitIndex + numberOfBit; i++)
            {
                Mask = Mask | (one << i);
            }
            return Mask;
        }

        public override List<NORRELIXInstrumentPool.LabObservable> MakeObservableList()
        {
            // Takes an array snapshot, then makes one observable per stored word in order; entries
            // are null when the units are not numerical.
            UInt32[] realArray = data.ToArray();
            List<NORRELIXInstrumentPool.LabObservable> list = new List<NORRELIXInstrumentPool.LabObservable>();

            // individual items
            for (int i = 0; i < data.Count; i++)
            {
                NORRELIXInstrumentPool.LabObservable ob = MakeObservable(_tag, _units, _obType, realArray[i]);
                list.Add(ob);
            }

            return list;
        }

        public override NORRELIXInstrumentPool.LabObservable getObservable(int index)
        {
            return MakeObservable(_tag, _units, _obType, data[index]);
        }

        public override NORRELIXInstrumentPool.LabObservable MakeObservable(string tag, NORRELIXInstrumentPool.LabUnits units, Type obType, object value)
        {
            // Any value other than a boxed UInt32 yields null, so callers must handle null.
            if (value is UInt32)
            {
                NORRELIXInstrumentPool.LabObservable ob = null;
                if (units is NORRELIXInstrumentPool.NumericalUnits)
                {
                    // init first before set value
                    ob = new StateObservable((UInt32)value);
                    ob.Unit = units;
                    ob.Tag = tag;
                }
                return ob;
            }
            return null;
        }

        public void AddBitState(string tag, UInt16 bit, UInt16 bitNumber)
        {
            // A duplicate tag is ignored, and the first registration keeps its settings.
            if (maskMap.ContainsKey(tag)) return;

            bitInfo info;
            info.bit = bit;
            info.bitNumber = bitNumber;
            maskMap.Add(tag, info);
        }

        public bool RemoveBitState(string tag)
        {
            // Returns false when the tag was never registered.
            return maskMap.Remove(tag);
        }

        public void ClearBitStates()
        {
            maskMap.Clear();
        }

        public override void StoreObservable(NORRELIXInstrumentPool.LabObservable ob, object param = null)
        {
            // Reads the value in this set's Units and appends it as a 32-bit state word.
            AddDataPoint((UInt32)ob.getValue(Units));
        }

        /// <summary>
        /// Keeps the bit and bitNumber arguments exactly as AddBitState received them.
        /// </summary>
        struct bitInfo
        {
            public UInt16 bit;
            public UInt16 bitNumber;
        };
    }
}
