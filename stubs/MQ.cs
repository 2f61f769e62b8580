// Stand-in for the maker's ALBELOR.MQ library (not served by any registry): message interfaces and an in-process message bus.
using System.Runtime.ExceptionServices;

namespace ALBELOR.MQ;

public interface IMessage
{
}

public interface IEvent : IMessage
{
}

public interface ICommand : IMessage
{
}

/// <summary> A handler registered on a message bus. </summary>
public interface ISubscription
{
    IMessageBus Bus { get; }
}

/// <summary> Delivers commands and events to the handlers subscribed for their types. </summary>
public interface IMessageBus
{
    ISubscription Subscribe<T>(Action<T> handler);

    ISubscription Subscribe(Type messageType, Action<object?> handler);

    void Unsubscribe(ISubscription subscription);

    void Send(ICommand command);

    void Publish(IEvent @event);
}

/// <summary>
/// In-process bus handling one message at a time. A command sent from a handler runs at once and its exception reaches that sender;
/// an event published while a message is being handled waits until the outermost Send or Publish delivers it, in order.
/// </summary>
public class MessageBus : IMessageBus
{
    private readonly object Gate = new();
    private readonly Dictionary<Type, List<Subscription>> Handlers = [];
    private readonly Queue<IEvent> Pending = new();
    private bool Busy;

    public ISubscription Subscribe<T>(Action<T> handler) => Subscribe(typeof(T), message => handler((T)message!));

    public ISubscription Subscribe(Type messageType, Action<object?> handler)
    {
        var subscription = new Subscription(this, messageType, handler);
        lock (Gate)
        {
            if (!Handlers.TryGetValue(messageType, out var list))
            {
                Handlers.Add(messageType, list = []);
            }
            list.Add(subscription);
        }
        return subscription;
    }

    public void Unsubscribe(ISubscription subscription)
    {
        if (subscription is not Subscription own)
        {
            return;
        }
        lock (Gate)
        {
            if (Handlers.TryGetValue(own.MessageType, out var list))
            {
                list.Remove(own);
            }
        }
    }

    public void Send(ICommand command) => Handle(command);

    public void Publish(IEvent @event) => Handle(@event);

    // the outermost call runs every handler of its message and of the events queued meanwhile, then throws the first exception
    private void Handle(IMessage message)
    {
        lock (Gate)
        {
            if (Busy)
            {
                if (message is IEvent @event)
                {
                    Pending.Enqueue(@event);
                }
                else
                {
                    Deliver(message, null);
                }
                return;
            }
            var failures = new List<Exception>();
            Busy = true;
            Deliver(message, failures);
            while (Pending.TryDequeue(out var next))
            {
                Deliver(next, failures);
            }
            Busy = false;
            if (failures.Count > 0)
            {
                ExceptionDispatchInfo.Throw(failures[0]);
            }
        }
    }

    // without a list of failures the first exception reaches the sender at once
    private void Deliver(IMessage message, List<Exception>? failures)
    {
        if (Handlers.TryGetValue(message.GetType(), out var list))
        {
            foreach (var subscription in list.ToArray())
            {
                try
                {
                    subscription.Handler(message);
                }
                catch (Exception ex) when (failures is not null)
                {
                    failures.Add(ex);
                }
            }
        }
    }

    private sealed record Subscription(IMessageBus Bus, Type MessageType, Action<object?> Handler) : ISubscription;
}
