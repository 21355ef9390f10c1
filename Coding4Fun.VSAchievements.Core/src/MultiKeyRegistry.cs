using System;
using System.Collections.Generic;
using System.Linq;

namespace Coding4Fun.VSAchievements.Core
{
    /// <summary>
    /// Registrations of keys, each under its own cookie; one key may be registered many times.
    /// A context made from it holds one item per distinct key, shared by that key's cookies.
    /// </summary>
    public class MultiKeyRegistry<T>
    {
        private readonly object sync = new object();
        private readonly Dictionary<IRegistrationCookie, T> keysByCookie = new Dictionary<IRegistrationCookie, T>();

        public IRegistrationCookie Register(T key)
        {
            var cookie = new Cookie();
            lock (sync)
            {
                keysByCookie.Add(cookie, key);
            }
            return cookie;
        }

        /// <summary>
        /// A null cookie (from a controller that never started) is ignored.
        /// </summary>
        public void Remove(IRegistrationCookie cookie)
        {
            if (cookie == null)
            {
                return;
            }
            lock (sync)
            {
                keysByCookie.Remove(cookie);
            }
        }

        /// <summary>
        /// Takes a snapshot of the registrations, so a context read on a worker thread is not
        /// changed by later calls to Register or Remove.
        /// </summary>
        public RegistryContext<TItem> GetRegistrationContext<TItem>(Func<T, TItem> factory)
        {
            KeyValuePair<IRegistrationCookie, T>[] registrations;
            lock (sync)
            {
                registrations = keysByCookie.ToArray();
            }
            return new RegistryContext<TItem>(registrations, factory);
        }

        public class RegistryContext<TItem>
        {
            private readonly Dictionary<T, TItem> itemsByKey = new Dictionary<T, TItem>();
            private readonly Dictionary<IRegistrationCookie, TItem> itemsByCookie = new Dictionary<IRegistrationCookie, TItem>();

            internal RegistryContext(IEnumerable<KeyValuePair<IRegistrationCookie, T>> registrations, Func<T, TItem> factory)
            {
                foreach (var registration in registrations)
                {
                    TItem item;
                    if (!itemsByKey.TryGetValue(registration.Value, out item))
                    {
                        item = factory(registration.Value);
                        itemsByKey.Add(registration.Value, item);
                    }
                    itemsByCookie.Add(registration.Key, item);
                }
            }

            public IEnumerable<TItem> Values
            {
                get { return itemsByKey.Values; }
            }

            /// <summary>
            /// The item of a cookie registered after the snapshot is the default value.
            /// </summary>
            public TItem GetItem(IRegistrationCookie cookie)
            {
                TItem item;
                itemsByCookie.TryGetValue(cookie, out item);
                return item;
            }
        }

        private class Cookie : IRegistrationCookie
        {
        }
    }
}
