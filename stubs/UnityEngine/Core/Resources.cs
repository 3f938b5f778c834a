// Stand-in for the engine's Resources: loads the files shipped with the game under its 'Resources' folder (text, images,
// WAV sounds, and prefabs in the networking library's data-tree form).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
/// <summary>
/// Assets shipped in '<program folder>/Resources/', loaded by path without extension.
/// </summary>

static public class Resources
{
	// How each kind of asset is made from a file, tried in order; a loader returns null for a file it can't use.
	// Adding an asset type is one line here.
	static List<KeyValuePair<Type, Func<string, Object>>> mLoaders = new List<KeyValuePair<Type, Func<string, Object>>>
	{
		new KeyValuePair<Type, Func<string, Object>>(typeof(TextAsset), f => new TextAsset(File.ReadAllBytes(f))),
		new KeyValuePair<Type, Func<string, Object>>(typeof(Texture2D), f => Texture2D.FromFile(f)),
		new KeyValuePair<Type, Func<string, Object>>(typeof(AudioClip), f => AudioClip.FromWav(f)),
		new KeyValuePair<Type, Func<string, Object>>(typeof(GameObject), LoadPrefab),
	};

	/// <summary>
	/// A prefab: a file in the data-tree form ComponentSerialization reads, with the assets it uses under "Resources".
	/// The object is built under an inactive root of the assets, which is no object of a scene: it waits there across
	/// scene loads and the host's resets, as an asset does; null for a file of another kind. It is kept before it is
	/// built, so a prefab naming itself, or one naming it while it is built, gets it.
	/// </summary>

	static Object LoadPrefab (string file)
	{
		TNet.DataNode root = TNet.DataNode.Read(File.ReadAllBytes(file));
		if (root == null || root.GetChild("position") == null) return null;
		TNet.DataNode res = root.GetChild("Resources");

		for (int i = 0; res != null && i < res.children.size; ++i)
		{
			TNet.DataNode node = res.children.buffer[i];
			if (node.name == "Texture") TNet.ComponentSerialization.DeserializeTexture(node);
			else if (node.name == "Material") TNet.ComponentSerialization.DeserializeMaterial(node);
			else if (node.name == "Mesh") TNet.ComponentSerialization.DeserializeMesh(node);
			else if (node.name == "Clip") TNet.ComponentSerialization.DeserializeClip(node);
		}
		GameObject go = new GameObject(root.name);
		go.transform.parent = assets;
		mLoaded[mLoading] = go;
		return TNet.ComponentSerialization.Instantiate(root, go);
	}

	static Dictionary<string, Object> mLoaded = new Dictionary<string, Object>();
	static string mLoading;		// key of the asset being loaded
	static Transform mAssets;

	/// <summary>
	/// Inactive root the loaded prefabs wait under, left out of the scene's objects.
	/// </summary>

	static Transform assets
	{
		get
		{
			if ((object)mAssets == null)
			{
				GameObject go = new GameObject("Resources");
				Host.mObjects.Remove(go);
				go.SetActive(false);
				mAssets = go.transform;
			}
			return mAssets;
		}
	}

	/// <summary>
	/// Load the asset of the given type at the path, or null.
	/// </summary>

	static public T Load<T> (string path) where T : Object { return Load(path, typeof(T)) as T; }

	/// <summary>
	/// Load the asset of the given type at the path, or null. Loading the same path again gives the same object.
	/// </summary>

	static public Object Load (string path, Type type)
	{
		string key = type.FullName + ":" + path;
		Object obj;
		if (mLoaded.TryGetValue(key, out obj) && obj) return obj;

		string dir = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources"), Path.GetDirectoryName(path));
		if (!Directory.Exists(dir)) return null;
		string[] files = Directory.GetFiles(dir, Path.GetFileName(path) + ".*");
		mLoading = key;

		foreach (KeyValuePair<Type, Func<string, Object>> loader in mLoaders)
		{
			if (!type.IsAssignableFrom(loader.Key)) continue;

			foreach (string f in files)
			{
				obj = loader.Value(f);
				if (obj == null) continue;
				obj.name = Path.GetFileName(path);
				mLoaded[key] = obj;
				return obj;
			}
		}
		return null;
	}

	/// <summary>
	/// Load every asset of the given type in the folder at the path and in its subfolders, in the order of their paths.
	/// </summary>

	static public T[] LoadAll<T> (string path) where T : Object
	{
		List<T> list = new List<T>();
		string res = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources");
		string dir = Path.Combine(res, path);
		if (!Directory.Exists(dir)) return list.ToArray();
		string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
		Array.Sort(files, StringComparer.Ordinal);

		foreach (string f in files)
		{
			string rel = f.Substring(res.Length + 1).Replace('\\', '/');
			T obj = Load<T>(rel.Substring(0, rel.Length - Path.GetExtension(rel).Length));
			if (obj != null) list.Add(obj);
		}
		return list.ToArray();
	}

	/// <summary>
	/// Path the object was loaded from, or null for an object Load did not give.
	/// </summary>

	static internal string PathOf (Object obj)
	{
		foreach (KeyValuePair<string, Object> p in mLoaded)
			if ((object)p.Value == obj) return p.Key.Substring(p.Key.IndexOf(':') + 1);
		return null;
	}

	/// <summary>
	/// Forget the loaded assets, so the next Load reads their files again, but for the prefabs: the game keeps those it
	/// loads (its prefab manager holds them), and an asset in use stays loaded.
	/// </summary>

	static public void UnloadUnusedAssets ()
	{
		List<string> unused = new List<string>();
		foreach (KeyValuePair<string, Object> p in mLoaded) if (!(p.Value is GameObject)) unused.Add(p.Key);
		foreach (string key in unused) mLoaded.Remove(key);
	}
}
}
