/*
 * Manages a fixed set of integer list ids split into a FIFO queue of free ids and a set of ids in
 * use. Callers acquire ids, either an exact count or a min/max range, and later release them back
 * to the end of the free queue. `_count` tracks how many ids the pool owns in total, so requests
 * larger than the pool throw, while requests that only lack free ids return an empty list. Ids can
 * be added or removed only while free, and `Clone` gives an independent copy of both collections.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace OBNELIN.Marker.Job.Executor
{   // the ListPool is the container of list ids

    public class ListPool  
    {
        /// <summary>
        /// Equals free plus used ids. `AddList`, `RemoveList`, `Clear` and the constructors keep
        /// this in step, and acquire and release only move ids between the two collections.
        /// </summary>
        private int _count;   // number of resources in this pool
        private readonly Queue<int> _freeIDs;
        private readonly HashSet<int> _usedIDs; 

        public PoolType PoolType { get; } 
        public int Count { get => _count; }

        //======================
        //constructors
        public ListPool(PoolType poolType)
        {
            PoolType = poolType;
            _freeIDs = new Queue<int>();
            _usedIDs = new HashSet<int>();
        }
        /// <summary>
        /// All given ids start free, queued in list order.
        /// </summary>
        public ListPool(PoolType poolType, List<int> ids) : this(poolType)
        {
            _count = ids.Count;
            foreach (var id in ids) _freeIDs.Enqueue(id);
        }
        /// <summary>
        /// Copies both collections, so the new pool does not share state with the sources; the
        /// total is recomputed from their sizes.
        /// </summary>
        public ListPool(PoolType poolType, Queue<int> freeIds, HashSet<int> usedIds)
        {
            PoolType = poolType;
            _freeIDs = new Queue<int>(freeIds);
            HashSet<int> usedSet = new HashSet<int>();
            foreach (var id in usedIds) usedSet.Add(id);
            _usedIDs = usedSet
                ;
            _count = _freeIDs.Count + _usedIDs.Count;
        }
        public ListPool Clone()
        {
            // Acquiring or releasing on the clone leaves this pool unchanged.
            return new ListPool(PoolType, _freeIDs, _usedIDs);
        }
        public List<int> GetFreeIDs()
        {
            var q = _freeIDs;
            var q1 = new List<int>(q.Count);
            foreach (var id in q) q1.Add(id);
            return q1;
        }
        /// <summary>
        /// Free and used ids merged and sorted ascending, so queue order is not visible here.
        /// </summary>
        public List<int> GetAllIDs()
        {
            var q = _freeIDs;
            var q1 = new List<int>(q.Count);
            foreach (var id in q) q1.Add(id);
            var allIds = q1;
            allIds.AddRange(_usedIDs);
            allIds.Sort();
            return allIds;
        }
        public int GetUsedIdCount()
        {
            return _usedIDs.Count;
        }

        /// <summary>
        /// Empties the pool completely, including ids still marked in use.
        /// </summary>
        public void Clear()
        {
            _freeIDs.Clear();
            _usedIDs.Clear();
            _count = 0;
        }
        //======================
        // small tasks like add, remove etc

        public void AddList(int listID)
        {
            // An id already owned, whether free or in use, is rejected so it cannot be handed out
            // twice.
            if (_freeIDs.Contains(listID))
                throw new ArgumentException(string.Format("list {0} is already into the pool...", listID));   // this could only disturb (not break) the system
            if (_usedIDs.Contains(listID))
                throw new ArgumentException(string.Format("list {0} is already into the pool...", listID));   // this could only disturb (not break) the system

            _freeIDs.Enqueue(listID);
            _count++;
        }
        /// <summary>
        /// Only free ids can be removed. The queue is rebuilt without the id, and the remaining ids
        /// keep their order.
        /// </summary>
        public void RemoveList(int listID)
        {
            if (_usedIDs.Contains(listID))
                throw new ApplicationException(string.Format("Trying to remove an in-use list with id {0}", listID));   // breaks the system badly if happens...
            if (!_freeIDs.Contains(listID))
                throw new ApplicationException(string.Format("Trying to remove a non-existent list with id {0}", listID));   // breaks the system badly if happens...

            var tmpList = new List<int>(_freeIDs);
            _freeIDs.Clear();
            foreach (var id in tmpList)
            {
                if (id == listID) continue;
                _freeIDs.Enqueue(id);
            }
            _count--;
        }
        //======================
        // tasks

        public List<int> Acquire(int nreqIDs)
        {   
            // Throws when the request exceeds the pool's total size, but returns an empty list
            // when only free ids are short. Example: a pool of 5 with 3 free returns nothing for
            // `Acquire(4)` and throws for `Acquire(6)`. Ids come from the front of the queue.
            List<int> reqIDs = new List<int>();
            if (nreqIDs > _count)
                throw new ApplicationException(string.Format("A jobElement is trying to acquire {0} list(s) from the '{1}' pool, but the pool itself has {2} items...", nreqIDs, PoolType, _count));

            if (_freeIDs.Count < nreqIDs)
                return reqIDs;     // 0 item when this pool is not available - not enough free space
            for (int i =0; i< nreqIDs; i++)
            {
                int id = _freeIDs.Dequeue();
                _usedIDs.Add(id);
                reqIDs.Add(id);
            }
            return reqIDs;
        }
        /// <summary>
        /// Takes as many free ids as possible up to `maxReqIDs`, but only if at least `minReqIDs`
        /// are free. Example: with min 2 and max 5, 7 free ids yield 5, 3 free yield 3, and 1 free
        /// yields an empty list.
        /// </summary>
        public List<int> Acquire(int minReqIDs, int maxReqIDs)
        {
            if (minReqIDs > maxReqIDs)
                throw new ArgumentException(string.Format("A jobElement is trying to acquire,  error minReqIDs ({0}) >  maxReqIDs ({1})", minReqIDs, maxReqIDs));
            if (minReqIDs > _count)
                throw new ApplicationException(string.Format("A jobElement is trying to acquire at least {0} list(s) from the '{1}' pool, but the pool itself has {2} items...", minReqIDs, PoolType, _count));
            List<int> reqIDs = new List<int>();
            if (_freeIDs.Count < minReqIDs)
                return reqIDs;     // 0 item when this pool is not available - not enough free space

            int nToReturn = Math.Min(maxReqIDs, _freeIDs.Count);
            for (int i = 0; i < nToReturn; i++)
            {
                int id = _freeIDs.Dequeue();
                _usedIDs.Add(id);
                reqIDs.Add(id);
            }
            return reqIDs;
        }

        public void Release(List<int> listIDs)
        {
            //preliminary check
            foreach(var id in listIDs)
            {
                // Every id is checked before any is moved, so an unknown id throws with the pool
                // unchanged.
                if (!_usedIDs.Contains(id)) // item released when in pool; pool is broken...
                    throw new ApplicationException(string.Format("Trying to release an unknown list with id {0}", id));
            }
            // actual loop
            foreach (var id in listIDs)
            {
                // Released ids go to the back of the queue and are handed out after the ids that
                // were already free.
                _usedIDs.Remove(id);
                _freeIDs.Enqueue(id);
            }
        }

        public string GetDebugString()
        {
            // The doubled brace in the format string prints a single `{`; the later appends are
            // plain text.
            StringBuilder sb = new StringBuilder(string.Format("type='{0}', freeIDs={{ ", PoolType));
            sb.Append(string.Join(",", _freeIDs));
            sb.Append(" }, usedIDs={ ");
            sb.Append(string.Join(",", _usedIDs));
            sb.Append(" }");

            return sb.ToString();
        }
    }
}
