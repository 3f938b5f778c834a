// Stand-in for the networking library's ComponentSerialization: game object hierarchies, their components' fields and the meshes, materials, textures and clips they use, turned into a DataNode and back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TNet
{
/// <summary>
/// A game object is a node named after it, whose value is its ID, with the children "position",
/// "rotation", "scale" (local), "layer", "tag" (when tagged), "active", "Components" (one child per component, named by its
/// type, holding its fields) and "Children" (the child objects). Serialize adds a "Resources" child
/// with one "Texture", "Material", "Mesh" or "Clip" node per asset the components use, each with the
/// asset's ID as its value; fields refer to assets and to referenced prefabs by ID.
/// A field holding a game object or a component (GameObject, Transform, any Component; also in arrays,
/// lists and nested [Serializable] classes) names it by a quoted string. One of the same hierarchy by its
/// path from the root: "." is the root itself, "./Yaw/Pitch" the child "Pitch" of the root's child "Yaw"
/// (names joined by '/', each the first child of that name). Anything else, never starting with '.', is a
/// path Resources.Load takes, as "Parts/Part Turret A0" or "Effects/Fire": a shipped prefab or resource.
/// A component field gets the first component of its type on the object named. References are set once
/// the whole hierarchy is built, before its components wake up. A turret written by hand (tabs indent,
/// a list's items are " = value" lines under its type; a prefab file's root has a "position"):
///	Turret
///		position = Vector3(0, 0, 0)
///		Components
///			VehicleWeaponTurret
///				turretYaw = "./Yaw"
///				barrels = string[]
///					 = "./Yaw/Pitch"
///				weaponPrefab = "Weapons/Cannon"
///		Children
///			Yaw
///				Children
///					Pitch
/// Fields are saved by the engine's rules: public or [SerializeField] instance fields that are not
/// [NonSerialized] or readonly, nested [Serializable] classes and structs, arrays and lists; engine
/// components also save their settable properties (except the ones that would make copies of shared
/// meshes and materials). References to objects neither in the hierarchy nor loaded by Resources.Load
/// are not kept.
/// </summary>

static public class ComponentSerialization
{
	/// <summary>
	/// Prefabs serialized data refers to, by ID (the game fills it as it loads prefab files).
	/// </summary>

	static public Dictionary<int, GameObject> referencedPrefabs = new Dictionary<int, GameObject>();

	static Dictionary<int, Object> mAssets = new Dictionary<int, Object>();
	static List<Object> mUsed;
	static Transform mRoot;
	static Dictionary<Type, List<FieldOrProperty>> mMembers = new Dictionary<Type, List<FieldOrProperty>>();
	static string[] mSkipped = { "mesh", "material", "materials", "sharedMaterial" };

	/// <summary>
	/// ID an asset is stored under. The asset is remembered, so GetMesh, GetAudioClip and the
	/// serialized fields find it by that ID, and while Serialize runs it is added to the resources.
	/// </summary>

	static public int GetUniqueID (Object obj)
	{
		int id = obj.GetInstanceID();
		mAssets[id] = obj;
		if (mUsed != null && !mUsed.Contains(obj)) mUsed.Add(obj);
		return id;
	}

	/// <summary>Mesh stored under this ID, or null.</summary>
	static public Mesh GetMesh (int id) { return Find(id, typeof(Mesh)) as Mesh; }

	/// <summary>Clip stored under this ID, or null.</summary>
	static public AudioClip GetAudioClip (int id) { return Find(id, typeof(AudioClip)) as AudioClip; }

	static Object Find (int id, Type type)
	{
		Object obj;
		if (type == typeof(GameObject)) { GameObject go; return referencedPrefabs.TryGetValue(id, out go) ? go : null; }
		return (mAssets.TryGetValue(id, out obj) && type.IsInstanceOfType(obj)) ? obj : null;
	}

	/// <summary>
	/// The object, its components and its children, with the assets they use under "Resources".
	/// </summary>

	static public DataNode Serialize (GameObject go)
	{
		mUsed = new List<Object>();
		mRoot = go.transform;

		try
		{
			DataNode root = SerializeObject(go);
			DataNode res = root.AddChild("Resources");
			Type[] order = { typeof(Texture2D), typeof(Material), typeof(Mesh), typeof(AudioClip) };

			for (int i = 0; i < mUsed.Count; ++i)
			{
				Material mat = mUsed[i] as Material;
				if (mat != null && mat.mainTexture is Texture2D) GetUniqueID(mat.mainTexture);
			}

			// Textures first, as materials refer to them
			foreach (Type type in order)
			{
				for (int i = 0; i < mUsed.Count; ++i)
				{
					Object obj = mUsed[i];
					if (obj.GetType() != type) continue;
					DataNode n = res.AddChild(type == typeof(Texture2D) ? "Texture" : (type == typeof(AudioClip) ? "Clip" : type.Name), obj.GetInstanceID());
					n.AddChild("name", obj.name);

					if (obj is Texture2D)
					{
						Texture2D tex = (Texture2D)obj;
						n.AddChild("width", tex.width);
						n.AddChild("height", tex.height);
						n.AddChild("format", tex.format);
						n.AddChild("wrap", tex.wrapMode);
						n.AddChild("filter", tex.filterMode);
						n.AddChild("pixels", tex.GetPixels32());
					}
					else if (obj is Material)
					{
						Material mat = (Material)obj;
						if (mat.shader != null) n.AddChild("shader", mat.shader.name);
						if (mat.HasProperty("_Color")) n.AddChild("color", mat.color);
						if (mat.mainTexture is Texture2D) n.AddChild("texture", mat.mainTexture.GetInstanceID());
					}
					else if (obj is Mesh)
					{
						Mesh mesh = (Mesh)obj;
						n.AddChild("vertices", mesh.vertices);
						if (mesh.normals.Length != 0) n.AddChild("normals", mesh.normals);
						if (mesh.tangents.Length != 0) n.AddChild("tangents", mesh.tangents);
						if (mesh.uv.Length != 0) n.AddChild("uv", mesh.uv);
						if (mesh.uv2.Length != 0) n.AddChild("uv2", mesh.uv2);
						if (mesh.colors32.Length != 0) n.AddChild("colors", mesh.colors32);
						for (int b = 0; b < mesh.subMeshCount; ++b) n.AddChild("triangles", mesh.GetTriangles(b));
					}
					else
					{
						AudioClip clip = (AudioClip)obj;
						n.AddChild("samples", clip.samples);
						n.AddChild("channels", clip.channels);
						n.AddChild("frequency", clip.frequency);
					}
				}
			}
			return root;
		}
		finally { mUsed = null; mRoot = null; }
	}

	static DataNode SerializeObject (GameObject go)
	{
		DataNode node = new DataNode(go.name, go.GetInstanceID());
		Transform t = go.transform;
		node.AddChild("position", t.localPosition);
		node.AddChild("rotation", t.localRotation);
		node.AddChild("scale", t.localScale);
		node.AddChild("layer", go.layer);
		if (go.tag != "Untagged") node.AddChild("tag", go.tag);
		node.AddChild("active", go.activeSelf);

		DataNode comps = node.AddChild("Components");
		foreach (Component c in go.GetComponents<Component>())
			if (!(c is Transform)) SerializeFields(c, comps.AddChild(Serialization.TypeToName(c.GetType())));

		DataNode children = node.AddChild("Children");
		for (int i = 0; i < t.childCount; ++i) children.children.Add(SerializeObject(t.GetChild(i).gameObject));
		return node;
	}

	/// <summary>
	/// Fields and properties saved for a type (see the class summary).
	/// </summary>

	static List<FieldOrProperty> GetMembers (Type type)
	{
		List<FieldOrProperty> list;
		if (mMembers.TryGetValue(type, out list)) return list;
		list = new List<FieldOrProperty>();

		for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
		{
			foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (fi.IsInitOnly || fi.IsNotSerialized || typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
				if (fi.IsPublic || fi.IsDefined(typeof(SerializeField), true)) list.Add(FieldOrProperty.Create(type, fi));
			}

			if (t.Namespace != "UnityEngine" || !typeof(Component).IsAssignableFrom(t)) continue;

			foreach (PropertyInfo pi in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
			{
				if (pi.CanRead && pi.CanWrite && pi.GetIndexParameters().Length == 0 && Array.IndexOf(mSkipped, pi.Name) == -1)
					list.Add(FieldOrProperty.Create(type, pi));
			}
		}
		mMembers[type] = list;
		return list;
	}

	static void SerializeFields (object obj, DataNode node)
	{
		foreach (FieldOrProperty fp in GetMembers(obj.GetType()))
		{
			object data = ToData(fp.GetValue(obj));
			if (data != null) node.AddChild(fp.name, data);
		}
	}

	/// <summary>
	/// Value as stored: objects of the hierarchy and what Resources.Load loaded as their paths, assets and
	/// referenced prefabs as their IDs, lists as object[], objects that serialize themselves as their binary
	/// or DataNode form, other [Serializable] objects as a DataNode of their fields; null for what is not saved.
	/// </summary>

	static object ToData (object v)
	{
		if (v == null) return null;
		Type t = v.GetType();

		if (v is Object)
		{
			Transform tr = (v is GameObject) ? ((GameObject)v).transform : (v is Component) ? ((Component)v).transform : null;

			if (tr != null && tr.IsChildOf(mRoot))
			{
				string s = ".";
				for (; tr != mRoot; tr = tr.parent) s = s.Insert(1, "/" + tr.name);
				return s;
			}
			string path = Resources.PathOf((tr != null) ? tr.gameObject : (Object)v);
			if (path != null) return path;
			if (v is Mesh || v is Material || v is Texture2D || v is AudioClip) return GetUniqueID((Object)v);
			foreach (KeyValuePair<int, GameObject> p in referencedPrefabs) if (p.Value == (Object)v) return p.Key;
			return null;
		}

		IList items = Serialization.GetElements(v);

		if (items != null)
		{
			object[] list = new object[items.Count];
			for (int i = 0; i < list.Length; ++i) list[i] = ToData(items[i]);
			return list;
		}

		if (t.IsPrimitive || t.IsEnum || v is string || Serialization.GetDimensions(t) != 0) return v;

		if (v is IDataNodeSerializable || v is IBinarySerializable)
		{
			// The object writes itself (read back once the resources are loaded); remember the assets it holds
			foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				if (typeof(Object).IsAssignableFrom(fi.FieldType)) ToData(fi.GetValue(v));

			if (!(v is IDataNodeSerializable)) return Serialization.ToBytes((IBinarySerializable)v);
			DataNode content = new DataNode();
			((IDataNodeSerializable)v).Serialize(content);
			return content;
		}

		if (!t.IsSerializable) return null;
		DataNode node = new DataNode();
		SerializeFields(v, node);
		return node;
	}

	/// <summary>
	/// Stored value turned back into a value of the given type (the inverse of ToData).
	/// </summary>

	static object FromData (object data, Type type, Transform root)
	{
		if (data == null) return null;

		if (typeof(Object).IsAssignableFrom(type))
		{
			string path = data as string;
			if (path == null) return Find(Serialization.Convert<int>(data), type);
			bool comp = typeof(Component).IsAssignableFrom(type);
			Object obj;

			if (path == "." || path.StartsWith("./"))
			{
				Transform t = (path == ".") ? root : root.Find(path.Substring(2));
				obj = (t != null) ? t.gameObject : null;
			}
			else obj = Resources.Load(path, comp ? typeof(GameObject) : type);

			if (comp && obj != null) return ((GameObject)obj).GetComponent(type);
			return type.IsInstanceOfType(obj) ? obj : null;
		}
		Type elem = Serialization.GetElementType(type);
		IList items = Serialization.GetElements(data);

		if (elem != null && items != null)
		{
			object[] list = new object[items.Count];
			for (int i = 0; i < list.Length; ++i) list[i] = FromData(items[i], elem, root);
			return Serialization.MakeList(type, list);
		}

		DataNode node = data as DataNode;

		if (node != null && type != typeof(DataNode))
		{
			object obj = type.Create();
			if (obj is IDataNodeSerializable) ((IDataNodeSerializable)obj).Deserialize(node);
			else Deserialize(obj, node, root);
			return obj;
		}

		if (data is byte[] && typeof(IBinarySerializable).IsAssignableFrom(type))
			return Serialization.FromBytes(type, (byte[])data);
		return Serialization.ConvertValue(data, type);
	}

	/// <summary>
	/// Set the component's fields from a component node (paths in the hierarchy start at its object).
	/// </summary>

	static public void Deserialize (Component c, DataNode node) { Deserialize(c, node, c.transform); }

	static void Deserialize (object obj, DataNode node, Transform root)
	{
		List<FieldOrProperty> members = GetMembers(obj.GetType());

		for (int i = 0; i < node.children.size; ++i)
		{
			DataNode child = node.children.buffer[i];

			foreach (FieldOrProperty fp in members)
			{
				if (fp.name != child.name) continue;
				fp.SetValue(obj, FromData(child.value, fp.type, root));
				break;
			}
		}
	}

	/// <summary>
	/// Build the object described by the node (a new one, or the one given): placement, layer,
	/// components with their fields, and children. Components get their fields once the whole hierarchy
	/// is built, before they wake up.
	/// </summary>

	static public GameObject Instantiate (DataNode data, GameObject go = null)
	{
		bool active = (go != null) ? go.activeSelf : data.GetChild<bool>("active", true);
		if (go == null) go = new GameObject(data.name);
		go.SetActive(false);
		List<KeyValuePair<Component, DataNode>> fields = new List<KeyValuePair<Component, DataNode>>();
		Build(data, go, fields);
		foreach (KeyValuePair<Component, DataNode> f in fields) Deserialize(f.Key, f.Value, go.transform);
		go.SetActive(active);
		return go;
	}

	/// <summary>
	/// Placement, layer and components of the object described by the node, and its children; the
	/// components and their nodes are added to the list, to get their fields.
	/// </summary>

	static void Build (DataNode data, GameObject go, List<KeyValuePair<Component, DataNode>> fields)
	{
		Transform t = go.transform;
		t.localPosition = data.GetChild<Vector3>("position", t.localPosition);
		t.localRotation = data.GetChild<Quaternion>("rotation", t.localRotation);
		t.localScale = data.GetChild<Vector3>("scale", t.localScale);
		go.layer = data.GetChild<int>("layer", go.layer);
		go.tag = data.GetChild<string>("tag", go.tag);

		DataNode comps = data.GetChild("Components");

		for (int i = 0; comps != null && i < comps.children.size; ++i)
		{
			Type type = UnityTools.GetType(comps.children.buffer[i].name);
			if (type != null && typeof(Component).IsAssignableFrom(type) && type != typeof(Transform))
				fields.Add(new KeyValuePair<Component, DataNode>(go.AddRaw(type), comps.children.buffer[i]));
		}

		// The components the listed ones require and the node doesn't list, as the editor would have added them
		for (int i = 0; comps != null && i < comps.children.size; ++i)
		{
			Type type = UnityTools.GetType(comps.children.buffer[i].name);
			if (type != null && typeof(Component).IsAssignableFrom(type)) go.AddRequired(type);
		}

		DataNode children = data.GetChild("Children");

		for (int i = 0; children != null && i < children.children.size; ++i)
		{
			GameObject child = new GameObject(children.children.buffer[i].name);
			child.transform.SetParent(t, false);
			Build(children.children.buffer[i], child, fields);
			child.SetActive(children.children.buffer[i].GetChild<bool>("active", true));
		}
	}

	/// <summary>
	/// Create the texture described by a "Texture" resource node and remember it under its ID.
	/// </summary>

	static public Texture2D DeserializeTexture (DataNode node)
	{
		Texture2D tex = new Texture2D(node.GetChild<int>("width"), node.GetChild<int>("height"), node.GetChild<TextureFormat>("format", TextureFormat.RGBA32));
		tex.name = node.GetChild<string>("name");
		tex.wrapMode = node.GetChild<TextureWrapMode>("wrap");
		tex.filterMode = node.GetChild<FilterMode>("filter");
		Color32[] pixels = node.GetChild<Color32[]>("pixels");
		if (pixels != null) tex.SetPixels32(pixels);
		tex.Apply();
		mAssets[node.Get<int>()] = tex;
		return tex;
	}

	/// <summary>
	/// Create the material described by a "Material" resource node (its texture must have been read
	/// first) and remember it under its ID.
	/// </summary>

	static public Material DeserializeMaterial (DataNode node)
	{
		Material mat = new Material(Shader.Find(node.GetChild<string>("shader", "Standard")));
		mat.name = node.GetChild<string>("name");
		DataNode color = node.GetChild("color");
		if (color != null) mat.color = color.Get<Color>();
		DataNode tex = node.GetChild("texture");
		if (tex != null) mat.mainTexture = Find(tex.Get<int>(), typeof(Texture)) as Texture;
		mAssets[node.Get<int>()] = mat;
		return mat;
	}

	/// <summary>
	/// Create the mesh described by a "Mesh" resource node and remember it under its ID.
	/// </summary>

	static public Mesh DeserializeMesh (DataNode node)
	{
		Mesh mesh = new Mesh();
		mesh.name = node.GetChild<string>("name");
		mesh.vertices = node.GetChild<Vector3[]>("vertices");
		mesh.normals = node.GetChild<Vector3[]>("normals");
		mesh.tangents = node.GetChild<Vector4[]>("tangents");
		mesh.uv = node.GetChild<Vector2[]>("uv");
		mesh.uv2 = node.GetChild<Vector2[]>("uv2");
		mesh.colors32 = node.GetChild<Color32[]>("colors");
		int sub = 0;

		for (int i = 0; i < node.children.size; ++i)
		{
			if (node.children.buffer[i].name != "triangles") continue;
			mesh.subMeshCount = sub + 1;
			mesh.SetTriangles(node.children.buffer[i].Get<int[]>(), sub++);
		}
		mAssets[node.Get<int>()] = mesh;
		return mesh;
	}

	/// <summary>
	/// Create the clip described by a "Clip" resource node and remember it under its ID.
	/// </summary>

	static public AudioClip DeserializeClip (DataNode node)
	{
		AudioClip clip = AudioClip.Create(node.GetChild<string>("name"), node.GetChild<int>("samples"),
			node.GetChild<int>("channels"), node.GetChild<int>("frequency"), false);
		mAssets[node.Get<int>()] = clip;
		return clip;
	}
}
}
