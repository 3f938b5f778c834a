using UnityEngine;
using System.IO;
using System.Collections;
using System;
using TNet;

/// <summary>
/// Helper script that stores a generated 2D thumbnail of the specified prefab.
/// The purpose of this is to be able to show previews of 3D objects during loading that would normally not be possible.
/// </summary>

public class PrefabManager : MonoBehaviour
{
	public class Prefab
	{
		public string name;
		public DataNode data;
		public RenderTexture thumbnail;
		public GameObject loaded;				// Loaded copy, as stored in the Prefab Manager
		public GameObject existing;				// Existing object, as-is
		public PrefabFilter filter;
		public CraftingRequirement crafting;
		public Transform preview;
		public Vector3 rendererCenter;			// Required renderer center
		public float rendererRadius;			// Required renderer radius
		public List<string> requiredTechs;

		public Prefab () {}

		public Prefab (string name)
		{
			this.name = name;
			FillResearch();
		}

		/// <summary>
		/// Get the prefab used by the manager.
		/// </summary>

		public GameObject prefab
		{
			get	{ return (loaded != null) ? loaded : existing; }
		}

		/// <summary>
		/// Instantiate this prefab or return a loaded prefab of it.
		/// </summary>

		public GameObject Instantiate()
		{
			GameObject pref = prefab;
			GameObject go = (pref != null) ? UnityTools.Instantiate(pref) : null;
			if (go != null)
			{
				go.name = prefab.name;
				go.SetActive(true);
			}
			return go;
		}

		/// <summary>
		/// Whether this prefab contains the specified filter.
		/// </summary>

		public bool ContainsFilter (string s)
		{
			return (filter != null) && filter.ContainsFilter(s);
		}

		/// <summary>
		/// Fill the list of research for this item.
		/// </summary>

		public void FillResearch ()
		{
			if (requiredTechs != null) requiredTechs.Clear();

			DataNode root = Technology.list;
			List<DataNode> children = root.children;

			for (int i = 0; i < children.size; ++i)
			{
				Technology tech = children.buffer[i].Get<Technology>();
				if (tech == null)
				{
					Debug.LogWarning("Tech not found: " + children.buffer[i].name);
					continue;
				}
				
				if (tech.unlocks != null && tech.unlocks.Contains(name))
				{
					if (requiredTechs == null) requiredTechs = new List<string>();
					requiredTechs.Add(tech.name);
				}
			}
		}

		public bool IsUnlockedBy (GameFaction faction)
		{
			if (faction == null) return (requiredTechs == null);

			if (requiredTechs != null)
			{
				for (int i = 0; i < requiredTechs.size; ++i)
				{
					string tech = requiredTechs[i];
					if (!faction.HasTech(tech)) return false;
				}
			}
			return true;
		}

		public bool IsPartiallyUnlockedBy (GameFaction faction)
		{
			if (faction == null) return (requiredTechs == null);

			if (requiredTechs != null)
			{
				for (int i = 0; i < requiredTechs.size; ++i)
					if (faction.HasTech(requiredTechs[i])) return true;
				return false;
			}
			return true;
		}

		public string GetMissingTech (GameFaction fac)
		{
			if (fac == null)
				return requiredTechs == null || requiredTechs.size == 0 ? null : requiredTechs[0];

			if (requiredTechs != null)
			{
				for (int i = 0; i < requiredTechs.size; ++i)
				{
					string tech = requiredTechs[i];
					if (!fac.HasTech(tech)) return tech;
				}
			}
			return null;
		}
	}

	public delegate void OnLoadFunc (string partName);
	[System.NonSerialized] static public OnLoadFunc onLoad;
	[System.NonSerialized] static public System.Action onFinishedLoading;

	/// <summary>
	/// Size of the preview. The image is actually padded with extra space around it, hence weird next number.
	/// </summary>

	public const int previewSize = 96;
	public const int paddedPreviewdSize = 100;

	[System.NonSerialized] static public bool isPreview = false;
	[System.NonSerialized] static public PrefabManager instance = null;
	[System.NonSerialized] static bool mFinishedLoading = false;

	public GameObject root;
	public Transform spin;
	public Transform offset;
	public Camera previewCam;

	[Tooltip("Prefab for the 3D arrow that can be spawned above points of interest")]
	public GameObject arrow;
	[Tooltip("Dummy object that will be rendered if there are no renderers available")]
	public GameObject dummy;
	[Tooltip("Texture used for damage visualization")]
	public Texture2D damageTex;
	[Tooltip("List of all the built-in prefabs that don't need to be loaded")]
	public GameObject[] builtInPrefabs;
	[Tooltip("List of prefabs that have been deprecated and are no longer in use but are still referenced for backwards compatibility")]
	public GameObject[] deprecatedPrefabs;

	[System.NonSerialized] static public List<Prefab> prefabs = new List<Prefab>();
	[System.NonSerialized] static System.Collections.Generic.Dictionary<string, Prefab> mDict = new System.Collections.Generic.Dictionary<string, Prefab>();
	[System.NonSerialized] static System.Collections.Generic.List<MonoBehaviour> mTemp = new System.Collections.Generic.List<MonoBehaviour>();

	/// <summary>
	/// Convert the specified prefab name into a part type. ("Part Armor A0" -> "Armor")
	/// </summary>

	static public string ResolvePartType (string prefabName)
	{
		if (prefabName.StartsWith("Part "))
		{
			if (prefabName.StartsWith("Part Armor "))
			{
				return "Armor";
			}
			else if (prefabName.StartsWith("Part Generator "))
			{
				return "Generator";
			}
			else if (prefabName == "Part Turret H0" ||
					 prefabName == "Part Turret I0" ||
					 prefabName == "Part Turret G0")
			{
				return prefabName;
			}
			else if (prefabName.StartsWith("Part Turret "))
			{
				return "Primary";
			}
		}
		else if (prefabName.StartsWith("Small Tower "))
		{
			if (prefabName == "Small Tower A0" || prefabName == "Small Tower B0") return "Tower 0";
			if (prefabName == "Small Tower A2" || prefabName == "Small Tower B2") return "Tower 2";
		}
		return prefabName;
	}

	/// <summary>
	/// Replace generic categorical prefab names with specific parts (for example, "Part Armor x0" to "Part Armor A0").
	/// </summary>

	static public string ChoosePrefab (string partType, int tier, float rndVal = -1f)
	{
		// Load the parts config
		DataNode parts = Game.GetConfig("Parts");
		if (parts == null) return partType;

		// Try to find this part in the config
		DataNode part = parts.GetChild(partType);
		if (part == null) return partType;

		// Replace the part
		string newPart = ChoosePart(part, tier, (rndVal == -1f) ? UnityEngine.Random.value : rndVal);
		return newPart;
	}

	/// <summary>
	/// Random part selector based on indices and weight. Min = X, Max = Y, Weight = Z
	/// </summary>

	static public string ChoosePart (DataNode parts, int tier, float rndVal = -1f)
	{
		if (rndVal == -1f) rndVal = UnityEngine.Random.value;
		float weight = 0f;
		float maxMax = 0f;

		for (int i = 0; i < parts.children.size; ++i)
		{
			DataNode part = parts.children.buffer[i];
			Vector3 v = part.Get<Vector3>();
			if (maxMax < v.y) maxMax = v.y;
			if (tier < v.x || tier > v.y) continue;
			weight += v.z;
		}

		if (weight == 0f)
		{
			if (maxMax > 0f)
			{
				for (int i = 0; i < parts.children.size; ++i)
				{
					DataNode part = parts.children.buffer[i];
					Vector3 v = part.Get<Vector3>();
					if (maxMax == v.y) weight += v.z;
				}
			}
			else
			{
				Debug.LogError("No valid raider choice for part " + parts.name + " (tier " + tier + ")");
				return null;
			}
		}
		else maxMax = 0f;

		float currentWeight = weight * rndVal;

		for (int i = 0; i < parts.children.size; ++i)
		{
			DataNode part = parts.children.buffer[i];
			Vector3 v = part.Get<Vector3>();

			if (maxMax == 0f)
			{
				if (tier < v.x || tier > v.y) continue;
				currentWeight -= v.z;
				if (currentWeight <= 0f) return part.name;
			}
			else if (v.y == maxMax)
			{
				currentWeight -= v.z;
				if (currentWeight <= 0f) return part.name;
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the specified prefab. If not present, it will check the Resources folder for an entry with the same name.
	/// </summary>

	static public Prefab Get (string name, bool loadIfMissing = true, bool autoResolve = false, uint randomSeed = 0)
	{
		if (!string.IsNullOrEmpty(name))
		{
			if (autoResolve)
			{
				// If this is within a faction, use the faction's ID
				if (randomSeed == 0 && WorldGenerator.instanceID != 0) randomSeed = (uint)WorldGenerator.instanceID;

				if (randomSeed != 0)
				{
					int localTier = (WorldGenerator.instanceID != 0) ? WorldGenerator.instanceTier : MyPlayer.lootTier;
					RandomGenerator rnd = new RandomGenerator(randomSeed);
					name = ChoosePrefab(ResolvePartType(name), localTier, rnd.value);
					if (name == null) return null;
				}
			}

			Prefab pf;

			if (mDict.TryGetValue(name, out pf))
				return (pf.prefab != null) ? pf : null;

			bool fix = false;

			if (name == "Part AWGS A0") { name = "Part Computer A0"; fix = true; }
			else if (name == "Part AWGS A1") { name = "Part Computer A1"; fix = true; }
			else if (name == "Part Hull Regen A0") { name = "Part Computer B0"; fix = true; }
			else if (name == "Part Shield Regen A0") { name = "Part Computer C0"; fix = true; }
			else if (name == "Part Shield B1") { name = "Part Shield A1"; fix = true; }
			else if (name == "Part Generator B4") { name = "Part Generator B3"; fix = true; }

			if (fix && mDict.TryGetValue(name, out pf))
				return (pf.prefab != null) ? pf : null;

			if (loadIfMissing)
			{
				// Search for an actual existing prefab
				GameObject go = Resources.Load<GameObject>(name);
				
				if (go == null)
				{
					// If we haven't found the prefab yet, try appending "Parts/" in front of it (backwards compatibility with old naming pattern)
					if (name.StartsWith("Part "))
					{
						go = Resources.Load<GameObject>("Parts/" + name);
					}
					else if (name.StartsWith("Vehicle ") || name.StartsWith("Protector "))
					{
						go = Resources.Load<GameObject>("Vehicles/" + name);
					}
					else if (name.StartsWith("Turret "))
					{
						go = Resources.Load<GameObject>("Turrets/" + name);
					}
					else if (name.StartsWith("Projectile "))
					{
						go = Resources.Load<GameObject>("Projectiles/" + name);
					}
					else
					{
						go = Resources.Load<GameObject>("Placeables/" + name);
					}
				}

				if (go != null)
				{
					pf = new Prefab(name);
					pf.existing = go;
					pf.filter = go.GetComponent<PrefabFilter>();
					pf.crafting = go.GetComponent<CraftingRequirement>();
					prefabs.Add(pf);
					mDict.Add(name, pf);
					return pf;
				}

				pf = new Prefab(name);
				prefabs.Add(pf);
				mDict.Add(name, pf);
			}
		}
		return null;
	}

	static public bool finishedLoading { get { return mFinishedLoading; } }

	void Awake ()
	{
		if (instance == null)
		{
			instance = this;

			if (transform != null && transform.parent != null)
					DontDestroyOnLoad(transform.parent.gameObject);
			else	DontDestroyOnLoad(gameObject);

			UnityTools.onLoadPrefab = GetGameObject;

			if (builtInPrefabs != null)
			{
				for (int i = 0; i < builtInPrefabs.Length; ++i)
				{
					GameObject go = builtInPrefabs[i];
					if (go != null && Get(go.name, false) == null)
					{
						Prefab pf = new Prefab(go.name);
						pf.existing = go;
						pf.filter = go.GetComponent<PrefabFilter>();
						pf.crafting = go.GetComponent<CraftingRequirement>();
						prefabs.Add(pf);
						mDict.Add(pf.name, pf);
					}
				}
			}

			if (deprecatedPrefabs != null)
			{
				for (int i = 0; i < deprecatedPrefabs.Length; ++i)
				{
					GameObject go = deprecatedPrefabs[i];
					if (go != null && Get(go.name, false) == null)
					{
						Prefab pf = new Prefab(go.name);
						pf.existing = go;
						pf.filter = NGUITools.AddMissingComponent<PrefabFilter>(go);
						pf.filter.isDeprecated = true;
						pf.crafting = go.GetComponent<CraftingRequirement>();
						prefabs.Add(pf);
						mDict.Add(pf.name, pf);
					}
				}
			}
		}
		else if (instance != this) Destroy(gameObject);
	}

	static GameObject GetGameObject (string name)
	{
		Prefab pf = Get(name);
		return (pf != null) ? pf.prefab : null;
	}

	/// <summary>
	/// Load all prefabs from WoTW save files.
	/// </summary>

	static public IEnumerator LoadPrefabs ()
	{
		var list = ModManager.enabledMods;

		// Mods can effectively replace pre-existing prefabs,
		// so it's important that they are loaded in an order by which new mods
		// are loaded last. Last mod = won't be overwritten.

		for (int b = 0, bmax = list.size; b < bmax; ++b)
		{
			ModManager.Mod mod = list[b];
			if (mod.hasError) continue;

			string[] files = mod.assetPaths;

			if (files != null)
			{
				// List of successfully loaded prefabs
				List<Prefab> loading = new List<Prefab>();
				System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
				long lastPause = -100;

				for (int a = 0, amax = files.Length; a < amax; ++a)
				{
					string path = files[a].Replace('\\', '/');
					if (onLoad != null) onLoad(path);
					string name = System.IO.Path.GetFileNameWithoutExtension(path).Replace(".prefab", string.Empty);

					mod.status = Localization.Format("LoadingX", name);

					if (lastPause < 0)
					{
						yield return null;
						lastPause = sw.ElapsedMilliseconds;
					}

					Load(path, name, loading);

					long time = sw.ElapsedMilliseconds;

					// Prefabs can sometimes take a while to load. If they haven't been loaded for
					// over 'max' milliseconds, pause the loading for one frame.
					if (time - lastPause > 20) 
					{
						lastPause = time;
						yield return null;
					}
				}

				// Instantiate each prefab
				lastPause = -100;

				for (int c = 0, cmax = loading.size; c < cmax; ++c)
				{
					Prefab pf = loading.buffer[c];

					mod.status = Localization.Format("CreatingX", pf.name);

					if (lastPause < 0)
					{
						yield return null;
						lastPause = sw.ElapsedMilliseconds;
					}

					Deserialize(pf);

					long time = sw.ElapsedMilliseconds;

					// Prefabs can sometimes take a while to load. If they haven't been loaded for
					// over 'max' milliseconds, pause the loading for one frame.
					if (time - lastPause > 20)
					{
						lastPause = time;
						yield return null;
					}
				}

				mod.status = string.Empty;
			}
		}

		// Load the costs
		DataNode pfNode = Game.GetConfig("Prefabs");

		if (pfNode != null && pfNode.children.size > 0)
		{
			for (int i = 0; i < pfNode.children.size; ++i)
			{
				DataNode node = pfNode.children.buffer[i];
				Prefab pf = PrefabManager.Get(node.name);
				if (pf != null && pf.crafting != null) pf.crafting.Deserialize(node);
			}
		}

		// Add all "unlocks" to the prefab list
		DataNode techNode = Game.GetConfig("Tech");

		if (techNode != null && techNode.children.size > 0)
		{
			for (int i = 0; i < techNode.children.size; ++i)
			{
				Technology tech = techNode.children.buffer[i].Get<Technology>();
				if (tech != null && tech.unlocks != null)
					for (int u = 0; u < tech.unlocks.size; ++u)
						Get(tech.unlocks[u]);
			}
		}

		// Sort all prefabs alphabetically
		prefabs.Sort(CompareFunc);

		// Finished loading
		mFinishedLoading = true;
		if (onFinishedLoading != null) onFinishedLoading();
	}

	/// <summary>
	/// Sorting comparison function.
	/// </summary>

	static int CompareFunc (Prefab a, Prefab b)
	{
		if (a.filter == null)
		{
			return (b.filter == null) ? a.name.CompareTo(b.name) : 1;
		}
		else if (b.filter == null) return -1;
		return (a.filter.sortOrder == b.filter.sortOrder) ?
			a.name.CompareTo(b.name) :
			a.filter.sortOrder.CompareTo(b.filter.sortOrder);
	}

	void OnDestroy ()
	{
		if (instance == this)
		{
			instance = null;

			if (prefabs != null)
			{
				for (int i = 0; i < prefabs.size; ++i)
				{
					Prefab pf = prefabs.buffer[i];

					if (pf.loaded != null)
					{
						Destroy(pf.loaded);
						pf.loaded = null;
					}

					if (pf.preview != null)
					{
						Destroy(pf.preview.gameObject);
						pf.preview = null;
					}
				}
				prefabs.Clear();
			}
			mDict.Clear();
		}
	}

	/// <summary>
	/// Load the specified prefab into memory.
	/// </summary>

	static void Load (string path, string name, List<Prefab> list)
	{
		byte[] bytes = ResourceLoader.LoadBytes(path, true, true);

		if (bytes != null)
		{
			DataNode root = DataNode.Read(bytes);

			if (root != null)
			{
				// Import associated textures and models contained in the file
				DataNode res = root.GetChild("Resources");

				if (res != null)
				{
					for (int i = 0; i < res.children.size; ++i)
					{
						DataNode node = res.children.buffer[i];

						if (node.name == "Texture")
						{
							ComponentSerialization.DeserializeTexture(node);
						}
						else if (node.name == "Material")
						{
							ComponentSerialization.DeserializeMaterial(node);
						}
						else if (node.name == "Mesh")
						{
							ComponentSerialization.DeserializeMesh(node);
						}
						else if (node.name == "Clip")
						{
							ComponentSerialization.DeserializeClip(node);
						}
					}
				}

				// Import contained prefabs
				DataNode prefabsNode = root.GetChild("Prefabs");

				if (prefabsNode != null)
				{
					// Okay, so there are one or multiple prefabs in this object
					for (int i = 0; i < prefabsNode.children.size; ++i)
					{
						DataNode node = prefabsNode.children.buffer[i];
						Prefab pf = new Prefab(node.name);
						pf.data = node;

						// Create the raw prefab
						pf.loaded = new GameObject(node.name);
						DontDestroyOnLoad(pf.loaded);
						pf.loaded.SetActive(false);
						pf.loaded.hideFlags = HideFlags.DontSave;
						pf.loaded.transform.parent = UnityTools.prefabRoot;

						// Remember it
						ComponentSerialization.referencedPrefabs[node.Get<int>()] = pf.loaded;
						Prefab old;
						if (mDict.TryGetValue(node.name, out old)) prefabs.Remove(old);
						prefabs.Add(pf);
						mDict[node.name] = pf;
						list.Add(pf);
					}
				}
				else if (root.GetChild("position") != null)
				{
					// Just one prefab. Just use the name as the key.
					if (name == null)
						name = System.IO.Path.GetFileNameWithoutExtension(path);

					Prefab pf = new Prefab(name);
					pf.data = root;

					// Create the raw prefab
					pf.loaded = new GameObject(name);
					DontDestroyOnLoad(pf.loaded);
					pf.loaded.SetActive(false);
					pf.loaded.hideFlags = HideFlags.DontSave;
					pf.loaded.transform.parent = UnityTools.prefabRoot;

					// Remember it
					Prefab old;
					if (mDict.TryGetValue(name, out old)) prefabs.Remove(old);
					prefabs.Add(pf);
					mDict[name] = pf;
					list.Add(pf);
				}
			}
		}
		else
		{
			Debug.LogWarning("Unable to load " + path);
		}
	}

	/// <summary>
	/// Actually go through the trouble of deserializing the prefab.
	/// </summary>

	static void Deserialize (Prefab prefab)
	{
		if (prefab.data != null)
		{
			GameObject prefabObject = null;

			try
			{
				// Deserialize all children
				prefabObject = ComponentSerialization.Instantiate(prefab.data, prefab.loaded);

				if (prefabObject != prefab.loaded)
				{
					DontDestroyOnLoad(prefabObject);
					prefabObject.hideFlags = HideFlags.DontSave;
					prefabObject.transform.parent = UnityTools.prefabRoot;
					prefab.loaded = prefabObject;
				}
			}
			catch (System.Exception ex)
			{
				Debug.LogError("Unable to instantiate " + prefab.name + "\n" + ex.Message + "\n" + ex.StackTrace + "\n");
				if (prefab.loaded != null) Destroy(prefab.loaded);
				prefab.loaded = null;
				return;
			}

			if (prefab.loaded != null)
			{
				Transform t = prefab.loaded.transform;
				t.localPosition = Vector3.zero;
				t.localRotation = Quaternion.identity;
				t.localScale = Vector3.one;
				prefab.filter = prefab.loaded.GetComponent<PrefabFilter>();
				prefab.crafting = prefab.loaded.GetComponent<CraftingRequirement>();
			}
			else
			{
				Debug.LogWarning("Unable to instantiate " + prefab.name);
			}
			prefab.data = null;
		}
	}

	/// <summary>
	/// Trigger the thumbnail refresh when it's needed (such as when the screen resolution gets changed).
	/// </summary>

	void OnApplicationFocus (bool focus) { if (mFinishedLoading && focus) Invoke("RefreshThumbnails", 0.001f); }
	void RefreshThumbnails ()
	{
		for (int i = 0; i < prefabs.size; ++i)
		{
			Prefab prefab = prefabs.buffer[i];
			if (prefab.preview != null) UpdatePreview(prefab, 0f);
		}
	}

	/// <summary>
	/// Update the specified prefab's preview.
	/// </summary>

	static public void UpdatePreview (Prefab prefab, float rotation)
	{
		if (instance != null)
		{
			instance.UpdatePreviewImpl(prefab, rotation);
		}
	}

	void UpdatePreviewImpl (Prefab prefab, float rotation)
	{
		if (prefab == null) return;
		if (prefab.filter != null && (prefab.filter.isDeprecated || prefab.filter.previewTex != null)) return;

		GameObject go = prefab.prefab;
		if (previewCam == null || go == null) return;

		isPreview = true;

		if (prefab.preview == null)
		{
			GameObject temp = DynamicRoot.Create(go);
			FoundationObject fnd = temp.GetComponent<FoundationObject>();
			if (fnd != null) fnd.Rebuild();
			System.Collections.Generic.List<Renderer> renderers = GameTools.GetRenderers(temp);

			if (prefab.filter != null)
			{
				GameObject child;

				if (prefab.filter.previewPrefab0 != null)
				{
					child = NGUITools.AddChild(temp, prefab.filter.previewPrefab0);

					if (prefab.filter.previewType == PrefabFilter.PreviewType.ReplacePreviewModel)
					{
						for (int j = 0; j < renderers.Count; ++j)
							renderers[j].enabled = false;

						renderers = GameTools.GetRenderers(child);
					}
					else
					{
						renderers = GameTools.GetRenderers(temp);
					}
				}
				else if (!string.IsNullOrEmpty(prefab.filter.previewPrefab1))
				{
					GameObject ch = UnityTools.LoadPrefab(prefab.filter.previewPrefab1);

					if (ch != null)
					{
						child = NGUITools.AddChild(temp, ch);

						if (prefab.filter.previewType == PrefabFilter.PreviewType.ReplacePreviewModel)
						{
							for (int j = 0; j < renderers.Count; ++j)
								renderers[j].enabled = false;

							renderers = GameTools.GetRenderers(child);
						}
						else
						{
							renderers = GameTools.GetRenderers(temp);
						}
					}
				}
			}

			if (renderers == null || renderers.Count == 0)
			{
				if (dummy != null)
				{
					GameObject child = NGUITools.AddChild(temp, dummy);
					renderers = GameTools.GetRenderers(child);
				}
			}

			// Disable all scripts as we don't need them in the preview
			temp.GetComponentsInChildren<MonoBehaviour>(mTemp);

			for (int i = 0, imax = mTemp.Count; i < imax; ++i)
			{
				MonoBehaviour script = mTemp[i];
				script.enabled = false;

				string n = script.name;

				if (n.Contains("NoPreview") || n.Contains("Shield") || n.Contains("Transparent") || n.Contains("Glow"))
				{
					Renderer ren = script.GetComponent<Renderer>();
					if (ren != null) ren.enabled = false;
					script.gameObject.SetActive(false);
				}
			}

			mTemp.Clear();

			// Set the name
			temp.name = prefab.name;

			TNet.UnityTools.SetLayerRecursively(temp, gameObject.layer);
			prefab.preview = temp.transform;

			// Give the components a chance to perform any needed changes
			PreviewRenderHelper helper = temp.GetComponent<PreviewRenderHelper>();
			if (helper != null) helper.PreprocessObject();

			// The object should not be offset by default
			prefab.preview.localPosition = Vector3.zero;
			prefab.preview.localScale = Vector3.one;
			prefab.preview.localRotation = Quaternion.identity;

			if (renderers != null && renderers.Count > 0)
			{
				// Calculate renderer bounds
				Bounds b;
				b = new Bounds();
				bool hasBounds = false;

				for (int j = 0, jmax = renderers.Count; j < jmax; ++j)
				{
					Renderer ren = renderers[j];

					if (ren.enabled)
					{
						if (ren is MeshRenderer || ren is SkinnedMeshRenderer)
						{
							if (ren.name.Contains("Glow")) continue;

							// Don't need these for the preview
							ren.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
							ren.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;

							if (!hasBounds)
							{
								hasBounds = true;
								b = ren.bounds;
							}
							else b.Encapsulate(ren.bounds);
						}
					}
				}

				Transform center = (prefab.filter != null && prefab.filter.thumbnailPosition != null) ? prefab.filter.thumbnailPosition : prefab.preview.Find("centerOfMass");

				if (hasBounds)
				{
					prefab.rendererCenter = (center != null) ? prefab.prefab.transform.InverseTransformPoint(center.position) : b.center;
					prefab.rendererRadius = b.extents.magnitude;
				}
				else
				{
					prefab.rendererCenter = Vector3.zero;
					prefab.rendererRadius = 1f;
				}
			}
		}

		float scale = (prefab.filter != null) ? prefab.filter.thumbnailZoom : 1f;
		float distRatio = 0.5f / Mathf.Max(0.1f, (prefab.rendererRadius * scale));

		// Make sure the target camera is still looking at the right spot
		offset.localPosition = -prefab.rendererCenter;
		spin.localRotation = Quaternion.Euler(0f, rotation, 0f);
		spin.localScale = new Vector3(distRatio, distRatio, distRatio);
		prefab.preview.parent = offset;
		prefab.preview.localPosition = Vector3.zero;
		prefab.preview.localRotation = Quaternion.identity;
		prefab.preview.localScale = Vector3.one;

		if (prefab.thumbnail == null)
		{
			prefab.thumbnail = new RenderTexture(previewSize, previewSize, 1, RenderTextureFormat.ARGB32);
		}

		GameObject go0 = prefab.preview.gameObject;
		go0.SetActive(true);

		// Render the preview -- does not need to be deferred as the preview prefab is in the manager itself
		previewCam.targetTexture = prefab.thumbnail;
		previewCam.Render();
		previewCam.targetTexture = null;

		// Don't destroy it -- keep it in-case it's refreshed
		prefab.preview.parent = DynamicRoot.trans;
		go0.SetActive(false);

		isPreview = false;
	}

	/// <summary>
	/// Instantiate a load part prefab.
	/// </summary>

	static public GameObject Instantiate (string partName)
	{
		if (finishedLoading)
		{
			for (int i = 0; i < prefabs.size; ++i)
			{
				Prefab pf = prefabs.buffer[i];
				if (pf.name == partName)
					return pf.Instantiate();
			}
		}
		else
		{
			Debug.LogWarning("You should wait for the Prefab Manager to finish loading all prefabs before using Instantiate!");
		}
		return null;
	}

	/// <summary>
	/// Create a new entity using a copy of the specified prefab.
	/// </summary>

	static public void Create (int channelID, string prefab, double x, float y, double z, Quaternion rot)
	{
		TNManager.Instantiate(channelID, "PFC1", prefab, true,
			x,
			y,
			z,
			rot);
	}

	/// <summary>
	/// Create a new entity using a copy of the specified prefab.
	/// </summary>

	static public void Create (int channelID, string prefab, double x, float y, double z, Quaternion rot, DataNode data)
	{
		if (data == null)
		{
			TNManager.Instantiate(channelID, "PFC1", prefab, true,
				x,
				y,
				z,
				rot);
		}
		else
		{
			TNManager.Instantiate(channelID, "PFC2", prefab, true,
				x,
				y,
				z,
				rot,
				data);
		}
	}

	[RCC]
	static protected GameObject PFC1 (GameObject prefab, double x, float y, double z, Quaternion rot)
	{
		GameObject go = DynamicRoot.Create(prefab);
		Transform t = go.transform;
		t.position = new Vector3D(x - FloatingOrigin.positionOffset.x, y, z - FloatingOrigin.positionOffset.z);
		t.rotation = rot;
		NGUITools.AddMissingComponent<AffectedByFloatingOrigin>(go);
		return go;
	}

	[RCC]
	static protected GameObject PFC2 (GameObject prefab, double x, float y, double z, Quaternion rot, DataNode data)
	{
		GameObject go = DynamicRoot.Create(prefab);
		Transform t = go.transform;
		t.position = new Vector3D(x - FloatingOrigin.positionOffset.x, y, z - FloatingOrigin.positionOffset.z);
		t.rotation = rot;
		NGUITools.AddMissingComponent<AffectedByFloatingOrigin>(go);

		if (data != null)
		{
			// If the object has a TNObject component, store the passed data
			TNObject tno = go.GetComponent<TNObject>();
			if (tno != null) tno.dataNode = data;

			// Attach any additional items contained in the data
			DataNode att = data.GetChild("Attach");

			if (att != null)
			{
				for (int i = 0; i < att.children.size; ++i)
				{
					DataNode node = att.children.buffer[i];
					System.Type type = UnityTools.GetType(node.name);
	
					if (type != null && type.IsSubclassOf(typeof(MonoBehaviour)))
					{
						Component c = go.AddComponent(type);
						ComponentSerialization.Deserialize(c, node);
					}
				}
				// The attached item DataNodes are no longer required now that they've been properly instantiated
				data.RemoveChild("Attach");
			}
		}

		return go;
	}
}
