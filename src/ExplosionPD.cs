using UnityEngine;
using TNet;

/// <summary>
/// Point-defence cloud left by the explosion of a point-defence shell. For a short while it draws in the hostile
/// missiles that don't avoid point defence, and its "PD" trigger blows them up when they fly into it.
/// </summary>

public class ExplosionPD : MonoBehaviour
{
	/// <summary>
	/// All point-defence clouds in the scene.
	/// </summary>

	static public List<ExplosionPD> list = new List<ExplosionPD>();

	[Tooltip("Whether missiles that don't avoid point defence are drawn into the cloud")]
	public bool attractMissiles = true;

	[Tooltip("Seconds the cloud keeps working")]
	public float duration = 2f;

	/// <summary>
	/// Faction of the projectile that left the cloud. Its allies' missiles are not drawn in.
	/// </summary>

	[System.NonSerialized] public GameFaction faction;

	[System.NonSerialized] Transform mTrans;
	[System.NonSerialized] float mEndTime = 0f;

	/// <summary>
	/// Position of the cloud.
	/// </summary>

	public Vector3 pos { get { return mTrans.position; } }

	/// <summary>
	/// Whether the cloud still works.
	/// </summary>

	public bool isValid { get { return mEndTime > Time.time; } }

	void OnEnable ()
	{
		mTrans = transform;
		mEndTime = Time.time + duration;
		list.Add(this);
	}

	void OnDisable () { list.Remove(this); }
}
