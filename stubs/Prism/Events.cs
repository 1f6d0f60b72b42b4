// Stand-in for Prism.Events (Prism.Core), which NuGet does not serve here.
// Only what the project calls: GetEvent, PubSubEvent/PubSubEvent<T> Subscribe and Publish.
// Publish runs every subscriber synchronously on the publisher's thread.
using System;
using System.Collections.Generic;

namespace Prism.Events
{
    public interface IEventAggregator
    {
        TEvent GetEvent<TEvent>() where TEvent : EventBase, new();
    }

    /// <summary>One event instance per event type, created on first request.</summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly Dictionary<Type, EventBase> events = new Dictionary<Type, EventBase>();

        public EventAggregator()
        {
        }

        public TEvent GetEvent<TEvent>() where TEvent : EventBase, new()
        {
            lock (events)
            {
                if (!events.TryGetValue(typeof(TEvent), out EventBase ev))
                {
                    ev = new TEvent();
                    events.Add(typeof(TEvent), ev);
                }
                return (TEvent)ev;
            }
        }
    }

    public abstract class EventBase
    {
        private readonly List<Delegate> subscribers = new List<Delegate>();

        private protected void AddSubscriber(Delegate action)
        {
            lock (subscribers)
            {
                subscribers.Add(action);
            }
        }

        /// <summary>A copy, so handlers may subscribe while a publish is running.</summary>
        private protected Delegate[] Subscribers()
        {
            lock (subscribers)
            {
                return subscribers.ToArray();
            }
        }
    }

    public class PubSubEvent : EventBase
    {
        public void Subscribe(Action action)
        {
            AddSubscriber(action);
        }

        public void Publish()
        {
            foreach (Delegate d in Subscribers())
            {
                ((Action)d)();
            }
        }
    }

    public class PubSubEvent<TPayload> : EventBase
    {
        public void Subscribe(Action<TPayload> action)
        {
            AddSubscriber(action);
        }

        public void Publish(TPayload payload)
        {
            foreach (Delegate d in Subscribers())
            {
                ((Action<TPayload>)d)(payload);
            }
        }
    }
}
