/*
 * Keeps items in a growable array ordered by CompareTo, with no two items comparing equal, and
 * exposes them through IList so they can be indexed in sorted order. Lookups, Add and Remove all
 * go through the binary search in IndexFor, which either finds a match or yields the insertion
 * point. Each Add, Remove or Clear bumps a counter that enumerators check, so they fail once the
 * set changes under them.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CYTEREX.Util
{
	// ReSharper disable once TypeParameterCanBeVariant - determined to be stupid
	public class SortedSet<E> : IList<E> where E : IComparable<E>
	{
		E[] items = new E[16];
		int modificationCount;
		
		public E this[int index]
		{
			get
			{
				if (index < 0 || index >= Count) throw new IndexOutOfRangeException($"{index} must be in range [0,{this.Count}) ");
				return items[index];
			}
			// Writes in place without re-sorting, so the new value must still sort at this
			// position for IndexFor to stay correct.
			set
			{
				if (index < 0 || index >= Count) throw new IndexOutOfRangeException($"{index} must be in range [0,{this.Count}) ");
				items[index] = value;
			}
		}

		public int Count { get; private set; }
		public bool IsReadOnly => false;

		/// <summary>
		/// Grows by doubling up to 1024 slots and by 1024 after that: with 16 slots full, adding
		/// one gives 32, and with 1024 full it gives 2048. The array is returned because items may
		/// have been replaced.
		/// </summary>
		E[] EnsureCapacity(int additional)
		{
			var backingArray = items;
			var required = this.Count + additional;
			if (required > backingArray.Length)
			{
				var newSize = backingArray.Length;
				do
				{
					if (newSize < 1024) newSize <<= 1;
					else newSize += 1024;
				} while (newSize < required);

				var newBacking = new E[newSize];
				backingArray.CopyTo(newBacking, 0);
				return items = newBacking;
			}

			return backingArray;
		}

		/// <summary>
		/// When no match exists, index is the insertion point: searching for 6 in [2, 5, 9] ends
		/// with lo = 2, so 6 goes before 9.
		/// </summary>
		bool IndexFor(E item, out int index)
		{
			var backingArray = items;
			var lo = 0;
			var hi = Count - 1;

			while (lo <= hi)
			{
				// int32 overflow won't happen
				var i = (lo + hi) / 2;
				var test = backingArray[i];
				var cmp = test.CompareTo(item);
				if (cmp < 0)
				{
					lo = i + 1;
				}
				else if (cmp > 0)
				{
					hi = i - 1;
				}
				else
				{
					index = i;
					return true;
				}
			}

			index = lo;
			return false;
		}
		
		public void Add(E item)
		{
			// An item that compares equal to one already present is ignored.
			if (IndexFor(item, out var ix)) return;

			var backing = EnsureCapacity(1);
			Array.Copy(backing, ix, backing, ix + 1, this.Count - ix);
			backing[ix] = item;
			Count++;
			modificationCount++;
		}

		public void Clear()
		{
			modificationCount++;
			var backing = items;
			// Resets the used slots to default so the array keeps no stale references; capacity is
			// not reduced.
			for (var i = Count-1; i >= 0; i--) backing[i] = default(E);
			Count = 0;
		}

		public bool Contains(E item)
		{
			return IndexFor(item, out _);
		}

		public void CopyTo(E[] array, int arrayIndex)
		{
			Array.Copy(items, 0, array, arrayIndex, this.Count);
		}

		public int IndexOf(E item)
		{
			return IndexFor(item, out var ix) ? ix : -1;
		}

		/// <summary>
		/// Position follows from the ordering, so this throws instead of inserting.
		/// </summary>
		public void Insert(int index, E item)
		{
			modificationCount++;
			throw new NotImplementedException("Can't insert at arbitrary position");
		}

		public bool Remove(E item)
		{
			if (IndexFor(item, out var ix))
			{
				removeAt(ix);
				return true;
			}
			return false;
		}

		void removeAt(int index)
		{
			Array.Copy(items, index + 1, items, index, Count - index - 1);
			items[--Count] = default(E);
			modificationCount++;
		}

		public void RemoveAt(int index)
		{
			if (index < 0 || index >= Count) throw new IndexOutOfRangeException($"{index} must be in range [0,{this.Count}) ");
			removeAt(index);
		}

		public IEnumerator<E> GetEnumerator()
		{
			return new Enumerator(this);
		}
		
		IEnumerator IEnumerable.GetEnumerator()
		{
			return new Enumerator(this);
		}
		
		// ReSharper disable once TypeParameterCanBeVariant - determined to be stupid
		class Enumerator : IEnumerator<E>
		{
			readonly SortedSet<E> list;
			int modificationCount;
			int index = -1;
			E current = default;

			public Enumerator(SortedSet<E> list)
			{
				this.list = list;
				modificationCount = list.modificationCount;
			}

			SortedSet<E> List
			{
				get
				{
					if (list.modificationCount != modificationCount)
						throw new InvalidOperationException("Underlying SortedList has been modified");
					return list;
				}
			}

			public E Current => current;

			object IEnumerator.Current => current;

			public bool MoveNext()
			{
				var list = this.List;
				if (index + 1 < list.Count)
				{
					current = list.items[++index];
					return true;
				}

				return false;
			}

			/// <summary>
			/// Takes the set's current counter again, so after Reset the enumerator accepts changes
			/// made earlier.
			/// </summary>
			public void Reset()
			{
				index = -1;
				modificationCount = list.modificationCount;
				current = default;
			}

			public void Dispose()
			{
			}
		}
	}
}
