// Stand-in for the networking library's List<T>: a growable array whose buffer and size callers use directly.
using System;
using System.Collections;
using System.Collections.Generic;

namespace TNet
{
/// <summary>
/// Growable list. 'buffer' may be longer than 'size'; only the first 'size' entries are in the list.
/// </summary>

[Serializable]
public class List<T> : IEnumerable<T>
{
	/// <summary>
	/// Comparison used by Sort: negative when left goes first, positive when right does.
	/// </summary>

	public delegate int CompareFunc (T left, T right);

	/// <summary>
	/// Backing array. Entries past 'size' are unused.
	/// </summary>

	public T[] buffer;

	/// <summary>
	/// Number of entries in the list.
	/// </summary>

	public int size = 0;

	/// <summary>
	/// Number of entries in the list (same as 'size').
	/// </summary>

	public int Count { get { return size; } }

	public T this[int i]
	{
		get { return buffer[i]; }
		set { buffer[i] = value; }
	}

	public IEnumerator<T> GetEnumerator ()
	{
		for (int i = 0; i < size; ++i) yield return buffer[i];
	}

	IEnumerator IEnumerable.GetEnumerator () { return GetEnumerator(); }

	void AllocateMore ()
	{
		T[] newList = (buffer != null) ? new T[Math.Max(buffer.Length << 1, 32)] : new T[32];
		if (buffer != null && size > 0) Array.Copy(buffer, newList, size);
		buffer = newList;
	}

	public void Add (T item)
	{
		if (buffer == null || size == buffer.Length) AllocateMore();
		buffer[size++] = item;
	}

	/// <summary>
	/// Adds the item; when 'unique' is set, only if the list does not already contain it. Returns whether it was added.
	/// </summary>

	public bool Add (T item, bool unique)
	{
		if (unique && Contains(item)) return false;
		Add(item);
		return true;
	}

	/// <summary>
	/// Adds 'count' items of the array from 'offset' on.
	/// </summary>

	public void Add (T[] items, int offset, int count)
	{
		for (int i = 0; i < count; ++i) Add(items[offset + i]);
	}

	/// <summary>
	/// Grows the list by 'count' default entries and returns the index of the first.
	/// </summary>

	public int Expand (int count)
	{
		int start = size;
		for (int i = 0; i < count; ++i) Expand();
		return start;
	}

	/// <summary>
	/// Grows the list by one default entry and returns its index, so the caller can fill it in place.
	/// </summary>

	public int Expand ()
	{
		if (buffer == null || size == buffer.Length) AllocateMore();
		buffer[size] = default(T);
		return size++;
	}

	/// <summary>
	/// Inserts the item at the index (at the end when the index is past it).
	/// </summary>

	public void Insert (int index, T item)
	{
		if (buffer == null || size == buffer.Length) AllocateMore();

		if (index > -1 && index < size)
		{
			Array.Copy(buffer, index, buffer, index + 1, size - index);
			buffer[index] = item;
			++size;
		}
		else Add(item);
	}

	public bool Contains (T item) { return IndexOf(item) != -1; }

	/// <summary>
	/// Index of the first entry equal to the item, or -1.
	/// </summary>

	public int IndexOf (T item)
	{
		EqualityComparer<T> comp = EqualityComparer<T>.Default;
		for (int i = 0; i < size; ++i) if (comp.Equals(buffer[i], item)) return i;
		return -1;
	}

	/// <summary>
	/// Removes the first entry equal to the item. Returns whether one was found.
	/// </summary>

	public bool Remove (T item)
	{
		int index = IndexOf(item);
		if (index == -1) return false;
		RemoveAt(index);
		return true;
	}

	public void RemoveAt (int index)
	{
		if (index > -1 && index < size) RemoveRange(index, 1);
	}

	/// <summary>
	/// Removes 'count' entries starting at 'index'.
	/// </summary>

	public void RemoveRange (int index, int count)
	{
		if (index + count > size) count = size - index;
		if (count <= 0 || index < 0) return;
		Array.Copy(buffer, index + count, buffer, index, size - index - count);
		size -= count;
		Array.Clear(buffer, size, count);
	}

	/// <summary>
	/// Removes and returns the last entry (default when the list is empty).
	/// </summary>

	public T Pop ()
	{
		if (size == 0) return default(T);
		T val = buffer[--size];
		buffer[size] = default(T);
		return val;
	}

	/// <summary>
	/// Empties the list, keeping the buffer for reuse.
	/// </summary>

	public void Clear ()
	{
		if (buffer != null) Array.Clear(buffer, 0, size);
		size = 0;
	}

	/// <summary>
	/// Empties the list and frees the buffer.
	/// </summary>

	public void Release ()
	{
		size = 0;
		buffer = null;
	}

	/// <summary>
	/// New array with exactly the list's entries.
	/// </summary>

	public T[] ToArray ()
	{
		T[] arr = new T[size];
		if (size > 0) Array.Copy(buffer, arr, size);
		return arr;
	}

	/// <summary>
	/// Stable sort: entries the comparer finds equal keep their order.
	/// </summary>

	public void Sort (CompareFunc comparer)
	{
		for (int i = 1; i < size; ++i)
		{
			T item = buffer[i];
			int j = i - 1;

			while (j >= 0 && comparer(buffer[j], item) > 0)
			{
				buffer[j + 1] = buffer[j];
				--j;
			}
			buffer[j + 1] = item;
		}
	}
}
}
