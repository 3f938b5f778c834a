using System;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Rendering = UnityEngine.Rendering;
using TNet;

namespace Drararix
{
static public partial class GPU
{
	[NonSerialized] static int mCounter = 0;

	/// <summary>
	/// Thread-safe way of getting a GPU ID.
	/// </summary>

	static public int GetUniqueID () { return Interlocked.Increment(ref mCounter); }

	/// <summary>
	/// Objects that can be rendered via the GPU Instancer must implement this interface.
	/// </summary>

	public interface Instance
	{
		Vector3 position { get; set; }
	}

	/// <summary>
	/// Rendering batch.
	/// </summary>

	partial struct Batch <T> where T : Instance
	{
		public int layer;
		public int group;
		public Mesh mesh;
		public Material material;
		public Vector3 center;
		public float radius;
		public List<T> instances;
		public Rendering.ShadowCastingMode castShadows;
		public bool receiveShadows;

		MaterialPropertyBlock mBlock;
		Bounds mBounds;
		bool mHasBounds;
		List<int> mSubGroup;
		ComputeBuffer mData;
		ComputeBuffer mArgsBuffer;
		uint[] mArgs;
		bool mChanged;
		bool mRecalculatingBounds;
		int mLastSize;
		public int sizeOfStruct;

		public bool hasRenderers { get { return instances != null && instances.size != 0; } }

		/// <summary>
		/// Moves the instances, the centre and the bounds by the same offset, as the floating origin shifts the world.
		/// The instances' GPU data is refilled on the next render.
		/// </summary>

		public void Translate (Vector3 delta)
		{
			center += delta;
			mBounds.center += delta;
			if (instances == null) return;

			lock (instances)
			{
				for (int i = 0; i < instances.size; ++i) instances.buffer[i].position += delta;
			}
			mChanged = true;
		}

		public bool Matches (int layer, int group) { return this.layer == layer && this.group == group; }
		public bool Matches (int layer, int group, Material mat) { return this.layer == layer && this.group == group && mat == material; }
		public bool Matches (int layer, int group, Mesh mesh) { return this.layer == layer && this.group == group && this.mesh == mesh; }
		public bool Matches (int layer, int group, Mesh mesh, Material mat) { return this.layer == layer && this.group == group && this.mesh == mesh && mat == material; }

		void RecalculateBounds ()
		{
			// An empty batch keeps its old bounds and leaves mHasBounds false.
			if (instances.size == 0)
			{
				mRecalculatingBounds = false;
				return;
			}

			lock (instances)
			{
				Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
				Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);

				for (int i = 0; i < instances.size; ++i)
				{
					Vector3 pos = instances.buffer[i].position;

					if (pos.x < min.x) min.x = pos.x;
					if (pos.y < min.y) min.y = pos.y;
					if (pos.z < min.z) min.z = pos.z;

					if (pos.x > max.x) max.x = pos.x;
					if (pos.y > max.y) max.y = pos.y;
					if (pos.z > max.z) max.z = pos.z;
				}

				// The bounds are padded by radius on every side so that meshes centred on the
				// outermost positions are not culled.
				min.x -= radius;
				max.x += radius;
				min.y -= radius;
				max.y += radius;
				min.z -= radius;
				max.z += radius;

				mBounds = new Bounds((max + min) * 0.5f, max - min);
				mHasBounds = true;
				mRecalculatingBounds = false;
			}
		}

		/// <summary>
		/// The first Add creates both lists. Every add marks the batch dirty, so its GPU data is
		/// refilled and its bounds are recalculated on the next render.
		/// </summary>
		public void Add (ref T add, int subgroup = 0)
		{
			if (instances == null)
			{
				instances = new List<T>();
				mSubGroup = new List<int>();
			}

			// The lock is taken only while bounds are being recalculated. Both paths keep
			// mSubGroup the same length as instances, which RemoveImpl relies on when it removes
			// the same ranges from each.
			if (mRecalculatingBounds)
			{
				lock (instances) instances.Add(add);
			}
			else instances.Add(add);

			mSubGroup.Add(subgroup);
			mHasBounds = false;
			mChanged = true;
		}

		public void Add (T[] add, int count, int subgroup = 0)
		{
			// A zero count is ignored, so no empty batch lists are created.
			if (count == 0) return;

			if (instances == null)
			{
				instances = new List<T>();
				mSubGroup = new List<int>();
			}

			if (mRecalculatingBounds)
			{
				lock (instances)
				{
					instances.Add(add, 0, count);

					// Fill the subgroup array
					int start = mSubGroup.Expand(count);
					for (int i = start; i < mSubGroup.size; ++i) mSubGroup.buffer[i] = subgroup;
				}
			}
			else
			{
				instances.Add(add, 0, count);

				// Fill the subgroup array
				int start = mSubGroup.Expand(count);
				for (int i = start; i < mSubGroup.size; ++i) mSubGroup.buffer[i] = subgroup;
			}
			mHasBounds = false;
			mChanged = true;
		}

		public bool Remove (int subgroup = 0)
		{
			if (instances != null)
			{
				if (mRecalculatingBounds)
				{
					lock (instances) return RemoveImpl(subgroup);
				}
				else return RemoveImpl(subgroup);
			}
			return false;
		}

		bool RemoveImpl (int subgroup)
		{
			int srcStart = -1;

			// Scans backward so that removing a run leaves the indices still to be visited
			// unchanged. srcStart marks the last index of the current run of matching entries; the
			// run is removed once a non-matching entry is found before it.
			for (int i = mSubGroup.size; i > 0; )
			{
				if (mSubGroup.buffer[--i] == subgroup)
				{
					if (srcStart == -1) srcStart = i;
				}
				else if (srcStart != -1)
				{
					int start = i + 1;
					mSubGroup.RemoveRange(start, srcStart - i);
					instances.RemoveRange(start, srcStart - i);
					srcStart = -1;
				}
			}

			if (srcStart != -1)
			{
				// A run that reaches index 0 is removed here, since the loop ends before finding
				// an earlier non-matching entry. With subgroups [1,1,0] and subgroup 1, srcStart
				// is 1 and two entries are removed.
				mSubGroup.RemoveRange(0, srcStart + 1);
				instances.RemoveRange(0, srcStart + 1);
			}

			mHasBounds = false;
			mChanged = true;

			// An emptied batch frees its GPU buffers at once, but it stays in the batch list until
			// OnRender returns false for it.
			if (instances.size != 0) return true;
			Release();
			return false;
		}

		public bool OnRender ()
		{
			if (instances == null || instances.size == 0 || mesh == null) return false;

			if (mArgs == null)
			{
				mArgs = new uint[5];
				mArgsBuffer = new ComputeBuffer(1, mArgs.Length * sizeof(uint), ComputeBufferType.IndirectArguments);
				mChanged = true;
			}

			if (mChanged)
			{
				// The GPU buffers are rebuilt only when the instance count changes. If the count
				// is unchanged, the existing buffer is refilled from the instance array.
				if (mLastSize != instances.size)
				{
					// Indirect arguments in order: index count, instance count, start index. The
					// last two slots stay zero.
					mArgs[0] = mesh.GetIndexCount(0);
					mArgs[1] = (uint)instances.size;
					mArgs[2] = mesh.GetIndexStart(0);
					mArgsBuffer.SetData(mArgs);

					if (mData != null) mData.Release();
					// The stride comes from the marshalled size of T, so T must be a struct laid
					// out the way the shader's "instances" buffer expects.
					mData = new ComputeBuffer(instances.size, sizeOfStruct);

					mLastSize = instances.size;
				}

				// Only the used part of the backing array is passed in, matching the
				// ComputeBuffer's count.
				mData.SetData(instances.buffer, 0, 0, instances.size);

				if (mBlock == null) mBlock = new MaterialPropertyBlock();
				mBlock.SetBuffer("instances", mData);
				mChanged = false;
			}

			// A batch is drawn with its previous bounds until it is recalculated. On the first
			// draw it recalculates before drawing, so mBounds is always set.
			if (!mHasBounds && !mRecalculatingBounds)
			{
				mRecalculatingBounds = true;
				RecalculateBounds();
			}

			Graphics.DrawMeshInstancedIndirect(mesh, 0, material, mBounds, mArgsBuffer, 0, mBlock, castShadows, receiveShadows, layer);
			return true;
		}

		/// <summary>
		/// Leaves the batch reusable: the next OnRender recreates the args and data buffers.
		/// </summary>
		public void Release ()
		{
			if (instances != null)
			{
				if (mRecalculatingBounds)
				{
					lock (instances) instances.Release();
				}
				else instances.Release();

				mSubGroup.Clear();
			}

			if (mData != null) mData.Dispose();
			if (mArgsBuffer != null) mArgsBuffer.Dispose();
			mData = null;
			mArgsBuffer = null;
			mArgs = null;
			mChanged = false;
			mLastSize = 0;
		}
	}

	/// <summary>
	/// An actual instancer, created by script.
	/// Add objects to it by calling Add (), and remove by calling Remove ().
	/// </summary>

	public class Instancer<T> : ILateUpdateable where T : Instance
	{
		[NonSerialized] static GameObject mGO;
		[NonSerialized] static List<ILateUpdateable> mList = new List<ILateUpdateable>();
		[NonSerialized] static System.Collections.Generic.Dictionary<Type, ILateUpdateable> mInstances = new System.Collections.Generic.Dictionary<Type, ILateUpdateable>();

		List<Batch<T>> mBatches = new List<Batch<T>>();

		void OnEnable ()
		{
			FloatingOrigin.onPreReposition += OnReposition;
			// Only one instancer per T can be registered; Add on the dictionary throws on a
			// duplicate key.
			mInstances.Add(typeof(T), this);
			mList.Add(this);
			TNUpdater.AddLateUpdate(this);
			TNUpdater.onQuit += OnDestroy;
		}

		void OnDisable ()
		{
			FloatingOrigin.onPreReposition -= OnReposition;
			mInstances.Remove(typeof(T));
			mList.Remove(this);
			TNUpdater.RemoveLateUpdate(this);
			TNUpdater.onQuit -= OnDestroy;
		}

		/// <summary>
		/// Also runs on application quit, so the GPU buffers are disposed before shutdown.
		/// </summary>
		void OnDestroy ()
		{
			for (int i = 0; i < mBatches.size; ++i)
				mBatches.buffer[i].Release();
			mBatches.Clear();
		}

		/// <summary>
		/// Add a new instanced object, such as debris or lots of cubes.
		/// </summary>

		static public void Add (int layer, Mesh mesh, Material material, ref T instance,
			Vector3 center, float radius, Rendering.ShadowCastingMode castShadows = Rendering.ShadowCastingMode.On,
			bool receiveShadows = true, int group = 0, int subgroup = 0)
		{
			if (mesh == null || material == null)
			{
				Debug.LogError("Instance needs a valid mesh and material to work with");
				return;
			}

			// Get the instancer where the instance batch is stored
			Type type = typeof(T);
			ILateUpdateable il;
			Instancer<T> inst;

			// The first Add for a type creates the instancer and registers it for late updates and
			// origin shifts.
			if (!mInstances.TryGetValue(type, out il))
			{
				inst = new Instancer<T>();
				inst.OnEnable();
				il = inst;
			}
			else inst = il as Instancer<T>;

			// Try to find a matching batch first
			List<Batch<T>> list = inst.mBatches;

			// Only the first batch matching layer, group, mesh and material takes the instance.
			// Center, radius and the shadow settings of later calls are ignored for an existing
			// batch.
			for (int i = 0; i < list.size; ++i)
			{
				// If this batch matches, then we can simply add this object to it
				if (list.buffer[i].Matches(layer, group, mesh, material))
				{
					list.buffer[i].Add(ref instance, subgroup);
					return;
				}
			}

			// No matching batch exists yet. Create a new one.
			Batch<T> b;
			b = new Batch<T>();
			// The GPU stride is worked out once per batch.
			b.sizeOfStruct = Marshal.SizeOf(typeof(T));
			b.layer = layer;
			b.group = group;
			b.mesh = mesh;
			b.material = material;
			b.center = center;
			b.radius = radius;
			b.castShadows = castShadows;
			b.receiveShadows = receiveShadows;
			b.Add(ref instance, subgroup);
			list.Add(b);
		}

		/// <summary>
		/// Add the specified array of instances.
		/// </summary>

		static public void Add (int layer, Mesh mesh, Material material, T[] add, int count,
			Vector3 center, float radius, Rendering.ShadowCastingMode castShadows = Rendering.ShadowCastingMode.On,
			bool receiveShadows = true, int group = 0, int subgroup = 0)
		{
			if (mesh == null || material == null)
			{
				Debug.LogError("Instance needs a valid mesh and material to work with");
				return;
			}

			// Get the instancer where the instance batch is stored
			Type type = typeof(T);
			ILateUpdateable il;
			Instancer<T> inst;

			if (!mInstances.TryGetValue(type, out il))
			{
				inst = new Instancer<T>();
				inst.OnEnable();
				il = inst;
			}
			else inst = il as Instancer<T>;

			// Try to find a matching batch first
			List<Batch<T>> list = inst.mBatches;

			for (int i = 0; i < list.size; ++i)
			{
				// If this batch matches, then we can simply add this object to it
				if (list.buffer[i].Matches(layer, group, mesh, material))
				{
					list.buffer[i].Add(add, count, subgroup);
					return;
				}
			}

			// No matching batch exists yet. Create a new one.
			Batch<T> b;
			b = new Batch<T>();
			b.sizeOfStruct = Marshal.SizeOf(typeof(T));
			b.layer = layer;
			b.group = group;
			b.mesh = mesh;
			b.material = material;
			b.center = center;
			b.radius = radius;
			b.castShadows = castShadows;
			b.receiveShadows = receiveShadows;
			b.Add(add, count, subgroup);
			list.Add(b);
		}

		/// <summary>
		/// Remove the specified instance, by mesh and material.
		/// </summary>

		static public void Remove (int layer, Mesh mesh, Material material, int group = 0, int subgroup = 0)
		{
			// There must be an instance, and it must be of the same type.
			if (mInstances == null) return;
			Type type = typeof(T);
			ILateUpdateable il;
			if (!mInstances.TryGetValue(type, out il)) return;

			Instancer<T> inst = il as Instancer<T>;

			if (inst != null)
			{
				// Try to find a matching batch next
				List<Batch<T>> list = inst.mBatches;

				// Removal by mesh and material stops at the first match, since Add creates at most
				// one batch per key. The mesh-only, material-only and group-only overloads remove
				// from every matching batch.
				for (int i = 0; i < list.size; ++i)
				{
					if (list.buffer[i].Matches(layer, group, mesh, material))
					{
						list.buffer[i].Remove(subgroup);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Remove the specified instance, by mesh.
		/// </summary>

		static public void Remove (int layer, Mesh mesh, int group = 0, int subgroup = 0)
		{
			// There must be an instance, and it must be of the same type.
			if (mInstances == null || mesh == null) return;
			Type type = typeof(T);
			ILateUpdateable il;
			if (!mInstances.TryGetValue(type, out il)) return;

			Instancer<T> inst = il as Instancer<T>;

			if (inst != null)
			{
				// Try to find a matching batch first
				List<Batch<T>> list = inst.mBatches;

				for (int i = 0; i < list.size; ++i)
				{
					if (list.buffer[i].Matches(layer, group, mesh))
					{
						list.buffer[i].Remove(subgroup);
					}
				}
			}
		}

		/// <summary>
		/// Remove the specified instance, by material.
		/// </summary>

		static public void Remove (int layer, Material material, int group = 0, int subgroup = 0)
		{
			// There must be an instance, and it must be of the same type.
			if (mInstances == null || material == null) return;
			Type type = typeof(T);
			ILateUpdateable il;
			if (!mInstances.TryGetValue(type, out il)) return;

			Instancer<T> inst = il as Instancer<T>;

			if (inst != null)
			{
				// Try to find a matching batch first
				List<Batch<T>> list = inst.mBatches;

				for (int i = 0; i < list.size; ++i)
				{
					if (list.buffer[i].Matches(layer, group, material))
					{
						list.buffer[i].Remove(subgroup);
					}
				}
			}
		}

		/// <summary>
		/// Remove the specified instance, by group.
		/// </summary>

		static public void Remove (int layer, int group = 0, int subgroup = 0)
		{
			// There must be an instance, and it must be of the same type.
			if (mInstances == null) return;
			Type type = typeof(T);
			ILateUpdateable il;
			if (!mInstances.TryGetValue(type, out il)) return;

			Instancer<T> inst = il as Instancer<T>;

			if (inst != null)
			{
				// Try to find a matching batch first
				List<Batch<T>> list = inst.mBatches;

				for (int i = 0; i < list.size; ++i)
				{
					if (list.buffer[i].layer == layer && list.buffer[i].group == group)
					{
						list.buffer[i].Remove(subgroup);
					}
				}
			}
		}

		void OnReposition (Vector3D offset)
		{
			// The double-precision offset is converted to a float vector before it is applied to
			// the batches.
			Vector3 delta = offset;

			for (int i = 0; i < mBatches.size; ++i)
			{
				mBatches.buffer[i].Translate(delta);
			}
		}

		/// <summary>
		/// Draws every batch once per frame. Batches with nothing to draw are released and dropped,
		/// and i-- keeps the loop from skipping the next batch.
		/// </summary>
		public void OnLateUpdate ()
		{
			for (int i = 0; i < mBatches.size; ++i)
			{
				if (!mBatches.buffer[i].OnRender())
				{
					mBatches.buffer[i].Release();
					mBatches.RemoveAt(i--);
				}
			}

			// With no batches left, the instancer unregisters itself, and the next Add for T
			// creates a new one.
			if (mBatches.size == 0) OnDisable();
		}
	}
}
}
