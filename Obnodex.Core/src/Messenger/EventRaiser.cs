/*
 * Extension methods that invoke an event delegate only when it has subscribers, so raising an
 * event nobody handles does nothing. EventArgs<T> carries one typed value, set only through its
 * constructor. Because the handler arrives as a parameter, the null check and the call use the
 * same delegate value.
 */
using System;

namespace Obnodex.Core.Messenger
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }

    public static class EventRaiser
    {
        public static void Raise(this EventHandler handler, object sender)
        {
            if (handler != null)
            {
                handler(sender, EventArgs.Empty);
            }
        }

        public static void Raise<T>(this EventHandler<EventArgs<T>> handler, object sender, T value)
        {
            if (handler != null)
            {
                handler(sender, new EventArgs<T>(value));
            }
        }

        public static void Raise<T>(this EventHandler<T> handler, object sender, T value) where T : EventArgs
        {
            if (handler != null)
            {
                handler(sender, value);
            }
        }

        /// <summary>
        /// This overload is chosen over the T overload when the caller already holds an
        /// EventArgs&lt;T&gt;, so the value is not wrapped twice.
        /// </summary>
        public static void Raise<T>(this EventHandler<EventArgs<T>> handler, object sender, EventArgs<T> value)
        {
            if (handler != null)
            {
                handler(sender, value);
            }
        }
    }
}
