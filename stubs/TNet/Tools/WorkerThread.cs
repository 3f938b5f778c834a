// Stand-in for the networking library's WorkerThread: background threads that run queued work, with completion callbacks on the main thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine;

namespace TNet
{
/// <summary>
/// Work items run on a pool of background threads (high-priority items first). Their completion
/// callbacks run on the main thread, in the Update of this scene object (created on first use), in
/// the order the work finished, until the frame's callback time is used up. When the host tears the
/// scene down (destroying this object), the callbacks of the work started before are dropped.
/// </summary>

public class WorkerThread : MonoBehaviour
{
	/// <summary>Work to do, or a completion callback.</summary>
	public delegate void ThreadFunction ();

	/// <summary>Completion callback called on each frame until it returns true.</summary>
	public delegate bool MultiStageFunction ();

	// Time in milliseconds the completion callbacks may take per frame
	const int mMaxMilliseconds = 4;

	class Entry
	{
		public ThreadFunction work;
		public ThreadFunction finished;
		public MultiStageFunction stages;
		public int generation;
	}

	static WorkerThread mInst;
	static object mLock = new object();
	static LinkedList<Entry> mQueue = new LinkedList<Entry>();
	static Queue<Entry> mFinished = new Queue<Entry>();
	static List<Entry> mCallbacks = new List<Entry>();
	static Thread[] mThreads;
	static int mRemaining = 0;
	static int mGeneration = 0;
	static Stopwatch mFrameTime = new Stopwatch();

	/// <summary>
	/// Work items created and not yet completed (work still queued or running, or its callback not done).
	/// </summary>

	static public int remainingCallbackCount { get { return mRemaining; } }

	/// <summary>
	/// Whether the completion callbacks have used up this frame's time.
	/// </summary>

	static public bool frameTimeExceeded { get { return mFrameTime.ElapsedMilliseconds >= mMaxMilliseconds; } }

	/// <summary>
	/// Run the work on a background thread, then the callback (if any) on the main thread.
	/// </summary>

	static public void Create (ThreadFunction work, ThreadFunction finished = null, bool highPriority = false)
	{
		Add(new Entry { work = work, finished = finished }, highPriority);
	}

	/// <summary>
	/// Run the work on a background thread, then call the callback on the main thread once a frame
	/// until it returns true.
	/// </summary>

	static public void CreateMultiStageCompletion (ThreadFunction work, MultiStageFunction finished, bool highPriority = false)
	{
		Add(new Entry { work = work, stages = finished }, highPriority);
	}

	static void Add (Entry e, bool highPriority)
	{
		if (mInst == null)
		{
			GameObject go = new GameObject("Worker Thread");
			DontDestroyOnLoad(go);
			mInst = go.AddComponent<WorkerThread>();
		}

		Interlocked.Increment(ref mRemaining);
		e.generation = mGeneration;

		lock (mLock)
		{
			if (mThreads == null)
			{
				mThreads = new Thread[Math.Max(2, Environment.ProcessorCount)];

				for (int i = 0; i < mThreads.Length; ++i)
				{
					mThreads[i] = new Thread(Run) { IsBackground = true, Name = "Worker Thread" };
					mThreads[i].Start();
				}
			}

			if (highPriority) mQueue.AddFirst(e);
			else mQueue.AddLast(e);
			Monitor.Pulse(mLock);
		}
	}

	static void Run ()
	{
		Application.mWorker = true;

		for (;;)
		{
			Entry e;

			lock (mLock)
			{
				while (mQueue.Count == 0) Monitor.Wait(mLock);
				e = mQueue.First.Value;
				mQueue.RemoveFirst();
			}

			try { e.work(); }
			catch (Exception ex) { UnityEngine.Debug.LogException(ex); }

			lock (mFinished)
			{
				if ((e.finished == null && e.stages == null) || e.generation != mGeneration) Interlocked.Decrement(ref mRemaining);
				else mFinished.Enqueue(e);
			}
		}
	}

	void Update ()
	{
		mFrameTime.Reset();
		mFrameTime.Start();
		lock (mFinished) while (mFinished.Count != 0) mCallbacks.Add(mFinished.Dequeue());

		// At least one callback runs each frame; a multi-stage one that is not done ends the frame's share
		while (mCallbacks.Count != 0)
		{
			Entry e = mCallbacks[0];
			bool done = true;

			try
			{
				if (e.stages != null) done = e.stages();
				else e.finished();
			}
			catch (Exception ex) { UnityEngine.Debug.LogException(ex); }

			if (!done) break;
			mCallbacks.RemoveAt(0);
			Interlocked.Decrement(ref mRemaining);
			if (frameTimeExceeded) break;
		}
		mFrameTime.Stop();
	}

	void OnDestroy ()
	{
		if (mInst != this) return;
		mInst = null;

		lock (mFinished)
		{
			++mGeneration;
			Interlocked.Add(ref mRemaining, -(mFinished.Count + mCallbacks.Count));
			mFinished.Clear();
			mCallbacks.Clear();
		}
	}
}
}
