// Stand-in for the engine's Material, Shader and MaterialPropertyBlock: named properties held and read back.
using System.Collections.Generic;

namespace UnityEngine
{
/// <summary>
/// A shader (a name only: nothing is compiled), with the global property values and keywords.
/// </summary>

public class Shader : Object
{
	static Dictionary<string, int> mIDs = new Dictionary<string, int>();
	static Dictionary<string, Shader> mShaders = new Dictionary<string, Shader>();
	static internal Dictionary<int, object> globals = new Dictionary<int, object>();
	static HashSet<string> mKeywords = new HashSet<string>();

	/// <summary>
	/// A stable number for a property name.
	/// </summary>

	static public int PropertyToID (string name)
	{
		int id;
		if (!mIDs.TryGetValue(name, out id)) mIDs[name] = id = mIDs.Count + 1;
		return id;
	}

	/// <summary>
	/// The shader of that name (one object per name).
	/// </summary>

	static public Shader Find (string name)
	{
		Shader s;
		if (!mShaders.TryGetValue(name, out s)) mShaders[name] = s = new Shader { name = name };
		return s;
	}

	/// <summary>
	/// Set a global float.
	/// </summary>

	static public void SetGlobalFloat (int id, float val) { globals[id] = val; }

	/// <summary>
	/// Set a global colour.
	/// </summary>

	static public void SetGlobalColor (int id, Color val) { globals[id] = val; }

	/// <summary>
	/// Set a global vector.
	/// </summary>

	static public void SetGlobalVector (int id, Vector4 val) { globals[id] = val; }

	/// <summary>
	/// Set a global vector array (copied).
	/// </summary>

	static public void SetGlobalVectorArray (int id, Vector4[] val) { globals[id] = val.Clone(); }

	/// <summary>
	/// Set a global texture.
	/// </summary>

	static public void SetGlobalTexture (int id, Texture val) { globals[id] = val; }

	/// <summary>
	/// Set a global texture.
	/// </summary>

	static public void SetGlobalTexture (string name, Texture val) { globals[PropertyToID(name)] = val; }

	/// <summary>
	/// Read a global vector.
	/// </summary>

	static public Vector4 GetGlobalVector (int id) { object o; return globals.TryGetValue(id, out o) ? (Vector4)o : Vector4.zero; }

	/// <summary>
	/// Turn a global keyword on.
	/// </summary>

	static public void EnableKeyword (string keyword) { mKeywords.Add(keyword); }

	/// <summary>
	/// Turn a global keyword off.
	/// </summary>

	static public void DisableKeyword (string keyword) { mKeywords.Remove(keyword); }

	/// <summary>
	/// Whether a global keyword is on.
	/// </summary>

	static public bool IsKeywordEnabled (string keyword) { return mKeywords.Contains(keyword); }
}

/// <summary>
/// A shader with its property values.
/// </summary>

public class Material : Object
{
	internal Dictionary<int, object> mProps = new Dictionary<int, object>();

	/// <summary>
	/// The shader this material uses.
	/// </summary>

	public Shader shader;

	/// <summary>
	/// A material using the given shader.
	/// </summary>

	public Material (Shader shader) { this.shader = shader; }

	/// <summary>
	/// A copy of another material.
	/// </summary>

	public Material (Material source)
	{
		shader = source.shader;
		name = source.name;
		mProps = new Dictionary<int, object>(source.mProps);
	}

	/// <summary>
	/// The "_Color" property.
	/// </summary>

	public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

	/// <summary>
	/// The "_MainTex" property.
	/// </summary>

	public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

	T Get<T> (int id) { object o; return mProps.TryGetValue(id, out o) ? (T)o : default(T); }

	/// <summary>
	/// Whether the property has a value.
	/// </summary>

	public bool HasProperty (int id) { return mProps.ContainsKey(id); }

	/// <summary>
	/// Whether the property has a value.
	/// </summary>

	public bool HasProperty (string name) { return mProps.ContainsKey(Shader.PropertyToID(name)); }

	/// <summary>
	/// Set a float property.
	/// </summary>

	public void SetFloat (int id, float val) { mProps[id] = val; }

	/// <summary>
	/// Set a float property.
	/// </summary>

	public void SetFloat (string name, float val) { mProps[Shader.PropertyToID(name)] = val; }

	/// <summary>
	/// Read a float property.
	/// </summary>

	public float GetFloat (string name) { return Get<float>(Shader.PropertyToID(name)); }

	/// <summary>
	/// Set a colour property.
	/// </summary>

	public void SetColor (string name, Color val) { mProps[Shader.PropertyToID(name)] = val; }

	/// <summary>
	/// Read a colour property.
	/// </summary>

	public Color GetColor (int id) { return Get<Color>(id); }

	/// <summary>
	/// Read a colour property.
	/// </summary>

	public Color GetColor (string name) { return Get<Color>(Shader.PropertyToID(name)); }

	/// <summary>
	/// Set a vector property.
	/// </summary>

	public void SetVector (int id, Vector4 val) { mProps[id] = val; }

	/// <summary>
	/// Read a vector property.
	/// </summary>

	public Vector4 GetVector (int id) { return Get<Vector4>(id); }

	/// <summary>
	/// Set a texture property.
	/// </summary>

	public void SetTexture (int id, Texture val) { mProps[id] = val; }

	/// <summary>
	/// Set a texture property.
	/// </summary>

	public void SetTexture (string name, Texture val) { mProps[Shader.PropertyToID(name)] = val; }

	/// <summary>
	/// Read a texture property.
	/// </summary>

	public Texture GetTexture (string name) { return Get<Texture>(Shader.PropertyToID(name)); }

	/// <summary>
	/// Make this material's pass current for drawing; nothing is drawn, so it always succeeds.
	/// </summary>

	public bool SetPass (int pass) { return true; }
}

/// <summary>
/// Per-renderer property overrides.
/// </summary>

public class MaterialPropertyBlock
{
	internal Dictionary<int, object> mProps = new Dictionary<int, object>();

	/// <summary>
	/// Whether no property is set.
	/// </summary>

	public bool isEmpty { get { return mProps.Count == 0; } }

	/// <summary>
	/// Remove all properties.
	/// </summary>

	public void Clear () { mProps.Clear(); }

	/// <summary>
	/// Set a float property.
	/// </summary>

	public void SetFloat (int id, float val) { mProps[id] = val; }

	/// <summary>
	/// Set a float property.
	/// </summary>

	public void SetFloat (string name, float val) { mProps[Shader.PropertyToID(name)] = val; }

	/// <summary>
	/// Set a colour property.
	/// </summary>

	public void SetColor (int id, Color val) { mProps[id] = val; }

	/// <summary>
	/// Set a colour property.
	/// </summary>

	public void SetColor (string name, Color val) { mProps[Shader.PropertyToID(name)] = val; }

	/// <summary>
	/// Set a vector property.
	/// </summary>

	public void SetVector (int id, Vector4 val) { mProps[id] = val; }

	/// <summary>
	/// Set a texture property.
	/// </summary>

	public void SetTexture (int id, Texture val) { mProps[id] = val; }

	/// <summary>
	/// Set a GPU buffer property.
	/// </summary>

	public void SetBuffer (string name, ComputeBuffer val) { mProps[Shader.PropertyToID(name)] = val; }

	/// <summary>
	/// Read a float property.
	/// </summary>

	public float GetFloat (int id) { object o; return mProps.TryGetValue(id, out o) ? (float)o : 0f; }

	/// <summary>
	/// Read a colour property.
	/// </summary>

	public Color GetColor (int id) { object o; return mProps.TryGetValue(id, out o) ? (Color)o : new Color(0f, 0f, 0f, 0f); }
}
}
