// Stand-in for the networking library's UnityTools: instantiating and loading prefabs and resources, finding types by name, layers and hashes.
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace TNet
{
/// <summary>
/// Engine helpers of the networking library.
/// </summary>

static public class UnityTools
{
	/// <summary>Loads a binary resource by path.</summary>
	public delegate byte[] LoadBinaryFunction (string path);

	/// <summary>Finds a prefab by name.</summary>
	public delegate GameObject LoadPrefabFunction (string path);

	/// <summary>
	/// How binary resources are loaded (the game replaces it with its own loader).
	/// Starts as reading the bytes of a TextAsset from Resources.
	/// </summary>

	static public LoadBinaryFunction LoadBinary = delegate (string path)
	{
		TextAsset ta = Resources.Load<TextAsset>(path);
		return (ta != null) ? ta.bytes : null;
	};

	/// <summary>
	/// Looked up first when a prefab is loaded by name (the game's prefab manager sets it).
	/// </summary>

	static public LoadPrefabFunction onLoadPrefab;

	static Transform mRoot;
	static System.Collections.Generic.List<Assembly> mAssemblies;
	static System.Collections.Generic.Dictionary<string, Type> mTypes = new System.Collections.Generic.Dictionary<string, Type>();

	/// <summary>
	/// Inactive object, kept across scene loads, that loaded prefabs are parented to.
	/// </summary>

	static public Transform prefabRoot
	{
		get
		{
			if (mRoot == null)
			{
				GameObject go = new GameObject("Prefabs");
				UnityEngine.Object.DontDestroyOnLoad(go);
				go.SetActive(false);
				mRoot = go.transform;
			}
			return mRoot;
		}
	}

	/// <summary>
	/// Active copy of the prefab, named like it.
	/// </summary>

	static public GameObject Instantiate (GameObject prefab)
	{
		GameObject go = UnityEngine.Object.Instantiate(prefab);
		go.name = prefab.name;
		go.SetActive(true);
		return go;
	}

	/// <summary>
	/// New empty object under the parent, at its origin and on its layer.
	/// </summary>

	static public GameObject AddChild (this GameObject parent) { return NGUITools.AddChild(parent, parent.layer); }

	/// <summary>
	/// New empty object with this name under the parent (see AddChild()).
	/// </summary>

	static public GameObject AddChild (this GameObject parent, string name)
	{
		GameObject go = parent.AddChild();
		go.name = name;
		return go;
	}

	/// <summary>
	/// Active copy of the prefab under the parent, named like it and keeping the prefab's local placement.
	/// </summary>

	static public GameObject AddChild (this GameObject parent, GameObject prefab) { return parent.transform.AddChild(prefab); }

	/// <summary>
	/// Active copy of the prefab under the parent, named like it and keeping the prefab's local placement.
	/// </summary>

	static public GameObject AddChild (this Transform parent, GameObject prefab)
	{
		GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
		go.name = prefab.name;
		go.SetActive(true);
		return go;
	}

	/// <summary>
	/// Active copy of the named prefab (see LoadPrefab) under the parent; null if there is no such prefab.
	/// </summary>

	static public GameObject InstantiateChild (GameObject parent, string prefabName)
	{
		GameObject prefab = LoadPrefab(prefabName);
		return (prefab != null) ? parent.AddChild(prefab) : null;
	}

	/// <summary>
	/// Prefab with this name: the one onLoadPrefab finds, else the one in Resources; null if neither has it.
	/// </summary>

	static public GameObject LoadPrefab (string path)
	{
		GameObject go = (onLoadPrefab != null) ? onLoadPrefab(path) : null;
		return (go != null) ? go : Resources.Load<GameObject>(path);
	}

	/// <summary>
	/// Resource of this type at the path; prefabs are looked up as LoadPrefab does.
	/// </summary>

	static public UnityEngine.Object LoadResource (string path, Type type)
	{
		if (type == typeof(GameObject)) return LoadPrefab(path);
		return Resources.Load(path, type);
	}

	/// <summary>
	/// Resource of type T at the path (see LoadResource), renamed to the given name when one is given.
	/// </summary>

	static public T Load<T> (string path, string name = null) where T : UnityEngine.Object
	{
		T obj = LoadResource(path, typeof(T)) as T;
		if (obj != null && name != null) obj.name = name;
		return obj;
	}

	/// <summary>
	/// Put the object and everything under it on the layer.
	/// </summary>

	static public void SetLayerRecursively (GameObject go, int layer)
	{
		go.layer = layer;
		Transform t = go.transform;
		for (int i = 0; i < t.childCount; ++i) SetLayerRecursively(t.GetChild(i).gameObject, layer);
	}

	/// <summary>
	/// MD5 hash of the data as 32 lowercase hex digits.
	/// </summary>

	static public string GetMD5Hash (byte[] data)
	{
		byte[] hash;
		using (MD5 md5 = MD5.Create()) hash = md5.ComputeHash(data);
		StringBuilder sb = new StringBuilder();
		for (int i = 0; i < hash.Length; ++i) sb.Append(hash[i].ToString("x2"));
		return sb.ToString();
	}

	/// <summary>
	/// Include the assembly (a mod's) in the type searches of GetType.
	/// </summary>

	static public void AddAssembly (this Assembly assembly)
	{
		lock (mTypes)
		{
			if (mAssemblies == null) mAssemblies = new System.Collections.Generic.List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
			if (!mAssemblies.Contains(assembly)) mAssemblies.Add(assembly);
		}
	}

	/// <summary>
	/// Type with this full name (nested types joined by '+'), searched in every loaded assembly and the
	/// added ones, then in the engine's namespace; null if there is none.
	/// </summary>

	static public Type GetType (string name)
	{
		lock (mTypes)
		{
			Type t;
			if (mTypes.TryGetValue(name, out t)) return t;
			if (mAssemblies == null) mAssemblies = new System.Collections.Generic.List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());

			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				if (!mAssemblies.Contains(a)) mAssemblies.Add(a);

			for (int i = 0; i < mAssemblies.Count && t == null; ++i) t = mAssemblies[i].GetType(name);
			for (int i = 0; i < mAssemblies.Count && t == null; ++i) t = mAssemblies[i].GetType("UnityEngine." + name);
			if (t != null) mTypes[name] = t;
			return t;
		}
	}
}
}
