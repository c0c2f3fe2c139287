// Stands in for Xamarin.Forms.MessagingCenter: typed messages by name, subscribers held weakly as in Xamarin.Forms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Xamarin.Forms
{
    /// <summary>
    /// Routes messages by a key made of the message name, the sender's generic type and the
    /// argument type (null for the overloads without args), so a Send reaches only subscriptions
    /// made with exactly the same generic types. The static methods forward to the single Instance
    /// through the explicit interface members, which check arguments and build the Key. All
    /// subscriptions sit in one dictionary locked on itself. Send and Unsubscribe prune entries
    /// whose subscriber or weakly held target has been collected. Send runs callbacks from a copied
    /// list outside the lock and rechecks membership before each one, so a subscription removed by
    /// an earlier callback in the same Send is skipped.
    /// </summary>
    public interface IMessagingCenter
    {
        void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class;
        void Send<TSender>(TSender sender, string message) where TSender : class;
        void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class;
        void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class;
        void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class;
        void Unsubscribe<TSender>(object subscriber, string message) where TSender : class;
    }

    public class MessagingCenter : IMessagingCenter
    {
        public static IMessagingCenter Instance { get; } = new MessagingCenter();

        sealed class Key : IEquatable<Key>
        {
            public readonly string Message;
            public readonly Type SenderType;
            public readonly Type ArgType;

            public Key(string message, Type senderType, Type argType)
            {
                Message = message;
                SenderType = senderType;
                ArgType = argType;
            }

            public bool Equals(Key other) => other != null && Message == other.Message && SenderType == other.SenderType && ArgType == other.ArgType;
            public override bool Equals(object obj) => Equals(obj as Key);
            public override int GetHashCode() => HashCode.Combine(Message, SenderType, ArgType);
        }

        sealed class Subscription
        {
            readonly WeakReference m_Subscriber;
            readonly WeakReference m_WeakTarget;
            readonly Delegate m_StrongDelegate;
            readonly MethodInfo m_Method;
            readonly Func<object, bool> m_Filter;

            public Subscription(object subscriber, Delegate callback, Func<object, bool> filter)
            {
                m_Subscriber = new WeakReference(subscriber);
                m_Filter = filter;
                m_Method = callback.GetMethodInfo();
                // A callback on the subscriber itself does not keep it alive; a closure is kept as it is.
                if (callback.Target != null && ReferenceEquals(callback.Target, subscriber))
                    m_WeakTarget = new WeakReference(callback.Target);
                else
                    m_StrongDelegate = callback;
            }

            public object Subscriber => m_Subscriber.Target;
            public bool IsAlive => m_Subscriber.IsAlive && (m_WeakTarget == null || m_WeakTarget.IsAlive);

            public void Invoke(object sender, object[] args)
            {
                if (m_Filter != null && !m_Filter(sender))
                    return;
                object target = m_StrongDelegate != null ? null : m_WeakTarget.Target;
                if (m_StrongDelegate == null && target == null)
                    return;
                try
                {
                    if (m_StrongDelegate != null)
                        m_StrongDelegate.DynamicInvoke(args);
                    else
                        m_Method.Invoke(target, args);
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }

        readonly Dictionary<Key, List<Subscription>> m_Subscriptions = new Dictionary<Key, List<Subscription>>();

        public static void Send<TSender, TArgs>(TSender sender, string message, TArgs args) where TSender : class => Instance.Send(sender, message, args);
        public static void Send<TSender>(TSender sender, string message) where TSender : class => Instance.Send(sender, message);

        public static void Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source = null) where TSender : class
            => Instance.Subscribe(subscriber, message, callback, source);

        public static void Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source = null) where TSender : class
            => Instance.Subscribe(subscriber, message, callback, source);

        public static void Unsubscribe<TSender, TArgs>(object subscriber, string message) where TSender : class => Instance.Unsubscribe<TSender, TArgs>(subscriber, message);
        public static void Unsubscribe<TSender>(object subscriber, string message) where TSender : class => Instance.Unsubscribe<TSender>(subscriber, message);

        void IMessagingCenter.Send<TSender, TArgs>(TSender sender, string message, TArgs args)
        {
            if (sender == null)
                throw new ArgumentNullException(nameof(sender));
            InnerSend(message, typeof(TSender), typeof(TArgs), sender, new object[] { sender, args });
        }

        void IMessagingCenter.Send<TSender>(TSender sender, string message)
        {
            if (sender == null)
                throw new ArgumentNullException(nameof(sender));
            InnerSend(message, typeof(TSender), null, sender, new object[] { sender });
        }

        void IMessagingCenter.Subscribe<TSender, TArgs>(object subscriber, string message, Action<TSender, TArgs> callback, TSender source)
        {
            if (subscriber == null)
                throw new ArgumentNullException(nameof(subscriber));
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            Func<object, bool> filter = source == null ? (Func<object, bool>)null : sender => ReferenceEquals(sender, source);
            InnerSubscribe(new Key(message, typeof(TSender), typeof(TArgs)), new Subscription(subscriber, callback, filter));
        }

        void IMessagingCenter.Subscribe<TSender>(object subscriber, string message, Action<TSender> callback, TSender source)
        {
            if (subscriber == null)
                throw new ArgumentNullException(nameof(subscriber));
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            Func<object, bool> filter = source == null ? (Func<object, bool>)null : sender => ReferenceEquals(sender, source);
            InnerSubscribe(new Key(message, typeof(TSender), null), new Subscription(subscriber, callback, filter));
        }

        void IMessagingCenter.Unsubscribe<TSender, TArgs>(object subscriber, string message) => InnerUnsubscribe(new Key(message, typeof(TSender), typeof(TArgs)), subscriber);

        void IMessagingCenter.Unsubscribe<TSender>(object subscriber, string message) => InnerUnsubscribe(new Key(message, typeof(TSender), null), subscriber);

        // Forgets every subscription (tests).
        public static void ClearSubscribers()
        {
            var center = (MessagingCenter)Instance;
            lock (center.m_Subscriptions)
                center.m_Subscriptions.Clear();
        }

        void InnerSend(string message, Type senderType, Type argType, object sender, object[] args)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            var key = new Key(message, senderType, argType);
            List<Subscription> snapshot;
            lock (m_Subscriptions)
            {
                if (!m_Subscriptions.TryGetValue(key, out List<Subscription> list))
                    return;
                list.RemoveAll(s => !s.IsAlive);
                snapshot = list.ToList();
            }
            foreach (Subscription subscription in snapshot)
            {
                bool stillSubscribed;
                lock (m_Subscriptions)
                    stillSubscribed = m_Subscriptions.TryGetValue(key, out List<Subscription> current) && current.Contains(subscription);
                if (stillSubscribed && subscription.Subscriber != null)
                    subscription.Invoke(sender, args);
            }
        }

        void InnerSubscribe(Key key, Subscription subscription)
        {
            if (key.Message == null)
                throw new ArgumentNullException("message");
            lock (m_Subscriptions)
            {
                if (!m_Subscriptions.TryGetValue(key, out List<Subscription> list))
                    m_Subscriptions[key] = list = new List<Subscription>();
                list.Add(subscription);
            }
        }

        void InnerUnsubscribe(Key key, object subscriber)
        {
            if (subscriber == null)
                throw new ArgumentNullException(nameof(subscriber));
            if (key.Message == null)
                throw new ArgumentNullException("message");
            lock (m_Subscriptions)
            {
                if (!m_Subscriptions.TryGetValue(key, out List<Subscription> list))
                    return;
                list.RemoveAll(s => !s.IsAlive || ReferenceEquals(s.Subscriber, subscriber));
                if (list.Count == 0)
                    m_Subscriptions.Remove(key);
            }
        }
    }
}
