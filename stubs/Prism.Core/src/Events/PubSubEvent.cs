/*
 * Stand-in for the Prism.Core package (Prism.Events.EventBase, PubSubEvent, PubSubEvent<T> and
 * ThreadOption), written from its callers: Subscribe records an action with the thread it wants
 * to run on, and Publish runs every recorded action with the payload: on the publishing thread, on
 * the UI thread (posted to the aggregator's synchronization context) or on a pool thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }

    public abstract class EventBase
    {
        private readonly List<KeyValuePair<Action<object>, ThreadOption>> _subscriptions =
            new List<KeyValuePair<Action<object>, ThreadOption>>();

        public SynchronizationContext SynchronizationContext { get; set; }

        protected void InternalSubscribe(Action<object> action, ThreadOption threadOption)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            if (threadOption == ThreadOption.UIThread && SynchronizationContext == null)
                throw new InvalidOperationException("ThreadOption.UIThread needs an event aggregator made on the UI thread.");

            lock (_subscriptions)
                _subscriptions.Add(new KeyValuePair<Action<object>, ThreadOption>(action, threadOption));
        }

        protected void InternalPublish(object payload)
        {
            List<KeyValuePair<Action<object>, ThreadOption>> subscriptions;
            lock (_subscriptions)
                subscriptions = _subscriptions.ToList();

            foreach (var subscription in subscriptions)
            {
                var action = subscription.Key;
                switch (subscription.Value)
                {
                    case ThreadOption.UIThread:
                        SynchronizationContext.Post(_ => action(payload), null);
                        break;
                    case ThreadOption.BackgroundThread:
                        Task.Run(() => action(payload));
                        break;
                    default:
                        action(payload);
                        break;
                }
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public void Subscribe(Action action, ThreadOption threadOption = ThreadOption.PublisherThread)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            InternalSubscribe(_ => action(), threadOption);
        }

        public virtual void Publish()
        {
            InternalPublish(null);
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action, ThreadOption threadOption = ThreadOption.PublisherThread)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            InternalSubscribe(payload => action((TPayload)payload), threadOption);
        }

        public virtual void Publish(TPayload payload)
        {
            InternalPublish(payload);
        }
    }
}
