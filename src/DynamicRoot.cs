using UnityEngine;
using TNet;

/// <summary>
/// Dynamic root is a central dynamic object manager. It stores a list of created game objects and allows
/// creating or destroying objects by their prefabs. Essentially it ties a prefab to a list of its instances.
/// The idea behind such a system is to keep track of existing prefab instances to discourage Instantiate and
/// Destroy calls, which are in fact quite expensive garbage collection-wise.
/// </summary>

public class DynamicRoot : MonoBehaviour
{
	/// <summary>
	/// One pool per prefab: the prefab itself plus the inactive instances waiting to be reused.
	/// </summary>
	struct Entry
	{
		public Object prefab;
		public List<GameObject> list;
	}

	static DynamicRoot mInst;

	Transform mTrans;

	System.Collections.Generic.Dictionary<Object, int> mPrefabToIndex = new System.Collections.Generic.Dictionary<Object, int>();
	System.Collections.Generic.Dictionary<string, int> mNameToIndex = new System.Collections.Generic.Dictionary<string, int>();
	/// <summary>
	/// Both dictionaries store indices into this list, so entries must only ever be appended, never
	/// removed or reordered.
	/// </summary>
	List<Entry> mList = new List<Entry>();

	public static DynamicRoot instance
	{
		get
		{
			if (mInst == null)
			{
				var go = new GameObject("Dynamic Root");
				mInst = go.AddComponent<DynamicRoot>();
				DontDestroyOnLoad(go);
			}
			return mInst;
		}
	}

	public static Transform trans { get { return instance.mTrans != null ? instance.mTrans : instance.transform; } }

	void Awake ()
	{
		mTrans = transform;

		// A second root replaces the existing one, taking over its children so pooled and created
		// objects are not lost.
		if (mInst != null && mInst != this)
		{
			var a = mInst.transform;
			var b = mTrans;

			// Reparenting removes the child from a, so index 0 is always the next child and the
			// loop ends when a is empty.
			while (a.childCount > 0)
			{
				var t = a.GetChild(0);
				t.parent = b;
			}
			UnityEngine.Object.Destroy(mInst.gameObject);
		}

		mInst = this;
		// Delayed destroys are processed here every 0.2 seconds rather than at the exact moment
		// they fall due.
		InvokeRepeating("PeriodicCleanup", 0.2f, 0.2f);
	}

	void OnDestroy ()
	{
		if (mInst == this)
		{
			mInst = null;
			mNameToIndex.Clear();
			mPrefabToIndex.Clear();
			mList.Release();
			Resources.UnloadUnusedAssets();
		}
	}

	int GetIndex (GameObject prefab)
	{
		int index;
		if (mPrefabToIndex.TryGetValue(prefab, out index)) return index;
		return -1;
	}

	int GetIndex (string prefabName)
	{
		int index;
		if (mNameToIndex.TryGetValue(prefabName, out index)) return index;
		return -1;
	}

	/// <summary>
	/// Returns null only for a null object; an unknown prefab gets a new, empty pool registered
	/// under both its reference and its name.
	/// </summary>
	Entry? GetEntry (Object obj)
	{
		if (obj == null) return null;

		int index;

		if (mPrefabToIndex.TryGetValue(obj, out index))
		{
			return mList.buffer[index];
		}

		for (int i = 0; i < mList.size; ++i)
		{
			if (mList.buffer[i].prefab == obj)
			{
				mPrefabToIndex[obj] = i;
				return mList.buffer[i];
			}
		}

		Entry ent = new Entry();
		ent.prefab = obj;
		ent.list = new List<GameObject>();
		// The name is registered too, so Destroy(GameObject), which looks up by go.name, finds the
		// pool of this prefab.
		mNameToIndex[obj.name] = mList.size;
		mPrefabToIndex[obj] = mList.size;
		mList.Add(ent);
		return ent;
	}

	Entry? GetEntry (string path)
	{
		int index;

		if (mNameToIndex.TryGetValue(path, out index))
		{
			return mList.buffer[index];
		}

		// Lets a bare name match a pool that was registered under its "Prefabs/" resource path.
		if (mNameToIndex.TryGetValue("Prefabs/" + path, out index))
		{
			return mList.buffer[index];
		}

		for (int i = 0; i < mList.size; ++i)
		{
			var entry = mList.buffer[i];

			if (entry.prefab != null && entry.prefab.name == path)
			{
				mNameToIndex[path] = i;
				return entry;
			}
		}

		// Reached only when no pool matches; a failed load still creates an entry with a null
		// prefab, so the same path does not retry Resources.Load.
		GameObject prefab = Resources.Load(path, typeof(GameObject)) as GameObject;

		if (prefab == null)
			Debug.LogError("Unable to load '" + path + "' from the Resources folder", this);

		Entry ent = new Entry();
		ent.prefab = prefab;
		ent.list = new List<GameObject>();
		mNameToIndex[path] = mList.size;
		if (prefab != null) mPrefabToIndex[prefab] = mList.size;
		mList.Add(ent);
		return ent;
	}

	/// <summary>
	/// Create a new empty object with the specified name.
	/// </summary>

	static public GameObject CreateEmpty (string childName)
	{
		GameObject go = new GameObject(childName);
		go.transform.parent = instance.mTrans;
		return go;
	}

	/// <summary>
	/// Instantiate a new item using the specified prefab.
	/// </summary>

	static public GameObject Create (Object obj)
	{
		return Create(instance.mTrans, obj, Vector3.zero, Quaternion.identity, 1f, false);
	}

	/// <summary>
	/// Instantiate a new item using the specified prefab.
	/// </summary>

	static public GameObject Create (Object obj, Vector3 pos, Quaternion rot, bool resetTween = false)
	{
		return Create(instance.mTrans, obj, pos, rot, 1f, resetTween);
	}

	/// <summary>
	/// Instantiate a new item using the specified prefab.
	/// </summary>

	static public GameObject Create (Transform parent, Object obj)
	{
		return Create(parent, obj, Vector3.zero, Quaternion.identity, 1f, false);
	}

	/// <summary>
	/// Instantiate a new item using the specified prefab.
	/// </summary>

	static public GameObject Create (Transform parent, Object obj, Vector3 pos, Quaternion rot, float scale = 1f, bool resetTween = false)
	{
		GameObject go = null;

		if (obj != null)
		{
			var ent = instance.GetEntry(obj);

			if (ent != null)
			{
				if (ent.Value.list.size > 0)
				{
					// A pooled object can have been destroyed elsewhere while it sat in the list,
					// so the check below falls through to a fresh instance.
					go = ent.Value.list.Pop();
				}
			}

			if (!go)
			{
				if (obj is GameObject)
				{
					go = Instantiate(obj, pos, rot) as GameObject;
					// The instance name must equal the prefab name, otherwise Destroy would file
					// it under a different pool.
					go.name = obj.name;
				}
				else
				{
					// A non-GameObject prefab cannot be instantiated as an object, so an empty
					// object named after it is made instead.
					go = new GameObject(obj.name);
				}
			}

			Transform t = go.transform;
			t.parent = parent;
			t.localPosition = pos;
			t.localRotation = rot;

			// A scale of 0 means "keep the current scale", so reused objects keep whatever scale
			// they had.
			if (scale != 0f) t.localScale = new Vector3(scale, scale, scale);
			go.SetActive(true);

			if (resetTween)
			{
				UITweener tw = go.GetComponent<UITweener>();

				if (tw != null)
				{
					tw.ResetToBeginning();
					tw.PlayForward();
				}
			}
		}
		return go;
	}

	/// <summary>
	/// Instantiate a new item using the specified prefab's resource path (2 calls in 1).
	/// </summary>

	static public GameObject Create (string path)
	{
		return Create(instance.mTrans, path, Vector3.zero, Quaternion.identity, 0f);
	}

	/// <summary>
	/// Instantiate a new item using the specified prefab's resource path (2 calls in 1).
	/// </summary>

	static public GameObject Create (string path, Vector3 pos, Quaternion rot)
	{
		return Create(instance.mTrans, path, pos, rot, 0f);
	}

	/// <summary>
	/// Instantiate a new item using the specified prefab's resource path (3 calls in 1).
	/// </summary>

	static public GameObject Create (Transform parent, string path)
	{
		GameObject go = null;

		if (!string.IsNullOrEmpty(path))
		{
			var ent = instance.GetEntry(path);

			if (ent != null && ent.Value.prefab != null)
			{
				if (ent.Value.list.size > 0)
				{
					go = ent.Value.list.Pop();
				}

				if (!go)
				{
					go = Instantiate(ent.Value.prefab) as GameObject;
					// Named after the path, so Destroy returns it to the pool that was registered
					// for this path.
					go.name = path;
				}
			}
			else
			{
				if (ent != null && ent.Value.list.size > 0) go = ent.Value.list.Pop();
				if (!go) go = new GameObject(path);
			}
		}
		else go = new GameObject(path);

		Transform trans = go.transform;
		trans.parent = parent;
		trans.localPosition = Vector3.zero;
		trans.localRotation = Quaternion.identity;
		trans.localScale = Vector3.one;

		go.SetActive(true);
		return go;
	}

	/// <summary>
	/// Instantiate a new item using the specified prefab's resource path (3 calls in 1).
	/// </summary>

	static public GameObject Create (Transform parent, string path, Vector3 pos, Quaternion rot, float scale = 0f)
	{
		GameObject go = null;

		if (!string.IsNullOrEmpty(path))
		{
			var ent = instance.GetEntry(path);

			if (ent != null && ent.Value.prefab != null)
			{
				if (ent.Value.list.size > 0)
				{
					go = ent.Value.list.Pop();
				}

				if (!go)
				{
					go = Instantiate(ent.Value.prefab, pos, rot) as GameObject;
					go.name = path;
				}
			}
			else
			{
				if (ent != null && ent.Value.list.size > 0) go = ent.Value.list.Pop();
				if (!go) go = new GameObject(path);
			}
		}
		else go = new GameObject(path);

		Transform trans = go.transform;
		// Unlike the Object overloads, pos and rot are world values here and are set before
		// reparenting.
		trans.position = pos;
		trans.rotation = rot;
		trans.parent = parent;
		if (scale != 0f) trans.localScale = new Vector3(scale, scale, scale);
		go.SetActive(true);
		return go;
	}

	/// <summary>
	/// Destroy the specified game object, putting it back into the pool if it has been previously created by it.
	/// </summary>

	static public void Destroy (GameObject go)
	{
		if (go)
		{
			go.SetActive(false);
			go.transform.parent = instance.mTrans;

			// Pooling is keyed by name: an object that no pool knows creates a new pool under its
			// name rather than being destroyed.
			var ent = mInst.GetEntry(go.name);

			// Guards against returning the same object twice, which would hand it out twice later.
			if (ent.Value.list.Contains(go))
			{
				Debug.LogError("Item already present", go);
				return;
			}
			ent.Value.list.Add(go);
		}
	}

	class DelayedDestroy { public GameObject go; public float time; }

	static List<DelayedDestroy> mDelayed = new List<DelayedDestroy>();
	static List<DelayedDestroy> mUnused = new List<DelayedDestroy>();

	/// <summary>
	/// Destroy the specified game object.
	/// </summary>

	static public void Destroy (GameObject go, float delay)
	{
		if (delay > 0f)
		{
			// Records are recycled through mUnused to avoid allocating one per delayed destroy.
			var dd = mUnused.Pop() ?? new DelayedDestroy();
			dd.go = go;
			dd.time = Time.time + delay;
			mDelayed.Add(dd);
		}
		else Destroy(go);
	}

	/// <summary>
	/// Destruction of objects must be done on a timer. This prevents errors.
	/// </summary>

	[DoNotObfuscate]
	void PeriodicCleanup ()
	{
		float time = Time.time;

		// The index only advances when nothing is removed, because RemoveAt shifts the next record
		// into slot i.
		for (int i = 0; i < mDelayed.size; )
		{
			DelayedDestroy dd = mDelayed.buffer[i];

			if (dd.time < time)
			{
				Destroy(dd.go);
				dd.go = null;
				mUnused.Add(dd);
				mDelayed.RemoveAt(i);
			}
			else ++i;
		}
	}
}
