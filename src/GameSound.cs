/*
 * Serializable clip, volume and pitch bundle used for ambience loops and one-shots. Both the
 * DataNode and the binary forms store the clip as its instance ID and resolve it back through
 * ComponentSerialization.GetAudioClip. The binary fields are written and read in the same order:
 * ID, volume, pitch.
 */
using System.IO;
using UnityEngine;
using TNet;

/// <summary>
/// Sound object that stores clips, pitch and volume.
/// </summary>

[System.Serializable]
public class GameSound : IDataNodeSerializable, IBinarySerializable
{
	public AudioClip clip;
	[Range(0f, 1f)] public float volume = 1f;
	[Range(0.5f, 2f)] public float pitch = 1f;

	public void Deserialize (DataNode node)
	{
		// A missing clip child reads as the int default; volume and pitch fall back to 1.
		clip = ComponentSerialization.GetAudioClip( node.GetChild<int>("clip") );
		volume = node.GetChild<float>("volume", 1f);
		pitch = node.GetChild<float>("pitch", 1f);
	}

	public void Deserialize (BinaryReader reader)
	{
		clip = ComponentSerialization.GetAudioClip( reader.ReadInt32() );
		volume = reader.ReadSingle();
		pitch = reader.ReadSingle();
	}

	public void Serialize (DataNode node)
	{
		if (clip != null) node.AddChild("clip", clip.GetInstanceID());
		node.AddChild( "volume", volume );
		node.AddChild( "pitch", pitch );
	}

	public void Serialize (BinaryWriter writer)
	{
		// A missing clip is written as 0 so the binary layout keeps a fixed size.
		writer.Write( (clip != null ? clip.GetInstanceID() : 0) );
		writer.Write( volume );
		writer.Write( pitch );
	}
};
