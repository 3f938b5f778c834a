/*
 * Stores a named float that can be written to and read from a binary stream or a TNet DataNode,
 * and provides static helpers that treat a List<GameStat> as a table keyed by name. Each helper
 * scans the list from the start and acts on the first entry whose name matches. AddStat adds to
 * the stored value and SetStat overwrites it; both append a new entry when the name is missing.
 * GetStat returns 0 for a missing name, and MultiplyStat does nothing when the name is missing.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Simple serializable value holder.
/// </summary>

[System.Serializable]
public class GameStat : TNet.IBinarySerializable, TNet.IDataNodeSerializable
{
    public string name;
    public float value;

    public GameStat() { }
    public GameStat(string name, float value) { this.name = name; this.value = value; }

    public void Serialize(BinaryWriter writer)
    {
        // The write order, name then value, must match the read order in Deserialize.
        writer.Write(name);
        writer.Write(value);
    }

    public void Deserialize (BinaryReader reader)
    {
        name = reader.ReadString();
        value = reader.ReadSingle();
    }

    public void Serialize(TNet.DataNode node)
    {
        node.AddChild("name", name);
        node.AddChild("value", value);
    }

    public void Deserialize(TNet.DataNode node)
    {
        name = node.GetChild<string>("name");
        value = node.GetChild<float>("value");
    }

    /// <summary>
    /// Calling this twice with ("kills", 2) leaves one "kills" entry holding 4, because the second
    /// call finds the first entry and adds to it.
    /// </summary>
    static public void AddStat (List<GameStat> list, string name, float val)
    {
        for (int i = 0, imax = list.Count; i < imax; ++i)
        {
            if (list[i].name == name)
            {
                list[i].value += val;
                return;
            }
        }
        list.Add(new GameStat(name, val));
    }

    static public float GetStat(List<GameStat> list, string name)
    {
        for (int i = 0, imax = list.Count; i < imax; ++i)
        {
            if (list[i].name == name) return list[i].value;
        }
        // A missing name and a stored value of 0 give the same result.
        return 0f;
    }

    static public void SetStat (List<GameStat> list, string name, float value)
    {
        for (int i = 0, imax = list.Count; i < imax; ++i)
        {
            if (list[i].name == name)
            {
                list[i].value = value;
                return;
            }
        }
        list.Add(new GameStat(name, value));
    }

    /// <summary>
    /// Unlike AddStat and SetStat, this never appends, so a missing name stays missing.
    /// </summary>
    static public void MultiplyStat(List<GameStat> list, string name, float multiplier)
    {
        for (int i = 0, imax = list.Count; i < imax; ++i)
        {
            if (list[i].name == name)
            {
                list[i].value = list[i].value * multiplier;
                return;
            }
        }
    }
}
