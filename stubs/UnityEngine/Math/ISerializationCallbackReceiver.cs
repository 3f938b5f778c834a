// Stand-in for the engine's ISerializationCallbackReceiver: hooks a serialized class gets around saving and loading.
namespace UnityEngine
{
/// <summary>
/// Implemented by serialized classes that fix up their data around serialization.
/// </summary>

public interface ISerializationCallbackReceiver
{
	/// <summary>
	/// Called before the object's fields are saved.
	/// </summary>

	void OnBeforeSerialize ();

	/// <summary>
	/// Called after the object's fields were loaded.
	/// </summary>

	void OnAfterDeserialize ();
}
}
