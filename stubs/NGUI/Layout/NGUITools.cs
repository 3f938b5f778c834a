// Stand-in for the UI library's NGUITools: child creation and destruction, component helpers, sound volume, clipboard, colour space, fitting on screen.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// General helpers of the UI library.
/// </summary>

static public class NGUITools
{
	static float mSoundVolume = -1f;
	static AudioSource mSource;
	static KeyCode[] mKeys;

	/// <summary>
	/// Volume of the game's sounds (0..1), kept in PlayerPrefs as "Sound".
	/// </summary>

	static public float soundVolume
	{
		get
		{
			if (mSoundVolume < 0f) mSoundVolume = PlayerPrefs.GetFloat("Sound", 1f);
			return mSoundVolume;
		}
		set
		{
			if (mSoundVolume == value) return;
			mSoundVolume = value;
			PlayerPrefs.SetFloat("Sound", value);
		}
	}

	/// <summary>
	/// Text on the clipboard.
	/// </summary>

	static public string clipboard { get; set; }

	/// <summary>
	/// Every keyboard key a key binding may use (mouse and joystick buttons left out).
	/// </summary>

	static public KeyCode[] keys
	{
		get
		{
			if (mKeys == null)
			{
				List<KeyCode> list = new List<KeyCode>();

				foreach (KeyCode k in System.Enum.GetValues(typeof(KeyCode)))
				{
					string n = k.ToString();
					if (k != KeyCode.None && !n.StartsWith("Mouse") && !n.StartsWith("Joystick") && !list.Contains(k)) list.Add(k);
				}
				mKeys = list.ToArray();
			}
			return mKeys;
		}
	}

	/// <summary>
	/// Play the clip at the sound volume on the library's own audio source (volume at or below 0.01 plays nothing).
	/// </summary>

	static public AudioSource PlaySound (AudioClip clip, float volume = 1f, float pitch = 1f)
	{
		volume *= soundVolume;
		if (clip == null || volume <= 0.01f) return null;

		if (mSource == null)
		{
			GameObject go = new GameObject("UI Sound");
			Object.DontDestroyOnLoad(go);
			mSource = go.AddComponent<AudioSource>();
		}
		mSource.pitch = pitch;
		mSource.PlayOneShot(clip, volume);
		return mSource;
	}

	/// <summary>
	/// New empty child object on the parent's layer.
	/// </summary>

	static public GameObject AddChild (GameObject parent, bool undo = true) { return AddChild(parent, parent != null ? parent.layer : 0); }

	/// <summary>
	/// New empty child object on the given layer.
	/// </summary>

	static public GameObject AddChild (GameObject parent, int layer)
	{
		GameObject go = new GameObject();

		if (parent != null)
		{
			Transform t = go.transform;
			t.parent = parent.transform;
			t.localPosition = Vector3.zero;
			t.localRotation = Quaternion.identity;
			t.localScale = Vector3.one;
		}
		go.layer = layer;
		return go;
	}

	/// <summary>
	/// Instantiate the prefab as a child of the parent, at the prefab's local placement, on the parent's layer.
	/// </summary>

	static public GameObject AddChild (GameObject parent, GameObject prefab)
	{
		GameObject go = Object.Instantiate(prefab);

		if (go != null)
		{
			go.name = prefab.name;

			if (parent != null)
			{
				Transform t = go.transform;
				t.SetParent(parent.transform, false);
				t.localPosition = prefab.transform.localPosition;
				t.localRotation = prefab.transform.localRotation;
				t.localScale = prefab.transform.localScale;
				go.layer = parent.layer;
			}
		}
		return go;
	}

	/// <summary>
	/// Instantiate the prefab as a child of the transform.
	/// </summary>

	static public GameObject AddChild (Transform parent, GameObject prefab) { return AddChild(parent != null ? parent.gameObject : null, prefab); }

	/// <summary>
	/// New child object carrying a new component of the type, named after it.
	/// </summary>

	static public T AddChild<T> (GameObject parent) where T : Component
	{
		GameObject go = AddChild(parent, true);
		go.name = typeof(T).Name;
		return go.AddComponent<T>();
	}

	/// <summary>
	/// New child sprite of the atlas at the given depth.
	/// </summary>

	static public UISprite AddSprite (GameObject go, UIAtlas atlas, string spriteName, int depth)
	{
		UISprite sp = AddChild<UISprite>(go);
		sp.atlas = atlas;
		sp.spriteName = spriteName;
		sp.depth = depth;
		return sp;
	}

	/// <summary>
	/// The object's component of the type, added first if missing.
	/// </summary>

	static public T AddMissingComponent<T> (GameObject go) where T : Component
	{
		T comp = go.GetComponent<T>();
		if (comp == null) comp = go.AddComponent<T>();
		return comp;
	}

	/// <summary>
	/// The component of the type on the object or the closest parent having one.
	/// </summary>

	static public T FindInParents<T> (GameObject go) where T : Component
	{
		if (go == null) return null;

		for (Transform t = go.transform; t != null; t = t.parent)
		{
			T comp = t.GetComponent<T>();
			if (comp != null) return comp;
		}
		return null;
	}

	/// <summary>
	/// Destroy the object at the end of the frame; a game object is taken out of its parent at once.
	/// </summary>

	static public void Destroy (Object obj)
	{
		if (obj == null) return;
		GameObject go = obj as GameObject;
		if (go != null) go.transform.parent = null;
		Object.Destroy(obj);
	}

	/// <summary>
	/// Destroy the object right away.
	/// </summary>

	static public void DestroyImmediate (Object obj) { if (obj != null) Object.DestroyImmediate(obj); }

	/// <summary>
	/// Destroy every child of the transform.
	/// </summary>

	static public void DestroyChildren (Transform t)
	{
		while (t.childCount > 0) Destroy(t.GetChild(0).gameObject);
	}

	/// <summary>
	/// Whether the object is active in the hierarchy.
	/// </summary>

	static public bool GetActive (GameObject go) { return go != null && go.activeInHierarchy; }

	/// <summary>
	/// Whether the component is enabled and its object active in the hierarchy.
	/// </summary>

	static public bool GetActive (Behaviour mb) { return mb != null && mb.enabled && mb.gameObject.activeInHierarchy; }

	/// <summary>
	/// Camera drawing the layer: the UI camera's if one draws it, else the main camera if it draws it.
	/// </summary>

	static public Camera FindCameraForLayer (int layer)
	{
		UICamera uic = UICamera.FindCameraForLayer(layer);
		if (uic != null) return uic.cachedCamera;
		Camera cam = Camera.main;
		return (cam != null && (cam.cullingMask & (1 << layer)) != 0) ? cam : null;
	}

	/// <summary>
	/// Marks an object changed for the engine's editor; there is no editor here.
	/// </summary>

	static public void SetDirty (Object obj, string undoName = "last change") { }

	/// <summary>
	/// Builds the draw calls of the widgets under the object at once; nothing is drawn here.
	/// </summary>

	static public void ImmediatelyCreateDrawCalls (GameObject root) { }

	/// <summary>
	/// The sRGB colour converted to linear space (alpha unchanged).
	/// </summary>

	static public Color GammaToLinearSpace (Color c) { return new Color(ToLinear(c.r), ToLinear(c.g), ToLinear(c.b), c.a); }

	/// <summary>
	/// The linear colour converted to sRGB space (alpha unchanged).
	/// </summary>

	static public Color LinearToGammaSpace (Color c) { return new Color(ToGamma(c.r), ToGamma(c.g), ToGamma(c.b), c.a); }

	static float ToLinear (float v) { return v <= 0.04045f ? v / 12.92f : Mathf.Pow((v + 0.055f) / 1.055f, 2.4f); }
	static float ToGamma (float v) { return v <= 0.0031308f ? v * 12.92f : 1.055f * Mathf.Pow(v, 1f / 2.4f) - 0.055f; }

	/// <summary>
	/// Place the transform at the screen position, then move it so the content's widgets stay within the screen
	/// (the left and bottom edges win when the content is larger). With 'center' the content is centred on the position.
	/// </summary>

	static public void FitOnScreen (Camera cam, Transform t, Transform content, Vector3 pos, bool center = false)
	{
		Vector3 min, max;
		t.position = cam.ScreenToWorldPoint(pos);
		if (!NGUIMath.GetWidgetExtents(t, content, true, null, out min, out max)) return;

		Vector3 local = t.localPosition;
		if (center) { local.x -= (min.x + max.x) * 0.5f; local.y -= (min.y + max.y) * 0.5f; }

		Vector3 sMin = cam.ScreenToWorldPoint(Vector3.zero);
		Vector3 sMax = cam.ScreenToWorldPoint(new Vector3(cam.pixelWidth, cam.pixelHeight, 0f));

		if (t.parent != null)
		{
			sMin = t.parent.InverseTransformPoint(sMin);
			sMax = t.parent.InverseTransformPoint(sMax);
		}

		if (local.x + max.x > sMax.x) local.x = sMax.x - max.x;
		if (local.x + min.x < sMin.x) local.x = sMin.x - min.x;
		if (local.y + max.y > sMax.y) local.y = sMax.y - max.y;
		if (local.y + min.y < sMin.y) local.y = sMin.y - min.y;
		t.localPosition = local;
	}
}
