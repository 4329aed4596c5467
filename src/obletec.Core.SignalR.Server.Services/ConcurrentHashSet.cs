/*
 * A thread-safe set built on a ConcurrentDictionary whose keys are the members and whose byte
 * values are ignored.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace obletec.Core.SignalR.Server.Services
{
    internal class ConcurrentHashSet<T> : IEnumerable<T>
    {
        private readonly ConcurrentDictionary<T, byte> _dictionary =
            new ConcurrentDictionary<T, byte>();

        /// <summary>
        /// Returns false and changes nothing when the item is already present; Remove likewise
        /// returns false when the item was absent.
        /// </summary>
        public bool Add(T item) => _dictionary.TryAdd(item, 0);

        public bool Remove(T item) => _dictionary.TryRemove(item, out _);

        /// <summary>
        /// Returns true if the ConcurrentHashSet is empty.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return _dictionary.IsEmpty;
            }
        }

        public IEnumerator<T> GetEnumerator() => _dictionary.Keys.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            => GetEnumerator();
    }
}
