/*
 * Keeps a list of reusable objects in which the first RequestedCount entries are handed out and
 * the entries after them are free for reuse. TryGet and GetOrAdd hand out the next free entry, and
 * GetOrAdd creates one with the factory only when none is left. Clear just moves the counter back,
 * so existing objects are reused rather than removed. The static Create builds a pool and fills it
 * up front.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace OBNELIN.SPICE3.Driver
{

    public static class PreAllocatePool
    {
        public static PreAllocatePool<T> Create<T>(int? initialCapacity=null, int preAllocate=0) where T : new() => Create<T>(PreAllocatePool<T>.DefaultCtor, initialCapacity, preAllocate);
        public static PreAllocatePool<T> Create<T>(Func<T> factory, int? initialCapacity=null, int preAllocate=0)
        {
            // Capacity defaults to 4 and is raised to preAllocate, so initialCapacity 2 with
            // preAllocate 10 gives 10.
            int capacity = initialCapacity ??  4; if (capacity < preAllocate) capacity = preAllocate;
            var pool = new PreAllocatePool<T>(capacity, factory);
            pool.Allocate(preAllocate);
            return pool;
        }
    }

    public class PreAllocatePool<T> : List<T>
    {
        public readonly static Func<T> DefaultCtor = GetDefaultCtor()!;


        public int RequestedCount { get; private set; }

        private Func<T> _New=null!;
        

        /// <summary>
        /// String gets an empty-string constant; value types and types with a parameterless
        /// constructor get a compiled new; any other type yields null, so a factory must then be
        /// supplied.
        /// </summary>
        static Func<T>? GetDefaultCtor()
        {
            Type type = typeof(T);
            Expression<Func<T>>? expr = null!;

            if (type == typeof(string))
            {
                expr = Expression.Lambda<Func<T>>(Expression.Constant(string.Empty));
            }
            else if (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null)
            {
                expr = Expression.Lambda<Func<T>>(Expression.New(type));
            }

            return expr?.Compile();
        }

        public Func<T> New
        {
            get => _New;
            set => _New = value ?? DefaultCtor ?? throw new ArgumentNullException(nameof(New));
        }

        public PreAllocatePool(int capacity, Func<T>? factory = null): base(capacity)
        {
            _New = factory ?? DefaultCtor ?? throw new ArgumentNullException(nameof(factory));
        }

        public PreAllocatePool<T> Allocate(int count)
        {
            for (var i = 0; i < count; i++) Add(_New());
            return this;
        }

        public PreAllocatePool<T> Allocate() => Allocate(Capacity);

        public T RecycleLast() => this[--RequestedCount];

        public T RecycleAt(int index)
        {
            // Swaps the item with the last handed-out one so handed-out items stay contiguous:
            // with RequestedCount 3, RecycleAt(0) moves item 2 to index 0 and leaves 2 handed out.
            var r = this[index]; this[index] = this[--RequestedCount]; this[RequestedCount] = r;
            return r;
        }

        /// <summary>
        /// Hides List.Clear: items stay in the list and only the counter resets.
        /// </summary>
        public void Clear() => Clear(0);

        public void Clear(int from) => RequestedCount = from;

        public T GetOrAdd()
        {
            if (TryGet(out var instance))
            {
                return instance;
            }

            // Reached only when RequestedCount equals Count, so the added item lands at the index
            // the counter now covers.
            instance = _New();
            RequestedCount++;
            Add(instance);
            return instance;
        }

        public bool TryGet(out T instance)
        {
            var r = RequestedCount < Count;            
            instance = r ? this[RequestedCount++] : default!;
            return r;
        }
 
    }
}
