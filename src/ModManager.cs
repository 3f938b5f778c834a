using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Collections;
using UnityEngine;
using TNet;

/// <summary>
/// Mod manager keeps track of all available mods and has static functions to manage them.
/// </summary>

public class ModManager : MonoBehaviour
{
	internal class Mod : IDataNodeSerializable
	{
		/// <summary>
		/// Name of the mod must always be defined.
		/// </summary>

		public string name;

		/// <summary>
		/// Mod version.
		/// </summary>

		public int version = 0;

		/// <summary>
		/// Folder on the disk, if any.
		/// </summary>

		[System.NonSerialized] public string path;

		/// <summary>
		/// URL address to find this mod at.
		/// </summary>

		public string url;

		/// <summary>
		/// ID of the Steam item, if any.
		/// </summary>

		public ulong fileID = 0;

		/// <summary>
		/// (Optional) Name of the component to add when adding this mod.
		/// </summary>

		[System.NonSerialized] public string main;
		
		/// <summary>
		/// Whether at least one script is present.
		/// </summary>
		
		public bool hasCode { get { return (assemblyPaths != null && assemblyPaths.Length > 0) || (sourcePaths != null && sourcePaths.Length > 0); } }

		/// <summary>
		/// Whether the mod is a part of the steam workshop collection.
		/// </summary>

		public bool isWorkshopMod
		{
			get
			{
				// A subscribed item is counted as a workshop mod only when it has no folder or
				// lives under a steamapps path. A local folder with a fileID in info.txt keeps its
				// name as the default-state key.
				return (fileID != 0) && ((path == null) || (path.Contains("steamapps")));
			}
		}

		public bool hasLocalization { get { return !string.IsNullOrEmpty(localizationPath); } }
		public bool hasConfiguration { get { return !string.IsNullOrEmpty(configurationPath); } }
		public bool hasAssets { get { return assetPaths != null && assetPaths.Length > 0; } }
		public bool hasAssemblies { get { return assemblies.size != 0 || sourceAssembly != null; } }
		public bool hasError { get { return !string.IsNullOrEmpty(error); } }
		public bool isLoaded { get { return !string.IsNullOrEmpty(hash); } }

		/// <summary>
		/// Priority of this mod relative to others when chains of assets are loaded.
		/// </summary>

		public int priority = 0;

		[System.NonSerialized] public bool isEnabled;								// Whether this mod is currently enabled
		[System.NonSerialized] public string localizationPath;						// Localization.csv that's addable
		[System.NonSerialized] public string configurationPath;						// Configuration.cfg that's addable
		[System.NonSerialized] public string[] assemblyPaths;						// .dll files to attempt to load
		[System.NonSerialized] public string[] sourcePaths;							// .cs files to attempt to load
		[System.NonSerialized] public string[] assetPaths;							// .bytes files to attempt to load
		[System.NonSerialized] public List<Assembly> assemblies = new List<Assembly>();
		[System.NonSerialized] public List<string> source = new List<string>();
		[System.NonSerialized] public MonoBehaviour mainComponent;					// Component that's monitoring this mod
		[System.NonSerialized] public DataNode config;								// Optional configuration that may have been added
		[System.NonSerialized] public Assembly sourceAssembly;						// Compiled source files
		public string hash;															// Final hash for matching mods
		[System.NonSerialized] public string error;									// Error message, if any
		[System.NonSerialized] public string stackTrace;							// Error message's stack trace
		[System.NonSerialized] public string status;								// Value of the optional 'status' field
		
		/// <summary>
		/// Save this mod's info to the specified data node.
		/// </summary>

		public void Serialize(DataNode node)
		{
			node.AddChild("name", name);
			node.AddChild("hash", hash ?? "0");
			node.AddChild("version", version);
			node.AddChild("fileID", fileID);
			if (priority != 0) node.AddChild("priority", priority);
			// A workshop mod's url is rebuilt from fileID on Deserialize, so it is stored only for
			// non-workshop mods.
			if (fileID == 0 && !string.IsNullOrEmpty(url)) node.AddChild("url", url);
		}

		/// <summary>
		/// Load this mod's values from the specified data node.
		/// </summary>

		public void Deserialize(DataNode node)
		{
			name = node.GetChild<string>("name");
			version = node.GetChild<int>("version", 0);
			// A missing hash reads as "0", the same value Serialize writes for a null hash, so the
			// two agree across a round trip.
			hash = node.GetChild<string>("hash", "0");
			fileID = node.GetChild<ulong>("fileID", 0);
			priority = node.GetChild<int>("priority", 0);

			if (fileID != 0)
			{
				url = "http://steamcommunity.com/sharedfiles/filedetails/?id=" + fileID;
			}
			else
			{
				url = node.GetChild<string>("url");
			}
		}

		public override bool Equals (object obj)
		{
			Mod m = obj as Mod;
			return m != null && m.name == name && m.hash == hash;
		}

		public override int GetHashCode ()
		{
			// Equals compares name and hash but the hash code is per instance, so Mod is
			// unreliable as a key in a hashed collection.
			return base.GetHashCode();
		}
	}

	// Available mods. Not all of them may be enabled -- that's just what the player has in the folder.
	static internal List<Mod> availableMods = new List<Mod>();

	// Enabled mods.
	static internal List<Mod> enabledMods = new List<Mod>();

	// Active assembly-loaded mods
	static internal List<Mod> assemblyMods = new List<Mod>();

	// Whether the Mods folder path has been locked
	[System.NonSerialized] static bool mModsLocked = false;

	// Whether mods have been loaded, which means code can be scanned
	[System.NonSerialized] static bool mModsLoaded = false;

	/// <summary>
	/// Server-side list of needed mods.
	/// </summary>

	public const string REQUIRED = "Required Mods";

	/// <summary>
	/// Server-side list of allowed mods (client's who have them can join, but don't need to).
	/// </summary>

	public const string ALLOWED = "Allowed Mods";

	/// <summary>
	/// Static instance.
	/// </summary>

	static ModManager instance;

	/// <summary>
	/// Set the list of mods that clients can or are required to have in order to play.
	/// </summary>

	static internal void SetServerMods ()
	{
		var allowed = GetServerMods(ALLOWED);
		SetServerMods(REQUIRED, enabledMods, allowed);
	}

	/// <summary>
	/// Make sure that the enabled mods are matching what the server requires.
	/// </summary>

	static internal bool MatchEnabledMods () 
	{
		// Make sure that we have server-based data
		var required = GetServerMods(REQUIRED);
		var allowed = GetServerMods(ALLOWED);

		if (MatchEnabledMods(required, allowed))
		{
			// The admin passes the lenient check but the stored list differs exactly, so it is
			// republished from the admin's own enabled mods.
			if (TNManager.isAdmin && !MatchEnabledMods(required, allowed, true))
			{
				SetServerMods(REQUIRED, enabledMods, allowed);
			}
			return true;
		}

		// A mismatch is not fatal for the hosting admin, whose enabled set simply becomes the new
		// required list.
		if (TNManager.isAdmin && TNServerInstance.isActive)
		{
			SetServerMods(REQUIRED, enabledMods, allowed);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Make sure that the enabled mods are matching what the server requires.
	/// </summary>

	static internal bool MatchEnabledMods (List<Mod> required, List<Mod> allowed = null, bool exactVersionMatch = false)
	{
		// No need to do anything if the player has mods but the server is just a bootstrapper
		if (enabledMods == required) return true;

		System.Collections.Generic.Dictionary<string, bool> expectedMods = new System.Collections.Generic.Dictionary<string, bool>();

		// Go through all enabled mods first
		if (enabledMods != null)
		{
			for (int i = 0; i < enabledMods.size; ++i)
			{
				Mod mod = enabledMods[i];
				
				// Only mods with assets, code or configuration must be accounted for. Mods with
				// just localization never cause a mismatch.
				if (mod.hasAssets || mod.hasCode || mod.hasConfiguration)
				{
					expectedMods[mod.name] = false;
				}
			}
		}

		// Go through all allowed mods
		if (allowed != null)
		{
			for (int i = 0; i < allowed.size; ++i)
			{
				Mod mod = allowed[i];
				// Allowed and required names are set to true after the enabled loop, so they
				// override the false placed by an enabled mod of the same name.
				expectedMods[mod.name] = true;
			}
		}

		// Go through server-required mods and make sure the client has them
		if (required != null)
		{
			for (int i = 0; i < required.size; ++i)
			{
				Mod req = required[i];
				expectedMods[req.name] = true;

				var mod = GetMod(enabledMods, req.name);
				
				if (mod == null)
				{
					return false;
				}

				// Equal hashes still fail an exact match when the client's version is newer than
				// the required one. Differing hashes pass only when not exact and the client's
				// version is strictly greater.
				if (req.hash == mod.hash)
				{
					if (exactVersionMatch && mod.version > req.version) return false;
				}
				else
				{
					// Versions are different. Is the client's version okay instead?
					if (!exactVersionMatch && mod.version > req.version) continue;

					return false;
				}
			}
		}

		// Go through all enabled mods and make sure they are all in the expected list
		foreach (System.Collections.Generic.KeyValuePair<string, bool> pair in expectedMods)
		{
			// We found an enabled mod that isn't in the expected list
			if (pair.Value == false)
			{
				return false;
			}
		}

		// Mod set is the exact same
		return true;
	}

	/// <summary>
	/// Check to see if we have all of the assemblies needed.
	/// </summary>

	static internal bool HasAssemblyMods (List<Mod> expected, bool exactVersionMatch = false)
	{
		if (assemblyMods == expected || expected == null) return true;

		for (int i = 0; i < expected.size; ++i)
		{
			// The expected mod
			Mod mod = expected[i];

			// Our current mod
			Mod cur = GetMod(enabledMods, mod.name);
			
			// Not enabled at all? Unexpected
			if (cur == null) return false;

			// Enabled, but isn't an assembly mod? Unexpected.
			if (!cur.hasAssemblies) return false;

			// Mod is exactly the same as expected
			if (mod.hash == cur.hash) continue;

			// Versions are different. Is the client's version okay instead?
			if (!exactVersionMatch && cur.version > mod.version) continue;

			// Version mismatch (not enough or wrong hash)
			return false;
		}
		return true;
	}

	/// <summary>
	/// Get the specified mod out of a list of mods.
	/// </summary>

	static Mod GetMod (List<Mod> list, string name)
	{
		if (list != null)
		{
			for (int i = 0; i < list.size; ++i)
			{
				Mod mod = list[i];
				if (mod.name == name) return mod;
			}
		}
		return null;
	}

	/// <summary>
	/// Try to extract the folder name from the specified path.
	/// </summary>

	static string GetModName (string path)
	{
		if (string.IsNullOrEmpty(path)) return null;
		path = path.Replace("\\", "/");

		string modsPath = Tools.applicationDirectory + "/Mods/";
		int modsPathID = path.IndexOf(modsPath);
		if (modsPathID == -1) return null;

		path = path.Substring(modsPathID + modsPath.Length);
		int slashIndex = path.IndexOf('/');
		if (slashIndex == -1) return path;
		return path.Substring(0, slashIndex);
	}

	/// <summary>
	/// Allow the specified mod to be used on the server.
	/// </summary>

	static internal bool AllowMod (string name)
	{
		Mod mod = GetMod(enabledMods, name);

		if (mod != null)
		{
			var required = GetServerMods(REQUIRED);
			var allowed = GetServerMods(ALLOWED);
			if (allowed == null) allowed = new List<Mod>();

			for (int i = 0; i < allowed.size; ++i)
			{
				Mod m = allowed[i];
				if (m.name == name)
				{
					// The server copy is swapped for the local enabled instance, so its current
					// hash and version are what gets published.
					allowed[i] = mod;
					// Required is rewritten first so that anything now allowed drops out of the
					// required list. Allowed is then saved with no exclusions.
					SetServerMods(REQUIRED, required, allowed);
					SetServerMods(ALLOWED, allowed, null);
					return true;
				}
			}

			allowed.Add(mod);
			SetServerMods(REQUIRED, required, allowed);
			SetServerMods(ALLOWED, allowed, null);
			return true;
		}
		return false;
	}

	/// <summary>
	/// Disallow the specified mod on the server. Red text color if it was in use.
	/// </summary>

	static internal bool DisallowMod (string name)
	{
		var allowed = GetServerMods(ALLOWED);
		if (allowed == null) return false;

		for (int i = 0; i < allowed.size; ++i)
		{
			Mod m = allowed[i];
			if (m.name == name)
			{
				// Removal allows only one entry per name. After it, required is rebuilt, but the
				// mod is not re-added to required.
				allowed.RemoveAt(i);
				var required = GetServerMods(REQUIRED);
				SetServerMods(REQUIRED, required, allowed);
				SetServerMods(ALLOWED, allowed, null);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Mod manager persists across levels, but subsequent ones shouldn't be created or added as otherwise it could mess things up.
	/// </summary>

	IEnumerator Start ()
	{
		// A second manager destroys itself before touching any statics, so only the first instance
		// hooks AssemblyLoad.
		if (instance != null)
		{
			Destroy(gameObject);
			yield break;
		}
		instance = this;
		DontDestroyOnLoad(gameObject);

		UnityTools.LoadBinary = delegate(string s) { return ResourceLoader.LoadBytes(s, true, false, true); };

		// Load default localization for the current language (we'll replace it later)
		Localization.LoadCSV(ResourceLoader.LoadBytes("Localization", false, true, false), false);

		Localization.loadFunction = delegate (string s) 
		{
			byte[] bytes = Tools.ReadFile(s + ".txt");
			if (bytes != null) return bytes;

			bytes = Tools.ReadFile(s + ".csv");
			if (bytes != null) return bytes;
			
			TextAsset ta = Resources.Load<TextAsset>(s);
			return (ta != null) ? ta.bytes : null;
		};

		byte[] data = Tools.ReadFile("Localization.txt");
		if (data != null) Localization.LoadCSV(data, true);
		else
		{
			data = Tools.ReadFile("Localization.csv");
			if (data != null) Localization.LoadCSV(data, true);
		}

		// Listen for new asseblies being loaded
		AppDomain.CurrentDomain.AssemblyLoad += CheckDLL;

		// If Steam is active we can't do anything until it's done
		while (Steam.currentDownloads != 0) yield return null;

		// Find all of the mods available on the disk
		FindMods();
		started = true;
	}

	internal static bool started { get; private set; }

	void OnDestroy ()
	{
		if (instance == this)
		{
			AppDomain.CurrentDomain.AssemblyLoad -= CheckDLL;
		}
	}

	void CheckDLL (System.Object sender, AssemblyLoadEventArgs args)
	{
		// Assemblies loaded while mod code is compiling are expected and are not checked against
		// the list below.
		if (!Application.isPlaying || RuntimeCode.isExecuting) return;

		string s = args.LoadedAssembly.FullName;

		if (s.StartsWith("__MetadataTypes,")) { }
		else if (s.StartsWith("Mono.Security, Version=")) { }
		else if (s.StartsWith("mscorlib, Version=")) { }
		else if (s.StartsWith("System, Version=")) { }
		else if (s.StartsWith("Boo.Lang, Version=")) { }
		else if (s.StartsWith("TouchScript, Version=")) { }
		else if (s.StartsWith("TouchScript.Windows, Version=")) { }
		else if (s.StartsWith("UnityScript.Lang, Version=")) { }
		else if (s.StartsWith("XInputDotNetPure, Version=")) { }
		else if (s.StartsWith("System.Xml, Version=")) { }
		else if (s.StartsWith("System.Core, Version=")) { }
		else
		{
			// Any assembly whose name is not in this list ends the application.
			Debug.Log("Unknown library: " + s);
			Application.Quit();
		}
	}

	static string[] FindCSharpFiles (string path)
	{
		return FilterFiles(path, Tools.FindFiles(path, "*.cs"));
	}

	static public string[] FilterFiles (string path, string[] files)
	{
		if (files == null) return null;
		path = path.Replace('\\', '/');
		if (!path.EndsWith("/")) path += "/";
		var list = new List<string>();

		for (int i = 0; i < files.Length; ++i)
		{
			// Files are made relative to the mod folder so that ignore rules match on prefixes
			// such as "Assets/". The full path is then rebuilt.
			var s = files[i].Replace('\\', '/').Replace(path, string.Empty);

			if (!IsIgnoredPath(s))
			{
				list.Add(path + s);
			}
		}
		// An empty result becomes null, which hasCode relies on.
		return (list.size > 0) ? list.ToArray() : null;
	}

	static public bool IsIgnoredPath (string s)
	{
		// Ignore Sightseer's files. They are usually used for debugging.
		if (s.StartsWith("Assets/Editor/") ||
			s.StartsWith("Assets/Temp/") ||
			s.StartsWith("Assets/Sightseer/") ||
			s.StartsWith("Library/") ||
			s.StartsWith("Temp/") ||
			s.StartsWith("ProjectSettings/") ||
			s.StartsWith("obj/") ||
			s.StartsWith("Debug/") ||
			s.StartsWith(".vs") ||
			s.StartsWith(".git") ||
			s.EndsWith(".meta") ||
			s.EndsWith(".sln") ||
			s.EndsWith(".csproj") ||
			s.EndsWith(".csproj.user") ||
			s.EndsWith(".dll"))
		{
			return true;
		}

		// Skip image files
		if (s.StartsWith("Assets/"))
		{
			// Lowercasing happens only for the extension checks, which are case-insensitive under
			// Assets/ only. The earlier checks are case-sensitive.
			s = s.ToLower();

			if (s.EndsWith(".png") ||
				s.EndsWith(".psd") ||
				s.EndsWith(".tga") ||
				s.EndsWith(".jpg") ||
				s.EndsWith(".gif"))
			{
				return true;
			}

			// Usually a shader, won't be loaded here
			if (s.EndsWith(".mat") ||
				s.EndsWith(".shader") ||
				s.EndsWith(".cginc"))
			{
				return true;
			}

			// Mesh files
			if (s.EndsWith(".fbx") ||
				s.EndsWith(".obj"))
			{
				return true;
			}

			// Asset source files
			if (s.EndsWith(".prefab") ||
				s.EndsWith(".asset") ||
				s.EndsWith(".unity") ||
				s.EndsWith(".unitypackage"))
			{
				return true;
			}

			// Audio
			if (s.EndsWith(".wav") ||
				s.EndsWith(".mp3") ||
				s.EndsWith(".ogg"))
			{
				return true;
			}
		}
		return false;
	}

	static string[] FindAssetFiles (string path)
	{
		string[] paths = Tools.FindFiles(path, "*.bytes");
		if (paths == null || paths.Length == 0) return null;
		return paths;
	}

	static string FindLocalizationFile (string path)
	{
		string s = Tools.FindFile(path, "Localization.csv");
		if (s == null) s = Tools.FindFile(path, "Localization.txt");
		return s;
	}

	static string FindConfigurationFile (string path)
	{
		string s = Tools.FindFile(path, "Configuration.txt");
		if (s != null) return s;

		s = Tools.FindFile(path, "Config.txt");
		if (s != null) return s;

		string[] configs = Tools.FindFiles(path, "*.config");
		if (configs != null && configs.Length > 0) return configs[0];
		return null;
	}

	internal static void FindMods ()
	{
		// Once locked, the available list is frozen. Clearing it here would drop mods already
		// chosen for loading.
		if (mModsLocked || Steam.isKnownHacker) return;

		availableMods.Clear();

		// Find all local game mods first
		string modsPath = Tools.GetDocumentsPath("Mods");

		if (Directory.Exists(modsPath))
		{
			string[] modsFolders = Directory.GetDirectories(modsPath);

			for (int i = 0; i < modsFolders.Length; ++i)
			{
				AddMod(modsFolders[i]);
			}
		}

		// Find all Steam Workshop items that the player has subscribed to
		if (Steam.isActive)
		{
			ulong[] subs = Steam.GetSubscribedItems();

			if (subs != null)
			{
				foreach (ulong id in subs)
				{
					string item = Steam.GetItemPath(id);
					AddMod(item, id);
				}
			}
		}
	}

	/// <summary>
	/// Add the specified mod to the mod collection.
	/// </summary>

	internal static Mod AddMod (string path, ulong fileID = 0)
	{
		if (mModsLocked) return null;
		if (string.IsNullOrEmpty(path)) return null;
		if (!Directory.Exists(path)) return null;

		DataNode info = DataNode.Read(path + "/info.txt");
		if (info == null) info = new DataNode();

		// The name falls back to the folder under the application's Mods path, and that can be
		// null for workshop folders outside it.
		string name = info.GetChild<string>("name", GetModName(path));
		if (fileID == 0) fileID = info.GetChild<ulong>("fileID");
		// Version comes from the value of the info root node itself, not from a child.
		var mod = AddMod(name, path, info.GetChild<string>("attach"), info.Get<int>(), fileID);

		if (fileID != 0)
		{
			mod.url = "http://steamcommunity.com/sharedfiles/filedetails/?id=" + fileID;
		}
		else
		{
			mod.url = info.GetChild<string>("url");
		}

		mod.priority = info.GetChild<int>("priority");
		return mod;
	}

	/// <summary>
	/// Remove the specified mod from the available mods.
	/// </summary>

	internal static bool RemoveMod (string path)
	{
		if (mModsLocked) return false;

		for (int i = 0; i < availableMods.size; ++i)
		{
			Mod mod = availableMods.buffer[i];

			if (mod.path == path)
			{
				availableMods.RemoveAt(i);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Add the specified mod to mods.
	/// </summary>

	static Mod AddMod (string name, string path, string main = null, int version = 0, ulong fileID = 0)
	{
		if (mModsLocked) return null;

		Mod mod		= new Mod();
		mod.name = name;
		mod.main = main;
		mod.path = path;
		mod.sourcePaths = FindCSharpFiles(path);
		mod.assetPaths = FindAssetFiles(path);
		mod.localizationPath = FindLocalizationFile(path);
		mod.configurationPath = FindConfigurationFile(path);
		mod.version = version;
		mod.fileID = fileID;
		// Workshop mods remember their on/off state by fileID text and local mods by name, so
		// renaming a local folder resets it.
		mod.isEnabled = GetDefaultState(mod.isWorkshopMod ? mod.fileID.ToString() : name);
		availableMods.Add(mod);

		return mod;
	}

	// Stores the default state of all of the mods
	[System.NonSerialized] static DataNode mDefaults = null;

	/// <summary>
	/// Default state of the specified mod.
	/// </summary>

	static bool GetDefaultState (string name)
	{
		if (mDefaults == null)
		{
			mDefaults = DataNode.Read(Tools.GetDocumentsPath("Mods/mods.txt"));
			if (mDefaults == null) mDefaults = new DataNode();
		}
		return mDefaults.GetChild<bool>(name);
	}

	static void SetDefaultState (string name, bool value)
	{
		if (mDefaults == null)
		{
			mDefaults = DataNode.Read(Tools.GetDocumentsPath("Mods/mods.txt"));
			if (mDefaults == null) mDefaults = new DataNode();
		}
		mDefaults.SetChild(name, value);
	}

	/// <summary>
	/// Save the defaults file.
	/// </summary>

	static void SaveDefaults ()
	{
		string file = Tools.GetDocumentsPath("Mods/mods.txt");

		// An empty defaults node deletes the file instead of writing an empty one.
		if (mDefaults != null && mDefaults.children.size > 0)
		{
			mDefaults.Write(file, DataNode.SaveType.Text, false);
		}
		else
		{
			Tools.DeleteFile(file);
		}
	}

	/// <summary>
	/// Enable only the specified mods.
	/// </summary>

	static internal void EnableOnly (List<Mod> mods)
	{
		if (mDefaults != null)
		{
			// Clearing the node means every mod not listed is saved as disabled, because missing
			// keys read as false.
			mDefaults.Clear();
		}

		if (mods != null)
		{
			ulong[] subs = Steam.GetSubscribedItems();
			
			foreach (var mod in mods)
			{
				// Missing workshop items are subscribed to, but they appear only after the next
				// FindMods.
				if (mod.fileID != 0 && !IsSubscribedTo(subs, mod))
				{
					Steam.SubscribeItem(mod.fileID);
				}
				
				SetDefaultState(mod.isWorkshopMod ? mod.fileID.ToString() : mod.name, true);
			}
		}
		
		SaveDefaults(); 
	}

	/// <summary>
	/// Check to see if the player is subscribed to the specified mod.
	/// </summary>

	static bool IsSubscribedTo (ulong[] subs, Mod mod)
	{
		if (subs == null) return false;

		foreach (ulong id in subs)
		{
			if (id == mod.fileID) return true;
		}
		return false;
	}

	/// <summary>
	/// Immediately lock the mods.
	/// </summary>

	static internal bool isLocked
	{
		get
		{
			return mModsLocked;
		}
		set
		{
			// Setting false is ignored, so the lock can never be released.
			if (value)
			{
				mModsLoaded = true;
				mModsLocked = true;
			}
		}
	}

	/// <summary>
	/// Whether mods are both locked and loaded. This is here to prevent Start() from running.
	/// </summary>

	static internal bool isDoneLoading
	{
		get
		{
			return mModsLoaded;
		}
		set
		{
			if (value)
			{
				mModsLoaded = value;
			}
		}
	}

	/// <summary>
	/// Start the process of loading all enabled mods and prefabs.
	/// </summary>

	IEnumerator GetLoadCoroutine (System.Action<Mod> onLoad = null, System.Action onFinished = null)
	{
		if (mModsLocked) yield break;

		// Lock the mods folder -- no more changes can be made
		mModsLocked = true;

		// Build the list of enabled mods
		for (int i = availableMods.size; i > 0; )
		{
			Mod mod = availableMods.buffer[--i];
			if (mod.isEnabled) enabledMods.Add(mod);
		}

		// If we are not the host, mods that already have a configuration count as assembly mods
		if (!TNServerInstance.isLocal)
		{
			for (int i = 0; i < enabledMods.size; ++i)
			{
				Mod mod = enabledMods[i];

				if (mod.config != null)
				{
					assemblyMods.Add(mod, true);
				}
			}
		}

		// Step 1: Ensure that all mods have their localization loaded and in correct order
		for (int i = 0; i < enabledMods.size; ++i)
		{
			// Get the mod
			Mod mod = enabledMods[i];

			// Has localization?
			if (!string.IsNullOrEmpty(mod.localizationPath))
			{
				byte[] bytes = Tools.ReadFile(mod.localizationPath);
				if (bytes != null) Localization.LoadCSV(bytes, true);
			}
		}

		// Begin the compilation process
		RuntimeCode.isExecuting = true;

		for (int i = 0; i < enabledMods.size; ++i)
		{
			Mod mod = enabledMods[i];

			// Start with the priority (if it's non-zero) to force specific mods to load in order if needed
			mod.hash = (mod.priority == 0) ? string.Empty : mod.priority.ToString();

			if (onLoad != null) onLoad(mod);

			// Wait one frame so that the loading bar can update itself
			yield return null;

			// Try to load the configuration file (if present)
			if (mod.configurationPath != null && mod.configurationPath.EndsWith(".txt"))
			{
				var cfgData = File.ReadAllBytes(mod.configurationPath);
				var cfgNode = DataNode.Read(cfgData);

				if (cfgNode != null)
				{
					mod.hash += UnityTools.GetMD5Hash(cfgData);
					mod.config = cfgNode;
				}
			}

			string[] cfgFiles = Tools.FindFiles(mod.path, "*.config");

			if (cfgFiles != null)
			{
				for (int b = 0; b < cfgFiles.Length; ++b)
				{
					var cfgData = File.ReadAllBytes(cfgFiles[b]);
					var cfgNode = DataNode.Read(cfgData);

					if (cfgNode != null)
					{
						mod.hash += UnityTools.GetMD5Hash(cfgData);

						if (mod.config == null)
						{
							mod.config = cfgNode;
						}
						else
						{
							mod.config.Merge(cfgNode, true);
						}
					}
				}
			}

			// Merge this config with the main config
			if (mod.config != null && Game.config.Merge(mod.config, true))
			{
				assemblyMods.Add(mod, true);
			}

			// Update the hash with the assets
			if (mod.assetPaths != null)
			{
				for (int b = 0; b < mod.assetPaths.Length; ++b)
				{
					byte[] data = File.ReadAllBytes(mod.assetPaths[b]);
					mod.hash += UnityTools.GetMD5Hash(data);
				}
			}

			if (mod.assemblyPaths != null)
			{
				// Ensure that the DLL can be loaded and is a valid .Net assembly
				for (int b = 0; b < mod.assemblyPaths.Length; ++b)
				{
					try
					{
						byte[] data = File.ReadAllBytes(mod.assemblyPaths[b]);
						Assembly assembly = Assembly.Load(data);

						if (assembly != null)
						{
							// Add the assembly's custom serializer support
							assembly.AddAssembly();

							// Update the mod's hash using the DLL's hash
							mod.hash += UnityTools.GetMD5Hash(data);
							mod.assemblies.Add(assembly);
							assemblyMods.Add(mod, true);
						}
					}
					catch (System.Exception ex)
					{
						mod.error = ex.Message;
						mod.stackTrace = ex.StackTrace;
						Debug.LogError(mod.error + " (" + mod.name + ")\n" + mod.stackTrace);
						// The first bad DLL stops the remaining ones for this mod, and the set
						// error then skips source compilation.
						break;
					}
				}
				// Paths are cleared so that a second pass never reloads the same assemblies.
				mod.assemblyPaths = null;
			}

			// If we don't have a compiled assembly to load, see if there is code to compile
			if (string.IsNullOrEmpty(mod.error))
			{
				if (mod.sourcePaths != null && mod.sourcePaths.Length > 0)
				{
					bool compile = false;

					foreach (string path in mod.sourcePaths)
					{
						string text = File.ReadAllText(path);
						if (string.IsNullOrEmpty(text)) continue;

						mod.source.Add(text);
						compile = true;

						// Update the mod's hash using this source file
						mod.hash += text;
					}

					if (compile)
					{
						// Update the stack trace even on success
						mod.sourceAssembly = RuntimeCode.Add(mod.source.ToArray());
						// The compiler message is kept even on success, so a warning can appear as
						// stackTrace without an error.
						mod.stackTrace = RuntimeCode.error;

						// Compiled successfully? Add the assembly to the collection
						if (mod.sourceAssembly != null)
						{
							assemblyMods.Add(mod, true);
						}
						else compile = false;
					}

					// Failed to compile?
					if (!compile)
					{
						mod.error = Localization.Get("Failed to compile", true);
						Debug.LogError(mod.error + " (" + mod.name + ")\n" + mod.stackTrace);
					}
				}

				// Some of the mods have source or assemblies that have hashes -- compute a combined hash
				if (!string.IsNullOrEmpty(mod.hash) && mod.hash.Length > 10)
				{
					// Pieces are concatenated MD5 strings and raw source text, so the order of
					// files and steps changes the result. Reordering config, assets, assemblies or
					// source here breaks matching against hashes stored on a server.
					mod.hash = UnityTools.GetMD5Hash(Encoding.UTF8.GetBytes(mod.hash));
				}
			}
		}

		// Done trying to compile code
		RuntimeCode.isExecuting = false;

		// Remove the old localization and replace it with whatever was loaded by the mod
		DataNode loc = Game.config.GetChild("Localization", false);
		if (loc != null)
		{
			for (int i = 0; i < loc.children.size; ++i)
			{
				DataNode lang = loc.children.buffer[i];

				for (int b = 0; b < lang.children.size; ++b)
				{
					DataNode term = lang.children.buffer[b];
					Localization.Set(lang.name, term.name, term.Get<string>());
				}
			}
		}

		// Step 2: Create main components
		for (int i = 0; i < assemblyMods.size; ++i)
		{
			Mod mod = assemblyMods[i];

			// If there is an error, there is no point in trying to instantiate the components
			if (!string.IsNullOrEmpty(mod.error)) continue;

			// Without a specific type there is no component to create
			if (string.IsNullOrEmpty(mod.main)) continue;

			if (mod.sourceAssembly != null)
			{
				Type type = mod.sourceAssembly.GetType(mod.main);
				if (type != null && type != Type.Missing)
				{
					mod.mainComponent = gameObject.AddComponent(type) as MonoBehaviour;

					if (mod.mainComponent != null)
						mod.status = mod.mainComponent.GetFieldOrPropertyValue<string>("status");
				}
			}

			// The main component wasn't found in source code: maybe it was in one of the assemblies
			if (mod.mainComponent == null)
			{
				for (int b = 0; b < mod.assemblies.size; ++b)
				{
					try
					{
						Assembly assembly = mod.assemblies.buffer[b];
						Type type = assembly.GetType(mod.main);

						if (type != null && type != Type.Missing)
						{
							mod.mainComponent = gameObject.AddComponent(type) as MonoBehaviour;

							// If the component was created successfully, we're done
							if (mod.mainComponent != null)
							{
								mod.status = mod.mainComponent.GetFieldOrPropertyValue<string>("status");
								break;
							}
						}
					}
					catch (System.Exception ex)
					{
						mod.error = ex.Message;
						mod.stackTrace = ex.StackTrace;
						Debug.LogError(mod.error + "\n" + mod.stackTrace);
					}
				}

				// An exception already set error, so the not-found message is only for a clean
				// miss.
				if (mod.mainComponent == null && mod.error == null)
				{
					mod.error = Localization.Format("Class not found X", mod.main);
					Debug.LogError(mod.error + " (" + mod.name + ")");
				}
			}
		}

		// Save the enabled state of all the mods
		for (int i = 0; i < availableMods.size; ++i)
		{
			Mod mod = availableMods.buffer[i];
			SetDefaultState(mod.isWorkshopMod ? mod.fileID.ToString() : mod.name, mod.isEnabled);
		}
		SaveDefaults();

		// Load mod prefabs and wait until they are all done
		yield return PrefabManager.LoadPrefabs();

		// Mods have been loaded
		mModsLoaded = true;

		if (onFinished != null) onFinished();
	}

	/// <summary>
	/// Start loading all enabled mods and prefabs.
	/// </summary>

	static internal IEnumerator StartLoading (System.Action<Mod> onLoad = null, System.Action onFinished = null)
	{
		// Only the first call runs the load. Later calls return null and call onFinished only
		// after loading has finished.
		if (!mModsLocked && instance != null) return instance.GetLoadCoroutine(onLoad, onFinished);
		if (mModsLoaded && onFinished != null) onFinished();
		return null;
	}

	/// <summary>
	/// Try to load the mods, returning the error message if any.
	/// </summary>

	static internal string LoadAndMatchMods ()
	{
		// Ensure that the mods are loaded -- at this point we'll need main game logic and UI for this
		if (!mModsLocked && instance != null)
		{
			var wait = instance.GetLoadCoroutine();
			while (wait.MoveNext()) { }
		}

		// Make sure that the server has all the necessary mods
		if (!MatchEnabledMods())
		{
			// Give ample clarification
			StringBuilder sb = new StringBuilder();
			GameTools.AppendLocalized(sb, "Mod mismatch");

			var required = GetServerMods(REQUIRED);

			if (required != null && required.size > 0)
			{
				sb.Append("\n");

				for (int i = 0; i < required.size; ++i)
				{
					Mod mod = required[i];
					string url = mod.url;

					if (!string.IsNullOrEmpty(url))
					{
						sb.Append("\n(URL) [b]");
						sb.Append("[u][url=");
						sb.Append(url);
						sb.Append("]");
						sb.Append(mod.name);
						sb.Append("[/url][/u]");
					}
					else
					{
						sb.Append("\n- [b]");
						sb.Append(mod.name);
					}
					sb.Append("[/b] (v.");
					sb.Append(required[i].version);
					sb.Append(")");
				}
				return sb.ToString();
			}
			else
			{
				sb.Append("[b]");
				GameTools.AppendLocalized(sb, "none");
				sb.Append("[/b]");
				return sb.ToString();
			}
		}
		return null;
	}

	/// <summary>
	/// Retrieve the mods from the server, typically marked as "Required Mods" or "Allowed Mods".
	/// </summary>

	static internal List<Mod> GetServerMods (string name)
	{
		DataNode mods = TNManager.GetServerData(name);

		if (mods != null)
		{
			List<Mod> list = new List<Mod>();

			for (int i = 0; i < mods.children.size; ++i)
			{
				Mod mod = new Mod();
				mod.Deserialize(mods.children.buffer[i]);
				list.Add(mod);
			}
			return list;
		}
		return null;
	}

	/// <summary>
	/// Save the mods to the server, typically marked as "Required Mods" or "Allowed Mods".
	/// </summary>

	static internal void SetServerMods (string name, List<Mod> required, List<Mod> allowed = null)
	{
		if (required != null)
		{
			DataNode mods = new DataNode(name);

			for (int i = 0; i < required.size; ++i)
			{
				Mod mod = required[i];

				// No need to add it to the required list if it will be in the allowed list
				if (GetMod(allowed, mod.name) == null)
				{
					mod.Serialize(mods.AddChild("Mod"));
				}
			}

			if (mods.children.size > 0)
			{
				TNManager.SetServerData(mods);
			}
			else
			{
				// An empty result clears the server entry rather than storing an empty node, so
				// GetServerMods then returns null.
				TNManager.SetServerData(name, null);
			}
		}
		else
		{
			TNManager.SetServerData(name, null);
		}
	}
}
