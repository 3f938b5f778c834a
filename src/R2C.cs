/*
 * Compares game time with UTC wall-clock time while connected and measures how long other players
 * take to reply. Update checks the two clocks every 20 game seconds, or every frame while loading.
 * Check records a start time and sends ReqR2C to others; each remembers one requester and sends
 * OnR2C back after delay seconds, and the requester prints the elapsed time.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Detection of time hacking, round-trip time measurement, and hack-related Shenanigans.
/// </summary>

public class R2C : TNBehaviour
{
	const float delay = 10f;

	[System.NonSerialized] float mReqS = 0f;
	[System.NonSerialized] float mReqT = 0f;
	[System.NonSerialized] Player mReqP = null;

	[System.NonSerialized] static R2C mInst = null;
	[System.NonSerialized] float mLastTime = 0;
	[System.NonSerialized] double mLastDate = 0;

	static internal void Check ()
	{
		if (mInst != null)
		{
			mInst.mReqS = Time.time;
			mInst.tno.Send("ReqR2C", Target.Others);
		}
	}

	void OnEnable ()
	{
		if (mInst == null)
		{
			mInst = this;
			OnConnect(true, null);
			TNManager.onConnect += OnConnect;
		}
	}

	void OnDisable ()
	{
		if (mInst == this)
		{
			mInst = null;
			TNManager.onConnect -= OnConnect;
		}
	}

	void OnConnect (bool success, string msg)
	{
		mLastTime = Time.time;
		// Ticks divided by 10000 give milliseconds and 0.001 turns them into seconds; e.g.
		// 1,000,000,000 ticks become 100 seconds.
		mLastDate = System.DateTime.UtcNow.Ticks / 10000L * 0.001;
	}

	void Update ()
	{
		if (!TNManager.isConnected) return;

		float gameTime = Time.time;
		float timeDif = gameTime - mLastTime;
		bool onLoadingScreen = UILoadingScreen.isVisible || TNManager.isJoiningChannel || TNManager.channels.size < 4;

		if (onLoadingScreen || timeDif > 20f)
		{
			double currentTime = System.DateTime.UtcNow.Ticks / 10000L * 0.001;
			double realTimeDif = currentTime - mLastDate;
			mLastTime = gameTime;
			mLastDate = currentTime;

			// If we just lost a few frames, that doesn't mean the user is using a debugger to extend the game time
			if (!onLoadingScreen && timeDif - realTimeDif > 5f)
			{
				Game.MAC("Time hack detected: " + timeDif + " vs " + realTimeDif);
				return;
			}
		}

		if (mReqP != null && mReqT < gameTime)
		{
			tno.Send("OnR2C", mReqP);
			mReqP = null;
			mReqT = 0f;
		}
	}

	[RFC] void ReqR2C ()
	{
		// Only one pending requester is kept; requests arriving before the reply is sent are
		// dropped.
		if (mReqP == null)
		{
			mReqP = TNManager.GetPlayer(TNManager.packetSourceID);
			mReqT = Time.time + delay;
		}
	}

	[RFC] void OnR2C ()
	{
		float rtt = Time.time - mReqS;
		// Replies slower than delay seconds are not printed.
		if (rtt > delay) return;
		Player p = TNManager.GetPlayer(TNManager.packetSourceID);
		UIGameChat.AddCurrent(p.name + " responded in " + rtt + " sec", Color.red);
	}
}
