using UnityEngine;
using TNet;
using System.Collections.Generic;

namespace MeshSlicing
{
	/// <summary>
	/// Same thing as MergeMeshes.MeshData but with a vertsD array for higher precision.
	/// </summary>

	public class MeshData : MergeMeshes.MeshData
	{
		// High-precision center and size values
		public Vector3D center;
		public double size;

		// High-precision verts
		public Vector3D[] rawVertsD;

		public Vector3D[] vertsD
		{
			get
			{
				// Built lazily from the float verts on first access and then kept; Clear drops it
				// so the next read rebuilds from the new verts.
				if (rawVertsD == null)
				{
					int count = verts.Length;
					rawVertsD = new Vector3D[count];

					for (int i = 0; i < count; ++i)
					{
						var v = verts[i];
						rawVertsD[i] = v;
					}
				}
				return rawVertsD;
			}
			set
			{
				rawVertsD = value;
			}
		}

		/// <summary>
		/// Clear this mesh data so it can be reused.
		/// </summary>

		public override void Clear()
		{
			base.Clear();
			rawVertsD = null;
		}
	}

	/// <summary>
	/// Line-Segment Hash stores hashed vertex positions, avoiding overly-duplicating them.
	/// </summary>

	public class LSHash
	{
		Vector3D[] mBuckets;
		int mCount;
		double mDoubleSens;

		/// <summary>
		/// Initialize the segment hash with specified size and sensitivity.
		/// </summary>

		public LSHash (int allocSize, double sensitivity = 0.000001)
		{
			// Stored squared so Hash can compare squared distances without a square root. The
			// default 0.000001 gives a threshold of 1e-12.
			mDoubleSens = sensitivity * sensitivity;
			mBuckets = new Vector3D[allocSize];
			mCount = 0;
		}

		/// <summary>
		/// Retrieve the maximum size this LSHash is able to store.
		/// </summary>

		public int capacity { get { return mBuckets.Length; } }

		/// <summary>
		/// Reset the hash and the sensitivity.
		/// </summary>

		public void Clear (double sensitivity = 0.000001)
		{
			mDoubleSens = sensitivity * sensitivity;
			for (int i = 0; i < mBuckets.Length; ++i) mBuckets[i] = Vector3.zero;
			mCount = 0;
		}

		/// <summary>
		/// Hash the specified position.
		/// </summary>

		public int Hash (ref Vector3D p)
		{
			// Calculation below requires double precision as float can result in drastic errors with points
			// that are off in the kilometers away from 0,0,0

			// Check current buckets first
			for (int i = 0; i < mCount; ++i)
			{
				// Linear scan that returns the first stored point closer than the sensitivity, so
				// the result depends on insertion order.
				Vector3D v = mBuckets[i];
				double x = p.x - v.x;
				double y = p.y - v.y;
				double z = p.z - v.z;

				double d = x * x + y * y + z * z;
				if (d < mDoubleSens) return i;
			}

			// We need to add a new entry
			if (mCount >= mBuckets.Length)
			{
				// This should never happen
				return mCount - 1;
			}
			else
			{
				// Only reached while there is room. Once full, unmatched points get the last index
				// (mCount - 1), or -1 at zero capacity.
				mBuckets[mCount] = p;
				return mCount++;
			}
		}

		/// <summary>
		/// Hash both points at the same go, one after the other.
		/// </summary>

		public void Hash (ref Vector3D p0, ref Vector3D p1, out int hash0, out int hash1)
		{
			// p0 is stored first, so a p1 within sensitivity of a new p0 gets the same index.
			hash0 = Hash(ref p0);
			hash1 = Hash(ref p1);
		}
	}

	// Micro-optimization. Closer to a query-like behaviour, but uses less memory.
	// Starts off needing a size that is the max possible amount of values before having to be reset.
	// Operates on searches with complexities somewhat similar to Dictionary, but key must not exceed size.
	internal class ArrayDictionary<T> {
		private struct DicItem {
			public T data;
			public bool valid;
		}
		
		/// <summary>
		/// Count equals the number of valid keys only if Add is used on unset keys and Remove on
		/// set ones; ToArray relies on this.
		/// </summary>
		public int Count;
		public int Size;
		
		private readonly DicItem[] dictionary;
		
		public ArrayDictionary(int size) {
			dictionary = new DicItem[size];
			Size = size;
		}

		public bool ContainsKey(int key) {
			// Only this method checks the upper bound; elsewhere a key outside 0..Size-1 throws.
			return key < Size && dictionary[key].valid;
		}
		
		public T this[int key] {
			get {
				return dictionary[key].data;
			}
			// Writing through the indexer does not mark the key valid, so ContainsKey, ToArray and
			// TryGetValue ignore it unless Add was used.
			set {
				dictionary[key].data = value;
			}
		}
		
		public void Clear() {
			for (int i = 0; i < Size; i++) {
				dictionary[i].data = default(T);
				dictionary[i].valid = false;
			}
			Count = 0;
		}
		
		public void Add(int key, T data) {
			dictionary[key].valid = true;
			dictionary[key].data = data;
			Count += 1;
		}
		
		public void Remove(int key) {
			dictionary[key].valid = false;
			Count -= 1;
		}
		
		public T[] ToArray() {
			T[] selectedArray = new T[Count];
			if (Count == 0) return selectedArray;
			int index = 0;
			
			for (int i = 0; i < Size; i++) {
				if (dictionary[i].valid) {
					selectedArray[index++] = dictionary[i].data;
					
					if (index == Count) return selectedArray;
				}
			}
			
			// Reached when fewer than Count entries are valid, so callers get
			// null rather than a partly filled array.
			return null;
		}
		
		public bool TryGetValue(int key, out T value) {
			DicItem dicItem = dictionary[key];
			if (dicItem.valid) {
				value = dicItem.data;
				return true;
			} else {
				value = default(T);
				return false;
			}
		}

        /// <summary>
        /// This method returns the first valid value in key order, or the default value if there is none.
        /// Recommended to use only when there is exactly one value to retrieve.
        /// </summary>
		public T GetFirstValue() {
			for (int i = 0; i < Size; i++) {
				DicItem dicItem = dictionary[i];
				if (dicItem.valid) {
					return dicItem.data;
				}
			}

			return default(T);
		}
	}
}
