// Stand-in for the networking library's TNSyncRigidbody: keeps a rigidbody's state in step with the other players.

using UnityEngine;

namespace TNet
{
	/// <summary>
	/// The owner sends the body's position, rotation and velocities at most 'updatesPerSecond' times a second while
	/// it moves, saved on the server so the body comes back where it was for players joining later.
	/// </summary>

	public class TNSyncRigidbody : TNBehaviour
	{
		/// <summary>
		/// How many times a second the state may be sent.
		/// </summary>

		public float updatesPerSecond = 10f;

		[System.NonSerialized] Rigidbody mRb;
		[System.NonSerialized] float mNext = 0f;
		[System.NonSerialized] Vector3 mLastPos;
		[System.NonSerialized] Quaternion mLastRot;

		protected override void Awake ()
		{
			base.Awake();
			mRb = GetComponent<Rigidbody>();
			mLastPos = transform.position;
			mLastRot = transform.rotation;
		}

		void FixedUpdate ()
		{
			if (updatesPerSecond <= 0f || mRb == null || tno == null || !tno.isMine || !tno.canSend || Time.time < mNext) return;
			Vector3 pos = transform.position;
			Quaternion rot = transform.rotation;
			if (pos == mLastPos && rot == mLastRot) return;
			mNext = Time.time + 1f / updatesPerSecond;
			mLastPos = pos;
			mLastRot = rot;
			tno.Send("OnSyncRB", Target.OthersSaved, pos, rot, mRb.velocity, mRb.angularVelocity);
		}

		[RFC]
		void OnSyncRB (Vector3 pos, Quaternion rot, Vector3 vel, Vector3 angVel)
		{
			transform.position = pos;
			transform.rotation = rot;
			mLastPos = pos;
			mLastRot = rot;

			if (mRb != null)
			{
				mRb.velocity = vel;
				mRb.angularVelocity = angVel;
			}
		}
	}
}
