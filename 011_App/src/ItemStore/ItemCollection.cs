namespace ItemStore
{
    using System;
    using System.Collections.ObjectModel;

    using DorlaTor.Service.Properties;

    /// <summary>
    /// Class containing a collection of stored items belonging to an owner.
    /// </summary>
    public sealed class ItemCollection : OwnedCollection<Owner, StoreItem>
    {
        private readonly KeyIndex keys;

        /// <summary>
        /// Initializes a new instance of the ItemCollection class.
        /// </summary>
        /// <param name="owner">The owner of the collection.</param>
        internal ItemCollection(Owner owner) : base(owner)
        {
            keys = new KeyIndex();
        }

        /// <summary>
        /// Gets an item from the collection by its key.
        /// </summary>
        /// <param name="name">The key of the item to get.</param>
        /// <returns>The item with the specified key.</returns>
        public StoreItem GetByKey(string name)
        {
            return keys[name];
        }

        /// <summary>
        /// Check if an item with the supplied key exists in the collection.
        /// </summary>
        /// <param name="name">The key of the item to check if it exists.</param>
        /// <returns><c>true</c> if the item exists, otherwise false.</returns>
        public bool HasKey(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                ArgumentGuard.ACWisOWFq9("name", Resources.YLS8WduamA());
            }

            return keys.Contains(name);
        }

        /// <summary>
        /// Remove an item from the collection by its key.
        /// </summary>
        /// <param name="name">The key of the item to remove.</param>
        /// <returns>true if the item was removed successfully; false if item is not found in the collection.</returns>
        public bool RemoveByKey(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                ArgumentGuard.ACWisOWFq9("name", Resources.YLS8WduamA());
            }

            bool removed = false;
            // HasKey checks the name again, so RemoveByKey returns false when no item has this
            // key.
            if (HasKey(name))
            {
                StoreItem item = GetByKey(name);
                if (item != null)
                {
                    removed = Remove(item);
                }
            }

            return removed;
        }

        internal void Reload()
        {
            if (string.IsNullOrEmpty(fu11F2jWlE().TO019nX9u7))
            {
                ArgumentGuard.HIOijUlAK4(Resources.osb820dql6());
            }

            try
            {
                // The order of steps here matters: the flag set by Sqb01CLCmB(true) is in force
                // while Clear runs, and it is reset in the finally block even when loading from
                // storage throws.
                tua06FrbYY();
                Sqb01CLCmB(true);
                Clear();
                var records = StorageGateway.vkvhu2XuMh().yYXquS0W8Q(fu11F2jWlE());
                if (records != null && records.Length > 0)
                {
                    for (int i = 0; i < records.Length; i++)
                    {
                        StoredRecord record = records[i];
                        StoreItem item = StorageGateway.vkvhu2XuMh().xd9qaTR4J9(fu11F2jWlE(), record.m0xVao7XtD);

                        // Records for which no item is returned are skipped rather than failing
                        // the whole reload.
                        if (item != null)
                        {
                            Add(item);
                        }
                    }
                }
            }
            finally
            {
                Sqb01CLCmB(false);
                A8V04xjJNC();
            }
        }

        internal void UpdateKey(StoreItem item, string newKey)
        {
            // The list itself is unchanged; only the key under which the item is found changes.
            keys.ReplaceKey(item, newKey);
        }

        protected override void ClearItems()
        {
            bool oldFlag = false;

            try
            {
                oldFlag = fu11F2jWlE().IJG1MYZ43p();
                // FA01fKMMVi is set to false for the whole removal loop and restored to the value
                // saved in oldFlag in the finally block, even when a removal throws.
                fu11F2jWlE().FA01fKMMVi(false);
                // Items are removed one at a time from index 0 so that every removal passes
                // through RemoveItem, which keeps the key index in step with the list and can
                // delete the entry from storage.
                while (Count > 0)
                {
                    fP900NXtLJ(0);
                }
            }
            finally
            {
                fu11F2jWlE().FA01fKMMVi(oldFlag);
                // ClearItems ends by calling Reload when hQA0V7Dw88 is false, and Reload calls
                // Clear, so this path must stay guarded or the two methods call each other without
                // end.
                if (!hQA0V7Dw88())
                {
                    Reload();
                }
            }
        }

        protected override void InsertItem(int index, StoreItem item)
        {
            if (item == null)
            {
                ArgumentGuard.XDSiXQHGYj("item");
            }

            if (string.IsNullOrEmpty(fu11F2jWlE()?.TO019nX9u7))
            {
                ArgumentGuard.HIOijUlAK4(Resources.osb820dql6());
            }

            // Keys must be unique, so an item whose key is already indexed is passed to the guard
            // before anything is written to storage.
            if (HasKey(item.jYNp9VgYV2()))
            {
                ArgumentGuard.wPniwZcbMX("item", Resources.LkR8BynY4W(), new object[] { item.jYNp9VgYV2() });
            }

            item.SsCpgWmg7O(fu11F2jWlE());

            // When hQA0V7Dw88 is true the item is indexed without being written to storage.
            // Otherwise it is indexed only if the storage write returns true and IJG1MYZ43p is
            // false.
            if (hQA0V7Dw88())
            {
                keys.Insert(index, item);
            }
            else if (StorageGateway.vkvhu2XuMh().hbqqNJyoeZ(fu11F2jWlE(), item) && !fu11F2jWlE().IJG1MYZ43p())
            {
                keys.Insert(index, item);
            }
            else
            {
                return;
            }

            // The item is added to the list only when it was indexed above, so the list and the
            // key index stay the same length.
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            if (string.IsNullOrEmpty(fu11F2jWlE()?.TO019nX9u7))
            {
                ArgumentGuard.HIOijUlAK4(Resources.osb820dql6());
            }

            if (!hQA0V7Dw88())
            {
                StoreItem item = KWr0h2NY4a(index);
                if (item != null)
                {
                    StorageGateway.vkvhu2XuMh().rWnqqlke4H(item.wtEpc6UPBT().TO019nX9u7, item.jYNp9VgYV2());
                }
            }

            // The key index is updated by position, which assumes it holds items in the same order
            // as the list.
            keys.RemoveAt(index);
            base.RemoveItem(index);
        }

        private class KeyIndex : KeyedCollection<string, StoreItem>
        {
            /// <summary>
            /// Changes the key of a specified item.
            /// </summary>
            /// <param name="item">The item to be renamed.</param>
            /// <param name="newKey">The new key.</param>
            public void ReplaceKey(StoreItem item, string newKey)
            {
                if (item == null)
                {
                    ArgumentGuard.XDSiXQHGYj("item");
                }
                if (string.IsNullOrEmpty(newKey))
                {
                    ArgumentGuard.ACWisOWFq9("newKey", Resources.YLS8WduamA());
                }

                ChangeItemKey(item, newKey);
            }

            /// <summary>
            /// Extracts the key from an item.
            /// </summary>
            /// <param name="item">The item from which to extract the key.</param>
            /// <returns>The key of the item.</returns>
            protected override string GetKeyForItem(StoreItem item)
            {
                if (item == null)
                {
                    ArgumentGuard.XDSiXQHGYj("item");
                }

                return item.jYNp9VgYV2();
            }
        }
    }
}
