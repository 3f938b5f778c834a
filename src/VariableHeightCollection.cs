/*
 * Keeps an ordered table of renderer and collider mesh pairs, one per height step, and writes each
 * pair to and from a binary stream or a DataNode as mesh IDs. Set fills the table from parallel
 * mesh lists.
 */
using System.IO;
using UnityEngine;
using TNet;

public class VariableHeightCollection : MonoBehaviour
{
	[System.Serializable]
	public struct Entry : IBinarySerializable, IDataNodeSerializable
	{
		public Mesh rendererMesh;
		public Mesh colliderMesh;

		public void Serialize (BinaryWriter writer)
		{
			// A missing mesh is written as ID 0, so each record always holds two ints that
			// Deserialize reads back in the same order.
			writer.Write(rendererMesh ? ComponentSerialization.GetUniqueID(rendererMesh) : 0);
			writer.Write(colliderMesh ? ComponentSerialization.GetUniqueID(colliderMesh) : 0);
		}

		public void Deserialize (BinaryReader reader)
		{
			rendererMesh = ComponentSerialization.GetMesh(reader.ReadInt32());
			colliderMesh = ComponentSerialization.GetMesh(reader.ReadInt32());
		}

		public void Serialize (DataNode node)
		{
			if (rendererMesh) node.AddChild("r", ComponentSerialization.GetUniqueID(rendererMesh));
			if (colliderMesh) node.AddChild("c", ComponentSerialization.GetUniqueID(colliderMesh));
		}

		public void Deserialize (DataNode node)
		{
			rendererMesh = ComponentSerialization.GetMesh(node.GetChild<int>("r"));
			colliderMesh = ComponentSerialization.GetMesh(node.GetChild<int>("c"));
		}
	}

	public Entry[] entries;

	public void Set (System.Collections.Generic.List<Mesh> renderers, System.Collections.Generic.List<Mesh> colliders)
	{
		// The count comes from renderers when given, otherwise from colliders, so at least one
		// list must be non-null and the other, if present, needs as many items.
		int count = (renderers != null) ? renderers.Count : colliders.Count;
		entries = new Entry[count];

		for (int i = 0; i < count; ++i)
		{
			Entry item = new Entry();
			item.rendererMesh = (renderers != null) ? renderers[i] : null;
			item.colliderMesh = (colliders != null) ? colliders[i] : null;
			entries[i] = item;
		}
	}
}
