using System.IO;
using UnityEngine;
using TNet;

/// <summary>
/// Loads the game's data by path (without extension): files in the enabled mods' folders come first, so mods can
/// replace what the game ships, then files on the disk, then the shipped resources.
/// </summary>

static public class ResourceLoader
{
	/// <summary>
	/// File for the path (with any extension) in the enabled mods' folders, the most recently enabled mod first.
	/// </summary>

	static string FindModFile (string path)
	{
		for (int i = ModManager.enabledMods.size; i > 0; )
		{
			string folder = ModManager.enabledMods.buffer[--i].path;
			if (string.IsNullOrEmpty(folder)) continue;
			string dir = Path.Combine(folder, Path.GetDirectoryName(path));
			if (!Directory.Exists(dir)) continue;
			string[] files = Directory.GetFiles(dir, Path.GetFileName(path) + ".*");
			if (files.Length != 0) return files[0];
		}
		return null;
	}

	/// <summary>
	/// Contents of the file at the path, looked for in the mods' folders, on the disk (the path as given) and
	/// among the shipped resources, as chosen. Null if it is in none of them.
	/// </summary>

	static public byte[] LoadBytes (string path, bool checkMods = true, bool checkResources = true, bool checkFiles = false)
	{
		if (checkMods)
		{
			string file = FindModFile(path);
			if (file != null) return File.ReadAllBytes(file);
		}

		if (checkFiles)
		{
			byte[] bytes = Tools.ReadFile(path);
			if (bytes != null) return bytes;
		}

		if (checkResources)
		{
			TextAsset ta = Resources.Load<TextAsset>(path);
			if (ta != null) return ta.bytes;
		}
		return null;
	}

	/// <summary>
	/// Image at the path, from a mod's folder or the shipped resources. Null if there is none.
	/// </summary>

	static public Texture2D LoadTexture (string path, bool mipmaps = false, TextureWrapMode wrap = TextureWrapMode.Clamp)
	{
		Texture2D tex = null;
		string file = FindModFile(path);

		if (file != null)
		{
			tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
			if (!tex.LoadImage(File.ReadAllBytes(file))) tex = null;
		}

		if (tex == null) tex = Resources.Load<Texture2D>(path);
		if (tex != null) tex.wrapMode = wrap;
		return tex;
	}

	/// <summary>
	/// Sound at the path, from a mod's folder (16-bit PCM WAV) or the shipped resources. Null if there is none.
	/// </summary>

	static public AudioClip LoadAudioClip (string path, bool stream = true)
	{
		string file = FindModFile(path);

		if (file != null)
		{
			BinaryReader reader = new BinaryReader(File.OpenRead(file));

			using (reader)
			{
				if (new string(reader.ReadChars(4)) == "RIFF")
				{
					reader.ReadInt32();
					reader.ReadChars(4);
					int channels = 0, rate = 0;

					while (reader.BaseStream.Position + 8 <= reader.BaseStream.Length)
					{
						string id = new string(reader.ReadChars(4));
						int size = reader.ReadInt32();
						long next = reader.BaseStream.Position + size + (size & 1);

						if (id == "fmt ")
						{
							reader.ReadInt16();
							channels = reader.ReadInt16();
							rate = reader.ReadInt32();
						}
						else if (id == "data" && channels > 0)
						{
							float[] samples = new float[size / 2];
							for (int i = 0; i < samples.Length; ++i) samples[i] = reader.ReadInt16() / 32768f;
							AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), samples.Length / channels, channels, rate, stream);
							clip.SetData(samples, 0);
							return clip;
						}
						reader.BaseStream.Position = next;
					}
				}
			}
		}
		return Resources.Load<AudioClip>(path);
	}
}
