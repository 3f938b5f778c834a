// Stand-in for the engine's copying behind Object.Instantiate: clones a hierarchy with its components' fields, references inside it pointed at the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
/// <summary>
/// Copies game objects with their children and components. As the engine, it copies what it serializes: the
/// public and [SerializeField] instance fields of a component, through its class hierarchy, except [NonSerialized]
/// and readonly ones; private run-time state keeps the value the new component's constructor gave it.
/// References to objects inside the copied hierarchy point at their copies, other object references stay,
/// arrays and lists are copied element by element, [Serializable] classes and the engine's own classes are
/// copied deeply, a [SerializeField] callback calls the same method on the copy of its target when that target
/// was copied, and fields of other types (dictionaries...) keep the value the new component's constructor gave them.
/// </summary>

static class Cloner
{
	class RefComparer : IEqualityComparer<object>
	{
		public new bool Equals (object a, object b) { return ReferenceEquals(a, b); }
		public int GetHashCode (object o) { return RuntimeHelpers.GetHashCode(o); }
	}

	static Dictionary<Type, List<FieldInfo>> mFields = new Dictionary<Type, List<FieldInfo>>();
	static Dictionary<Type, bool> mCopyable = new Dictionary<Type, bool>();

	static internal Object Clone (Object original, Transform parent, bool place, Vector3 pos, Quaternion rot)
	{
		Component oc = original as Component;
		GameObject src = (oc != null) ? oc.gameObject : original as GameObject;
		if (src == null) return original.CloneAsset();

		Dictionary<object, object> map = new Dictionary<object, object>(new RefComparer());
		GameObject root = Copy(src, map);
		root.name = src.name + "(Clone)";

		foreach (KeyValuePair<object, object> kv in new List<KeyValuePair<object, object>>(map))
			if (kv.Key is Component && !(kv.Key is Transform)) CopyObject(kv.Key, kv.Value, map);

		Transform t = root.transform;

		if ((object)parent != null)
		{
			t.mParent = parent;
			parent.mChildren.Add(t);
		}
		else if (!place)
		{
			t.mPos = src.transform.position;
			t.mRot = src.transform.rotation;
		}

		if (place) { t.position = pos; t.rotation = rot; }
		root.mActive = src.mActive;
		Host.Refresh(root);
		return (oc != null) ? (Object)map[oc] : root;
	}

	/// <summary>
	/// Copy the object and its children, inactive, with empty components.
	/// </summary>

	static GameObject Copy (GameObject src, Dictionary<object, object> map)
	{
		GameObject go = new GameObject(src.name);
		go.mActive = false;
		go.layer = src.layer;
		go.tag = src.tag;
		go.hideFlags = src.hideFlags;
		Transform st = src.transform, t = go.transform;
		t.mPos = st.mPos;
		t.mRot = st.mRot;
		t.mScale = st.mScale;
		map[src] = go;
		map[st] = t;

		for (int i = 0; i < src.mComponents.Count; ++i)
		{
			Component c = src.mComponents[i];
			if (c is Transform) continue;
			Component cc = go.AddRaw(c.GetType());
			Behaviour b = c as Behaviour;
			if (b != null) ((Behaviour)cc).mEnabled = b.mEnabled;
			map[c] = cc;
		}

		for (int i = 0; i < st.mChildren.Count; ++i)
		{
			GameObject child = st.mChildren[i].mGameObject;
			GameObject cc = Copy(child, map);
			cc.transform.mParent = t;
			t.mChildren.Add(cc.transform);
			cc.mActive = child.mActive;
		}
		return go;
	}

	/// <summary>
	/// Copy the fields of one object onto another of the same type.
	/// </summary>

	static void CopyObject (object src, object dst, Dictionary<object, object> map)
	{
		ISerializationCallbackReceiver rcv = src as ISerializationCallbackReceiver;
		if (rcv != null) rcv.OnBeforeSerialize();
		List<FieldInfo> fields = Fields(src.GetType());
		for (int i = 0; i < fields.Count; ++i) fields[i].SetValue(dst, CopyValue(fields[i].GetValue(src), map));
		rcv = dst as ISerializationCallbackReceiver;
		if (rcv != null) rcv.OnAfterDeserialize();
	}

	static object CopyValue (object v, Dictionary<object, object> map)
	{
		if (v == null) return null;
		Type t = v.GetType();
		if (t.IsPrimitive || t.IsEnum || v is string) return v;
		object copy;
		if (!t.IsValueType && map.TryGetValue(v, out copy)) return copy;
		Delegate d = v as Delegate;
		if (d != null) return (d.Target != null && map.TryGetValue(d.Target, out copy)) ? Delegate.CreateDelegate(t, copy, d.Method) : v;
		if (v is Object) return v;

		if (t.IsArray)
		{
			Array a = (Array)v, b = Array.CreateInstance(t.GetElementType(), a.Length);
			for (int i = 0; i < a.Length; ++i) b.SetValue(CopyValue(a.GetValue(i), map), i);
			return b;
		}

		if (IsList(t))
		{
			copy = Activator.CreateInstance(t);
			MethodInfo add = t.GetMethod("Add", t.GetGenericArguments());
			foreach (object e in (IEnumerable)v) add.Invoke(copy, new object[] { CopyValue(e, map) });
			return copy;
		}

		if (t.IsValueType && !IsDeep(t)) return v;
		copy = (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null) ?
			Activator.CreateInstance(t, true) : FormatterServices.GetUninitializedObject(t);
		if (!t.IsValueType) map[v] = copy;
		CopyObject(v, copy, map);
		return copy;
	}

	static bool IsList (Type t) { return t.IsGenericType && t.GetGenericTypeDefinition().Name == "List`1" && typeof(IEnumerable).IsAssignableFrom(t); }

	static bool IsEngine (Type t) { return t.Namespace != null && t.Namespace.StartsWith("UnityEngine"); }

	static bool IsDeep (Type t)
	{
		return t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly &&
			(t.Namespace == null || !t.Namespace.StartsWith("System")) && !IsEngine(t);
	}

	/// <summary>
	/// Whether a field of this type is copied.
	/// </summary>

	static bool Copyable (Type t)
	{
		bool ok;
		if (mCopyable.TryGetValue(t, out ok)) return ok;
		if (t.IsArray) ok = t.GetArrayRank() == 1 && Copyable(t.GetElementType());
		else if (IsList(t)) ok = Copyable(t.GetGenericArguments()[0]);
		else ok = t.IsPrimitive || t.IsEnum || t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
			IsDeep(t) || (IsEngine(t) && t.IsClass && !typeof(Delegate).IsAssignableFrom(t));
		mCopyable[t] = ok;
		return ok;
	}

	/// <summary>
	/// The copied fields of a type, up to the engine's component base classes.
	/// </summary>

	static List<FieldInfo> Fields (Type type)
	{
		List<FieldInfo> list;
		if (mFields.TryGetValue(type, out list)) return list;
		list = new List<FieldInfo>();

		for (Type t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				bool marked = f.IsDefined(typeof(SerializeField), false);
				if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || marked) &&
					(Copyable(f.FieldType) || (marked && typeof(Delegate).IsAssignableFrom(f.FieldType)))) list.Add(f);
			}

		mFields[type] = list;
		return list;
	}
}
}
