// Stand-in for the engine's ISerializationCallbackReceiver: told before an object's fields are copied and after a copy is filled in.
namespace UnityEngine
{
/// <summary>
/// Implemented by classes that rebuild runtime state around the engine's copying of their fields (Instantiate).
/// </summary>

public interface ISerializationCallbackReceiver
{
	/// <summary>
	/// Called on the original before its fields are copied.
	/// </summary>

	void OnBeforeSerialize ();

	/// <summary>
	/// Called on the copy after its fields were filled in.
	/// </summary>

	void OnAfterDeserialize ();
}
}
