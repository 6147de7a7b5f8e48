/*
 * An abstract thread-safe list of non-null reference items, which subclasses extend by overriding
 * the InsertItem, RemoveItem and ClearItems hooks. Add, Remove, Clear and RemoveAtIndex run those
 * hooks under one private lock. Enumeration holds the same lock from the moment the enumerator is
 * created until it is disposed, so writers on other threads block in the meantime. Contains,
 * CopyTo, IndexOfItem, GetItemAt and Count read the list without taking the lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using DorlaTor.Service.Properties;
using static ItemCollections.ThrowHelper;

namespace ItemCollections;

[DebuggerDisplay("Count = {Count}")]
[DefaultMember("Item")]
public abstract class SynchronizedItemList<TItem> : MarshalByRefObject, ICollection<TItem>, IEnumerable<TItem>, IEnumerable where TItem : class
{
	/// <summary>
	/// Takes the owner's lock in its constructor and releases it only in Dispose. A foreach
	/// disposes it automatically, but a manually obtained enumerator must be disposed, or other
	/// threads stay blocked.
	/// </summary>
	private sealed class ItemEnumerator : IEnumerator<TItem>, IEnumerator, IDisposable
	{
		private readonly SynchronizedItemList<TItem> owner;

		private int index;

		private TItem current;

		public TItem Current
		{
			get
			{
				return current;
			}
			private set
			{
				current = value;
			}
		}

		object IEnumerator.Current => Current;

		public ItemEnumerator(SynchronizedItemList<TItem> list)
		{
			index = -1;
			if (list == null)
			{
				ThrowArgumentNullException("c");
			}
			owner = list;
			owner.EnterLock();
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		public bool MoveNext()
		{
			index++;
			// Past the end, the enumerator resets to -1 and clears Current, so a further MoveNext
			// starts again at the first item. For example, with 2 items the calls read indexes 0
			// and 1, and the third call returns false.
			if (index == owner.Count)
			{
				index = -1;
				Current = null;
				return false;
			}
			Current = owner.GetItemAt(index);
			return true;
		}

		public void Reset()
		{
			index = -1;
			Current = null;
		}

		~ItemEnumerator()
		{
			Dispose(disposing: false);
		}

		/// <summary>
		/// The finalizer path (disposing false) does nothing, so only an explicit Dispose releases
		/// the lock.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposing)
			{
				owner.ExitLock();
				index = -1;
				Current = null;
			}
		}
	}

	private readonly object syncRoot;

	private readonly List<TItem> items;

	private bool readOnlyFlag;

	[System.Runtime.CompilerServices.SpecialName]
	protected bool GetReadOnlyFlag()
	{
		return readOnlyFlag;
	}

	[System.Runtime.CompilerServices.SpecialName]
	protected void SetReadOnlyFlag(bool value)
	{
		readOnlyFlag = value;
	}

	protected SynchronizedItemList()
	{
		syncRoot = new object();
		items = new List<TItem>();
	}

	[System.Runtime.CompilerServices.SpecialName]
	public TItem GetItemAt(int index)
	{
		return items[index];
	}

	public void Add(TItem item)
	{
		if (item == null)
		{
			ThrowArgumentNullException("item");
		}
		lock (syncRoot)
		{
			InsertItem(items.Count, item);
		}
	}

	public void Clear()
	{
		lock (syncRoot)
		{
			ClearItems();
		}
	}

	public bool Contains(TItem item)
	{
		if (item == null)
		{
			ThrowArgumentNullException("item");
		}
		return items.Contains(item);
	}

	public void CopyTo(TItem[] array, int arrayIndex)
	{
		if (array == null)
		{
			ThrowArgumentNullException("array");
		}
		if (arrayIndex < 0)
		{
			ThrowArgumentOutOfRangeException("arrayIndex", arrayIndex, Resources.Arg_ValueCannotBeLessThanZero);
		}
		items.CopyTo(array, arrayIndex);
	}

	public int Count => items.Count;

	public bool IsReadOnly => false;

	public bool Remove(TItem item)
	{
		if (item == null)
		{
			ThrowArgumentNullException("item");
		}
		bool result = false;
		lock (syncRoot)
		{
			// Lookup and removal share one lock hold, so no other locked writer can shift the
			// found index before the item is removed.
			int index = IndexOfItem(item);
			if (index != -1)
			{
				RemoveAtIndex(index);
				result = true;
			}
		}
		return result;
	}

	public IEnumerator<TItem> GetEnumerator()
	{
		return new ItemEnumerator(this);
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return new ItemEnumerator(this);
	}

	public int IndexOfItem(TItem item)
	{
		if (item == null)
		{
			ThrowArgumentNullException("item");
		}
		return items.IndexOf(item);
	}

	public void RemoveAtIndex(int index)
	{
		lock (syncRoot)
		{
			RemoveItem(index);
		}
	}

	internal void EnterLock()
	{
		Monitor.Enter(syncRoot);
	}

	internal void ExitLock()
	{
		Monitor.Exit(syncRoot);
	}

	protected virtual void ClearItems()
	{
		items.Clear();
	}

	protected virtual void InsertItem(int index, TItem item)
	{
		items.Insert(index, item);
	}

	protected virtual void RemoveItem(int index)
	{
		items.RemoveAt(index);
	}
}
