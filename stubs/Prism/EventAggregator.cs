// Stand-in for Prism.Events (Prism is not served by a registry): an event aggregator whose events
// deliver published payloads to their subscribers. Subscribers are held strongly until they
// unsubscribe (keepSubscriberReferenceAlive is accepted for every call form).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prism.Events
{
    /// <summary>
    /// Holds one event object per type. On publish, an event copies its subscription list and
    /// delivers the payload to each subscription that passes its filter, on the thread its option
    /// names. Unlike Prism, the UI-thread context comes from the subscriber at subscription time,
    /// not from the aggregator when it was created.
    /// </summary>
    public enum ThreadOption
    {
        /// <summary>On the publisher's thread.</summary>
        PublisherThread,
        /// <summary>On the thread whose synchronization context was current when subscribing (the UI thread).</summary>
        UIThread,
        /// <summary>On a thread-pool thread.</summary>
        BackgroundThread,
    }

    /// <summary>
    /// Prism's token is also disposable and unsubscribes on Dispose; this one only identifies a
    /// subscription.
    /// </summary>
    public sealed class SubscriptionToken : IEquatable<SubscriptionToken>
    {
        private readonly Guid _token = Guid.NewGuid();

        public bool Equals(SubscriptionToken other) => other != null && _token == other._token;

        public override bool Equals(object obj) => obj is SubscriptionToken other && Equals(other);

        public override int GetHashCode() => _token.GetHashCode();
    }

    public interface IEventAggregator
    {
        TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
    }

    /// <summary>
    /// One instance of each event type, created on first use.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> _events = new Dictionary<Type, EventBase>();

        public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
        {
            lock (_events)
            {
                if (!_events.TryGetValue(typeof(TEventType), out var existing))
                {
                    existing = new TEventType();
                    _events[typeof(TEventType)] = existing;
                }
                return (TEventType)existing;
            }
        }
    }

    public abstract class EventBase
    {
        private protected sealed class Subscription
        {
            public SubscriptionToken Token;
            public Delegate Action;
            public Action<object> Invoke;
            public Func<object, bool> Filter;
            public ThreadOption ThreadOption;
            public SynchronizationContext Context;
        }

        private readonly List<Subscription> _subscriptions = new List<Subscription>();

        private protected SubscriptionToken InternalSubscribe(Delegate action, Action<object> invoke, Func<object, bool> filter, ThreadOption threadOption)
        {
            var subscription = new Subscription
            {
                Token = new SubscriptionToken(),
                Action = action,
                Invoke = invoke,
                Filter = filter,
                ThreadOption = threadOption,
                Context = SynchronizationContext.Current,
            };
            lock (_subscriptions) _subscriptions.Add(subscription);
            return subscription.Token;
        }

        private protected void InternalPublish(object payload)
        {
            Subscription[] subscriptions;
            lock (_subscriptions) subscriptions = _subscriptions.ToArray();
            foreach (var subscription in subscriptions)
            {
                if (subscription.Filter != null && !subscription.Filter(payload)) continue;
                switch (subscription.ThreadOption)
                {
                    // A UIThread subscription made while no synchronization context was current
                    // falls to the default case and runs on the publisher's thread; Prism instead
                    // throws at subscription when its event has no synchronization context.
                    case ThreadOption.UIThread when subscription.Context != null:
                        subscription.Context.Post(_ => subscription.Invoke(payload), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => subscription.Invoke(payload));
                        break;
                    default:
                        subscription.Invoke(payload);
                        break;
                }
            }
        }

        private protected void InternalUnsubscribe(Delegate action)
        {
            // Removes every subscription made with this delegate; Prism removes only the first one
            // found.
            lock (_subscriptions) _subscriptions.RemoveAll(x => Equals(x.Action, action));
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions) _subscriptions.RemoveAll(x => x.Token.Equals(token));
        }

        public virtual bool Contains(SubscriptionToken token)
        {
            lock (_subscriptions) return _subscriptions.Any(x => x.Token.Equals(token));
        }
    }

    /// <summary>
    /// Event without payload.
    /// </summary>
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action)
            => Subscribe(action, ThreadOption.PublisherThread, false);

        public SubscriptionToken Subscribe(Action action, ThreadOption threadOption)
            => Subscribe(action, threadOption, false);

        public SubscriptionToken Subscribe(Action action, bool keepSubscriberReferenceAlive)
            => Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive);

        public virtual SubscriptionToken Subscribe(Action action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
            => InternalSubscribe(action ?? throw new ArgumentNullException(nameof(action)), _ => action(), null, threadOption);

        public virtual void Publish() => InternalPublish(null);

        public virtual void Unsubscribe(Action subscriber) => InternalUnsubscribe(subscriber);
    }

    /// <summary>
    /// Event with a payload; a filter lets a subscriber receive only some payloads.
    /// </summary>
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action)
            => Subscribe(action, ThreadOption.PublisherThread, false, null);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption)
            => Subscribe(action, threadOption, false, null);

        public SubscriptionToken Subscribe(Action<TPayload> action, bool keepSubscriberReferenceAlive)
            => Subscribe(action, ThreadOption.PublisherThread, keepSubscriberReferenceAlive, null);

        public SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive)
            => Subscribe(action, threadOption, keepSubscriberReferenceAlive, null);

        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TPayload> filter)
            => InternalSubscribe(action ?? throw new ArgumentNullException(nameof(action)),
                payload => action((TPayload)payload),
                filter == null ? null : payload => filter((TPayload)payload),
                threadOption);

        public virtual void Publish(TPayload payload) => InternalPublish(payload);

        public virtual void Unsubscribe(Action<TPayload> subscriber) => InternalUnsubscribe(subscriber);
    }
}
