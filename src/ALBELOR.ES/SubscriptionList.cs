/*
 * Collects subscriptions so they can be released together: Dispose unsubscribes each one from its
 * own bus, then drops the list.
 */
using ALBELOR.MQ;
using System;
using System.Collections.Generic;

namespace ALBELOR.ES
{
    public class SubscriptionList : IDisposable
    {
        List<ISubscription> _Subscriptions;

        public void Add(ISubscription subscription)
        {
            (_Subscriptions ??= new()).Add(subscription);
        }

        public void Dispose()
        {
            if (_Subscriptions != null)
            {
                foreach (var subscription in _Subscriptions)
                {
                    subscription.Bus.Unsubscribe(subscription);
                }
                // Clearing the list makes a second Dispose do nothing, and a later Add starts a
                // new list.
                _Subscriptions = null;
            }
        }
    }
}
