using System.Collections;
using System.Collections.Generic;

namespace VALVINOR.AN.Diagnostics.Helpers
{
    /// <summary>
    /// Dictionary with a primary key and any number of secondary keys, each associated with one primary key.
    /// </summary>
    public class MultiKeyDictionary<K, L, V> : IEnumerable<KeyValuePair<K, V>>
    {
        private readonly Dictionary<K, V> values = new Dictionary<K, V>();
        private readonly Dictionary<L, K> secondaryKeys = new Dictionary<L, K>();

        public int Count
        {
            get { return this.values.Count; }
        }

        public void Add(K primaryKey, V value)
        {
            this.values.Add(primaryKey, value);
        }

        /// <summary>
        /// Associates the secondary key with the primary key (replacing an earlier association).
        /// </summary>
        public void Associate(L secondaryKey, K primaryKey)
        {
            this.secondaryKeys[secondaryKey] = primaryKey;
        }

        public bool ContainsPrimaryKey(K primaryKey)
        {
            return this.values.ContainsKey(primaryKey);
        }

        public bool ContainsSecondaryKey(L secondaryKey)
        {
            return this.secondaryKeys.ContainsKey(secondaryKey);
        }

        public bool TryGetValueByPrimaryKey(K primaryKey, out V value)
        {
            return this.values.TryGetValue(primaryKey, out value);
        }

        /// <summary>
        /// Removes the value and all secondary keys associated with the primary key.
        /// </summary>
        public void RemoveByPrimaryKey(K primaryKey)
        {
            if (primaryKey == null)
            {
                return;
            }
            this.values.Remove(primaryKey);
            List<L> linked = new List<L>();
            foreach (KeyValuePair<L, K> pair in this.secondaryKeys)
            {
                if (EqualityComparer<K>.Default.Equals(pair.Value, primaryKey))
                {
                    linked.Add(pair.Key);
                }
            }
            foreach (L secondaryKey in linked)
            {
                this.secondaryKeys.Remove(secondaryKey);
            }
        }

        public void Clear()
        {
            this.values.Clear();
            this.secondaryKeys.Clear();
        }

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator()
        {
            return this.values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
