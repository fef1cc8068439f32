// Stand-in for the WeakEvent package (not served by the registry): only the members the project calls.
// An event source that holds its handlers' targets weakly, so a subscriber can be collected while subscribed.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WeakEvent
{
    public class WeakEventSource<TEventArgs>
    {
        private readonly List<(WeakReference Target, MethodInfo Method, EventHandler<TEventArgs> Static)> _handlers = new List<(WeakReference, MethodInfo, EventHandler<TEventArgs>)>();

        public void Subscribe(EventHandler<TEventArgs> handler)
        {
            if (handler == null) return;
            lock (_handlers)
            {
                foreach (var d in handler.GetInvocationList())
                    _handlers.Add(d.Target == null ? (null, d.Method, (EventHandler<TEventArgs>)d) : (new WeakReference(d.Target), d.Method, null));
            }
        }

        public void Unsubscribe(EventHandler<TEventArgs> handler)
        {
            if (handler == null) return;
            lock (_handlers)
            {
                foreach (var d in handler.GetInvocationList())
                {
                    var index = _handlers.FindLastIndex(x => x.Method == d.Method && (x.Target == null ? d.Target == null : ReferenceEquals(x.Target.Target, d.Target)));
                    if (index >= 0) _handlers.RemoveAt(index);
                }
            }
        }

        public void Raise(object sender, TEventArgs args)
        {
            var calls = new List<Action>();
            lock (_handlers)
            {
                // Handlers whose target was collected are dropped.
                _handlers.RemoveAll(x => x.Target != null && !x.Target.IsAlive);
                foreach (var h in _handlers)
                {
                    if (h.Static != null) { var s = h.Static; calls.Add(() => s(sender, args)); continue; }
                    var target = h.Target.Target;
                    if (target == null) continue;
                    var method = h.Method;
                    var call = (EventHandler<TEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<TEventArgs>), target, method);
                    calls.Add(() => call(sender, args));
                }
            }
            foreach (var call in calls) call();
        }
    }
}
