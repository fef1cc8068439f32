/*
 * Keeps up to Capacity reusable objects on a stack guarded by one lock. GetOrCreate pops an object
 * or builds a new one through the parameterless constructor, even a non-public one.
 * InsertOrDispose clears a returned object and keeps it if there is room, otherwise it disposes
 * it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace OBNELIN.SPICE3.Utils
{
    public class ObjectPool<T> : IDisposable where T : class, IDisposable, IClearable
    {
        public int Capacity { get; }
        /// <summary>
        /// Read without the lock, so it is only a snapshot.
        /// </summary>
        public int Count => _pool.Count;
        public bool IsFull { get { lock( _lock ) { return _pool.Count >= Capacity; } } }
        readonly object _lock = new object();

        readonly Stack<T> _pool;

        public ObjectPool(int maxSize, int? initialSize = null)
        {
            Capacity = maxSize;
            _pool = new Stack<T>(Capacity);
            // Prefills initialSize objects, or maxSize objects when none is given.
            for( int i = 0; i < (initialSize ?? maxSize); ++i )
                _pool.Push((T)Activator.CreateInstance(typeof(T), true));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool InsertOrDispose(T val)
        {
            lock( _lock )
                if( _pool.Count < Capacity ) {
                    val.Clear();
                    _pool.Push(val);
                    return true;
                }
            // Disposal of an object that did not fit happens after the lock is released.
            val.Dispose();
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T GetOrCreate()
        {
            lock(_lock)
                return _pool.Count>0 ? _pool.Pop() : (T)Activator.CreateInstance(typeof(T), true);
        }

        public void Dispose()
        {
            lock(_lock)
            _pool.Clear();
        }
    }
}
