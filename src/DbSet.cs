/*
 * Tracks the entities of one type: loadedItems acts as an identity map keyed by GetKey, so each
 * key is tied to one shared instance. Adds, updates and removes are only queued by the Range
 * methods and are written when the owning context calls SaveChanges. The base-class hooks keep the
 * identity map in step with loads, inserts and removals.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MediaManager.EF
{
    public class DbSet<T> : DbSimpleQuery<T>, IDbSet
    {
        #region private members

        private readonly ConcurrentDictionary<object, T> loadedItems = new ConcurrentDictionary<object, T>();
        /// <summary>
        /// Adds and updates are deduplicated by T's own equality, while removes are deduplicated by
        /// key.
        /// </summary>
        private readonly HashSet<T> itemsToAdd = new HashSet<T>();
        private readonly ConcurrentDictionary<object, T> itemsToRemove = new ConcurrentDictionary<object, T>();
        private readonly HashSet<T> itemsToUpdate = new HashSet<T>();

        #endregion

        #region ctor

        internal DbSet(DbContext context) : base(context) { }

        #endregion

        public bool HasChanges => itemsToAdd.Count > 0 || itemsToRemove.Count > 0 || itemsToUpdate.Count > 0;

        public void AttachRange(IEnumerable<T> items)
        {
            foreach (T item in items.ToList())
            {
                var key = GetKey(item);
                // The indexer overwrites any instance already tracked under the same key.
                loadedItems[key] = item;
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            itemsToAdd.UnionWith(items);
        }

        public void RemoveRange(IEnumerable<T> items)
        {
            // TryAdd keeps the first item queued for a key and ignores later ones.
            items.ToList().ForEach(i => itemsToRemove.TryAdd(GetKey(i), i));
        }

        public void UpdateRange(IEnumerable<T> items)
        {
            itemsToUpdate.UnionWith(items);
        }

        #region inherited

        protected override T OnItemLoaded(T item)
        {
            object key = GetKey(item);
            // An item queued for removal yields default instead of the loaded item.
            if (itemsToRemove.ContainsKey(key))
                return default;

            if (loadedItems.TryGetValue(key, out T loaded))
                return loaded;

            loadedItems.TryAdd(key, item);
            return item;
        }

        protected override void OnItemInserted(T item)
        {
            object key = GetKey(item);
            loadedItems.TryRemove(key, out _);
            // After an insert, the inserted instance replaces whatever was tracked under its key.
            loadedItems.TryAdd(key, item);
        }

        protected override void OnItemRemoved(T item)
        {
            object key = GetKey(item);
            loadedItems.TryRemove(key, out _);
        }

        #endregion

        #region IDbSet

        void IDbSet.SaveChanges()
        {
            // The queues are snapshotted first, so the Internal calls work on fixed lists.
            List<T> add = itemsToAdd.ToList();
            List<T> remove = itemsToRemove.Values.ToList();
            List<T> update = itemsToUpdate.ToList();

            // The order is inserts, then updates, then removes; each queue is cleared only after
            // its call returns, so if one throws, that queue and the later ones stay pending.
            InsertRangeInternal(add);
            itemsToAdd.Clear();
            UpdateRangeInternal(update);
            itemsToUpdate.Clear();
            RemoveRangeInternal(remove);
            itemsToRemove.Clear();
        }

        #endregion
    }
}
