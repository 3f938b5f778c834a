/*
 * Holds one threat record: an entity uid, an accumulated amount and a duration, written to and
 * read from a binary stream. The entity reference itself is not serialized and is resolved lazily
 * from the uid.
 */
using UnityEngine;
using TNet;
using System.IO;


[System.Serializable]
[DoNotObfuscate]
public class ThreatListEntry : IBinarySerializable {

    [System.NonSerialized]
    ControllableEntity mVehicle = null;
    [System.NonSerialized]
    bool mVehicleFound = false;
    public ulong uid;
    public double amount;
    public float duration;

    public ThreatListEntry() { }

    public ThreatListEntry(ControllableEntity v, float duration = 20f) {
        mVehicle = v;
        uid = v.uid;
        this.duration = duration;
    }

    public ControllableEntity vehicle {
        get {
            // The lookup runs at most once; if it yields null, later reads keep returning null
            // without searching again.
            if (!mVehicleFound) {
                mVehicleFound = true;
                if (mVehicle == null)
                    mVehicle = ControllableEntity.Find(uid);
            }
            return mVehicle;
        }
        set {
            mVehicle = value;
            // Setting null stores uid 0.
            uid = (value != null) ? value.uid : 0;
            mVehicleFound = true;
        }
    }

    /// <summary>
    /// Write threat list entry using a binary writer (next to no space overhead).
    /// </summary>

    public void Serialize (BinaryWriter writer) {
        // Field order must match Deserialize: 8-byte uid, 8-byte double, 4-byte float, 20 bytes
        // per entry.
        writer.Write(uid);
        writer.Write(amount);
        writer.Write(duration);
    }

    /// <summary>
    /// Read threat list entry using the specified binary reader.
    /// </summary>

    public void Deserialize (BinaryReader reader) {
        uid = reader.ReadUInt64();
        amount = reader.ReadDouble();
        duration = reader.ReadSingle();
    }
}
