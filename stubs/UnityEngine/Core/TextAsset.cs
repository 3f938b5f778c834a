// Stand-in for the engine's TextAsset: the contents of a text or binary file loaded through Resources.
using System.Text;

namespace UnityEngine
{
/// <summary>
/// A file's contents.
/// </summary>

public class TextAsset : Object
{
	byte[] mBytes;

	internal TextAsset (byte[] bytes) { mBytes = bytes; }

	/// <summary>
	/// The raw contents.
	/// </summary>

	public byte[] bytes { get { return mBytes; } }

	/// <summary>
	/// The contents read as UTF-8 text.
	/// </summary>

	public string text { get { return new UTF8Encoding(false).GetString(mBytes).TrimStart('\uFEFF'); } }

	/// <summary>
	/// The contents as text, as the engine gives them.
	/// </summary>

	public override string ToString () { return text; }
}
}
