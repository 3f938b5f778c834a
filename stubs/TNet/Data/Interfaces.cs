// Stand-in for the networking library's serialization interfaces: objects that write themselves to a DataNode or a binary stream.
using System.IO;

namespace TNet
{
/// <summary>
/// An object that stores its state in the children of a DataNode and restores it from them.
/// DataNode keeps such objects as values and writes them with their type name.
/// </summary>

public interface IDataNodeSerializable
{
	/// <summary>Add this object's state to the node's children.</summary>
	void Serialize (DataNode node);

	/// <summary>Restore this object's state from the node's children.</summary>
	void Deserialize (DataNode node);
}

/// <summary>
/// An object that writes its state to a binary stream and reads it back in the same order.
/// </summary>

public interface IBinarySerializable
{
	/// <summary>Write this object's state.</summary>
	void Serialize (BinaryWriter writer);

	/// <summary>Read this object's state, in the order Serialize wrote it.</summary>
	void Deserialize (BinaryReader reader);
}
}
