/*
 * Holds tagged collections of LabDataPoint readings: a base set keeps its points in one ordered
 * list, and a derived set also owns a list of child sets that can be found by reference or by tag.
 * The child list is created on the first addSet, so lookups and removals before that return null,
 * 0 or false instead of throwing. Threads sharing a derived set bracket access with LockData and
 * UnlockData, which use a lazily created Mutex and a lock counter, and each lock has to be
 * released on the thread that took it.
 */
using System;
using System.Collections.Generic;
using NORRELIXInstrumentPool;
using System.Threading;
using System.Linq;

namespace DorviDor
{
    [Serializable()]
    public class ECBaseDataSet
    {
        private string tag;
        private string description;
        /// <summary>
        /// Points kept in insertion order; the indexer, ToArray and Size all read this one list,
        /// and both constructors create it empty.
        /// </summary>
        private List<LabDataPoint> data;

        public string Tag
        {
            get { return tag;}
            set { tag = value;}
        }

        public string Description
        {
            get { return description; }
            set { description = value;}
        }

        public int Size
        {
            get
            {
                // Returns -1 when no list is held, so callers can tell a missing list apart from
                // an empty one, which gives 0.
                if (data == null)
                {
                    return -1;
                }
                return data.Count;
            }
        }

        public void AddArray(LabDataPoint[] array)
        {
            // Appends each element in array order after the existing points, so adding {p1, p2} to
            // a set holding {p0} gives {p0, p1, p2}.
            for (int i = 0; i < array.Count(); i++)
                data.Add(array[i]);
        }

        public LabDataPoint[] ToArray()
        {
            return data.ToArray();
        }

        public ECBaseDataSet()
        {
            data = new List<LabDataPoint>();
            tag = "";
        }

        public ECBaseDataSet(string _tag)
        {
            data = new List<LabDataPoint>();
            tag = _tag;
        }

        private void SetDescription(string _description)
        {
            description = _description;
        }

        /// <summary>
        /// Does nothing here; ECDataSet overrides it to drop its child sets, while ClearAllPoints
        /// is what empties the points.
        /// </summary>
        public virtual void RemoveAll()
        {
        }

        public void AddDataPoint(LabDataPoint pt)
        {
            data.Add(pt);
        }

        public LabDataPoint this[int index]
        {
            get
            {
                return data[index];
            }
            set
            {
                data[index] = value;
            }
        }

        public void ClearAllPoints()
        {
            data.Clear();
        }


        /// <summary>
        /// A base set has no children, so the set operations report false; ECDataSet overrides them
        /// to act on its child list.
        /// </summary>
        public virtual Boolean addSet(ECBaseDataSet set)
        {
            return false;
        }

        public virtual Boolean removeSet(ECBaseDataSet set)
        {
            return false;
        }


        public virtual Boolean removeSet(string _tag)
        {
            return false;
        }

    }


    [Serializable()]
    public class ECDataSet : ECBaseDataSet
    {
        /// <summary>
        /// Child sets, left null until the first addSet; every reader checks for null before using
        /// it.
        /// </summary>
        private List<ECBaseDataSet> setList;
        [NonSerialized]
        private Mutex _mutex;
        /// <summary>
        /// Number of LockData calls minus UnlockData calls.
        /// </summary>
        private int nCount;

        public ECDataSet()
        {
        }

        public ECDataSet(string _tag)
            : base(_tag)
        {
        }

        public int getSize()
        {
            if (setList == null)
            {
                return 0;
            }
            return setList.Count;
        }

        public ECBaseDataSet getSet(int i)
        {
            return setList[i];
        }

        public override Boolean addSet(ECBaseDataSet _set)
        {
            if(setList == null)
            {
                setList = new List<ECBaseDataSet>();
            }
            // Duplicates are accepted, so adding the same set twice stores it twice, and the call
            // always reports true.
            setList.Add(_set);
            return true;
        }

        public ECBaseDataSet getSet(string _tag)
        {
            if (setList == null)
            {
                return null;
            }
            ECBaseDataSet retSet = null;
            // Linear search that keeps the first match in insertion order; with children tagged A,
            // B, A, a lookup for A returns the first one.
            for (int nIndex = 0; nIndex < setList.Count; nIndex++)
            {
                if (setList[nIndex].Tag.CompareTo(_tag) == 0)
                {
                    retSet = setList[nIndex];
                    break;
                }

            }
            return retSet;
        }



        public override Boolean removeSet(ECBaseDataSet _set)
        {
            if (setList == null)
                return false;
            return setList.Remove(_set);
        }



        /// <summary>
        /// Only the first set with the tag is removed, so the A, B, A example leaves B, A; false
        /// comes back when no tag matches.
        /// </summary>
        public override Boolean removeSet(string _tag)
        {
            ECBaseDataSet rmSet = getSet(_tag);
            bool bRemove = true;
            if (rmSet == null) return false;

            bRemove = setList.Remove(rmSet);
            return bRemove;
        }

        public override void RemoveAll()
        {
            if (setList != null)
            {
                // Empties only the child list; this set's own points stay in place.
                setList.RemoveRange(0, setList.Count);
            }
        }


        public void LockData()
        {
            
            // The mutex is created lazily because it is not serialized, so a deserialized set
            // starts without one. Only the first thread's mutex is kept, so threads racing here
            // all wait on the same one.
            if(_mutex == null)
            {
                Interlocked.CompareExchange(ref _mutex, new Mutex(false), null);
            }

	        /*In order to provide a mutex between data receive threads and GUI thread,
	        we have to lock and unlock the mutex in the same thread. Otherwise, an
	        exception will be caught. So we have to use the overide function WaitOne(0),
	        which indicates that the method try to acquire the ownership once. if false,
	        we have to call WaitOne() again to acquire the ownership if someone else
	        leave the mutex. */

	        int tid = AppDomain.GetCurrentThreadId();
	        int dotTid = Thread.CurrentThread.ManagedThreadId;
	        // A Mutex is reentrant for the thread that owns it, so a nested LockData on the same
	        // thread succeeds at once, and each such call needs its own UnlockData.
	        bool bRet = _mutex.WaitOne(0);
            if (bRet == false)
            {
                _mutex.WaitOne();
            }
            // Incremented only after ownership is held.
            nCount++;
        }

        public void UnlockData()
        {
            try
            {
                if (_mutex == null)
                {
                    Interlocked.CompareExchange(ref _mutex, new Mutex(false), null);
                }

                nCount--;
                int tid = AppDomain.GetCurrentThreadId();
                int dotTid = Thread.CurrentThread.ManagedThreadId;
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; the catches below swallow that, so an unmatched unlock returns
                // quietly.
                _mutex.ReleaseMutex();
            }
            catch(AbandonedMutexException)
            {
            }
            catch (ApplicationException)
            {
            }
            catch (SynchronizationLockException)
            {
            }
        }
    }
}
