// Stand-in for the networking library's TNObject: an object's network identity, its data and its RFCs.

using System.Reflection;
using UnityEngine;

namespace TNet
{
	/// <summary>
	/// Network identity of an object created through TNManager.Instantiate. Its RFCs are the methods marked [RFC]
	/// on the scripts of its game object and of its children that have no TNObject of their own, found by
	/// reflection and looked up by name (with "/value" for [RFC("member")]) or by ID. An object with uid 0 is
	/// local: its calls run here only.
	/// </summary>

	public class TNObject : MonoBehaviour
	{
		public delegate void OnDataChanged (DataNode data);

		class Func
		{
			public string name;
			public int id;
			public MonoBehaviour target;
			public CachedFunc func;
		}

		static System.Collections.Generic.Dictionary<uint, TNObject> mList = new System.Collections.Generic.Dictionary<uint, TNObject>();

		[System.NonSerialized] uint mUID = 0;
		[System.NonSerialized] int mChannelID = 0;
		[System.NonSerialized] int mOwnerID = 0;
		[System.NonSerialized] bool mDestroyed = false;
		[System.NonSerialized] DataNode mData;
		[System.NonSerialized] List<Func> mFuncs;

		/// <summary>
		/// Set to have the RFC list gathered again (after scripts were added or removed).
		/// </summary>

		[System.NonSerialized] public bool rebuildMethodList = true;

		/// <summary>
		/// When the server destroys the object, leave its game object alone (the object's own scripts remove it).
		/// </summary>

		[System.NonSerialized] public bool ignoreDestroyCall = false;

		/// <summary>
		/// Called when the object's data changes through Set, SyncData or the server.
		/// </summary>

		[System.NonSerialized] public OnDataChanged onDataChanged;

		public uint uid { get { return mUID; } }
		public int channelID { get { return mChannelID; } }
		public int ownerID { get { return mOwnerID; } }
		public bool hasBeenDestroyed { get { return mDestroyed; } }

		/// <summary>
		/// Whether the local player owns the object (local objects are always its own). Setting it to true takes the object over.
		/// </summary>

		public bool isMine
		{
			get { return mUID == 0 || !TNManager.isConnected || mOwnerID == TNManager.playerID; }
			set { if (value) owner = TNManager.player; }
		}

		/// <summary>
		/// Whether calls can be sent: connected, in the object's channel and the object not destroyed.
		/// </summary>

		public bool canSend { get { return mUID != 0 && !mDestroyed && TNManager.isConnected && TNManager.IsInChannel(mChannelID); } }

		public bool isJoiningChannel { get { return TNManager.IsJoiningChannel(mChannelID); } }

		/// <summary>
		/// Owner of the object. Setting it hands the object over on the server too.
		/// </summary>

		public Player owner
		{
			get { return TNManager.GetPlayer(mOwnerID); }
			set
			{
				mOwnerID = (value != null) ? value.id : 0;
				TNServerInstance.SavedObject obj = TNServerInstance.FindObject(mChannelID, mUID);
				if (obj != null && TNManager.isConnected) obj.ownerID = mOwnerID;
			}
		}

		/// <summary>
		/// Object's data. Setting it changes it here only; Set and SyncData share it.
		/// </summary>

		public DataNode dataNode { get { return mData; } set { mData = value; } }

		/// <summary>
		/// Find a network object by channel and ID.
		/// </summary>

		static public TNObject Find (int channelID, uint uid)
		{
			TNObject tno = Find(uid);
			return (tno != null && tno.mChannelID == channelID) ? tno : null;
		}

		static internal TNObject Find (uint uid)
		{
			TNObject tno;
			return (uid != 0 && mList.TryGetValue(uid, out tno) && tno != null) ? tno : null;
		}

		static internal TNObject[] GetAll ()
		{
			TNObject[] all = new TNObject[mList.Count];
			mList.Values.CopyTo(all, 0);
			return all;
		}

		internal void Register (uint id, int channel, int owner)
		{
			mUID = id;
			mChannelID = channel;
			mOwnerID = owner;
			mList[id] = this;
		}

		internal void Unregister ()
		{
			mDestroyed = true;
			TNObject tno;
			if (mUID != 0 && mList.TryGetValue(mUID, out tno) && tno == this) mList.Remove(mUID);
		}

		void OnDestroy () { Unregister(); }

		#region Data

		public DataNode Get (string path) { return (mData != null) ? mData.GetHierarchy(path) : null; }
		public T Get<T> (string path) { return (mData != null) ? mData.GetHierarchy<T>(path) : default(T); }
		public T Get<T> (string path, T defaultValue) { return (mData != null) ? mData.GetHierarchy<T>(path, defaultValue) : defaultValue; }

		/// <summary>
		/// Set a value of the object's data (null removes it); the server keeps it for players joining later.
		/// </summary>

		public void Set (string path, object val)
		{
			if (mData == null) mData = new DataNode("ObjectData");
			mData.SetHierarchy(path, val);
			SyncData();
		}

		/// <summary>
		/// Send the whole data to the server, and raise onDataChanged.
		/// </summary>

		public void SyncData ()
		{
			TNServerInstance.SavedObject obj = TNManager.isConnected ? TNServerInstance.FindObject(mChannelID, mUID) : null;
			if (obj != null) obj.data = (mData != null) ? mData.Clone() : null;
			if (onDataChanged != null) onDataChanged(mData);
		}

		#endregion
		#region Remote function calls

		public void Send (string rfcName, Target target, params object[] objs) { Send(0, rfcName, target, objs); }
		public void Send (byte rfcID, Target target, params object[] objs) { Send(rfcID, null, target, objs); }

		/// <summary>
		/// Call the function on one player's copy of the object.
		/// </summary>

		public void Send (string rfcName, Player target, params object[] objs)
		{
			if (target == TNManager.player || !TNManager.isConnected) Execute(0, rfcName, objs, TNManager.playerID);
		}

		public void Send (string rfcName, int playerID, params object[] objs) { Send(rfcName, TNManager.GetPlayer(playerID), objs); }
		public void Send (string rfcName, string playerName, params object[] objs) { Send(rfcName, TNManager.FindPlayer(playerName), objs); }

		void Send (int id, string name, Target target, object[] objs)
		{
			if (objs == null) objs = new object[0];

			if (mUID != 0 && TNManager.isConnected && (target == Target.AllSaved || target == Target.OthersSaved))
				TNServerInstance.SaveRFC(mChannelID, mUID, id, name, objs);

			// There are no other players' copies here, so only the calls that include the local player run.
			if (target == Target.All || target == Target.AllSaved) Execute(id, name, objs, TNManager.playerID);
		}

		/// <summary>
		/// Forget the server's saved call of the function.
		/// </summary>

		public void RemoveSavedRFC (string rfcName)
		{
			TNServerInstance.SavedObject obj = TNManager.isConnected ? TNServerInstance.FindObject(mChannelID, mUID) : null;
			if (obj != null) TNServerInstance.RemoveSavedRFC(obj, 0, rfcName);
		}

		/// <summary>
		/// Forget the server's saved calls of the script's functions.
		/// </summary>

		internal void RemoveSavedRFCs (MonoBehaviour target)
		{
			TNServerInstance.SavedObject obj = TNManager.isConnected ? TNServerInstance.FindObject(mChannelID, mUID) : null;
			if (obj == null) return;
			BuildMethodList();

			for (int i = 0; i < mFuncs.size; ++i)
				if (mFuncs.buffer[i].target == target) TNServerInstance.RemoveSavedRFC(obj, mFuncs.buffer[i].id, mFuncs.buffer[i].name);
		}

		/// <summary>
		/// Run every function matching the name (or the ID, if not 0) as a call from the given player.
		/// </summary>

		internal void Execute (int id, string name, object[] args, int sourceID)
		{
			BuildMethodList();
			bool found = false;
			int prevSource = TNManager.packetSourceID, prevChannel = TNManager.lastChannelID;
			TNManager.SetSource(sourceID, mChannelID);

			for (int pass = 0; pass < 2 && !found; ++pass)
			{
				if (pass == 1) { rebuildMethodList = true; BuildMethodList(); }

				for (int i = 0; i < mFuncs.size; ++i)
				{
					Func f = mFuncs.buffer[i];
					if (id != 0 ? f.id != id : f.name != name) continue;
					found = true;
					f.func.Execute(args);
				}
			}

			TNManager.SetSource(prevSource, prevChannel);
			if (!found) Debug.LogWarning("RFC not found: " + (id != 0 ? id.ToString() : name) + " on " + gameObject.name, this);
		}

		public CachedFunc FindFunction (string name) { return FindFunction(0, name); }
		public CachedFunc FindFunction (byte id) { return FindFunction(id, null); }

		CachedFunc FindFunction (int id, string name)
		{
			BuildMethodList();
			for (int i = 0; i < mFuncs.size; ++i)
				if (id != 0 ? mFuncs.buffer[i].id == id : mFuncs.buffer[i].name == name) return mFuncs.buffer[i].func;
			return null;
		}

		/// <summary>
		/// Gather the [RFC] methods of the scripts on this object and on its children that belong to it.
		/// </summary>

		void BuildMethodList ()
		{
			if (!rebuildMethodList && mFuncs != null) return;
			rebuildMethodList = false;
			mFuncs = new List<Func>();
			MonoBehaviour[] mbs = GetComponentsInChildren<MonoBehaviour>(true);

			for (int i = 0; i < mbs.Length; ++i)
			{
				MonoBehaviour mb = mbs[i];
				if (mb.GetComponentInParent<TNObject>() != this) continue;

				for (System.Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				{
					foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						RFCAttribute rfc = (RFCAttribute)System.Attribute.GetCustomAttribute(mi, typeof(RFCAttribute));
						if (rfc == null) continue;
						Func f = new Func { id = rfc.id, name = mi.Name, target = mb, func = new CachedFunc { obj = mb, mi = mi } };
						if (rfc.property != null) f.name += "/" + FieldOrProperty.Create(t, rfc.property).GetValue(mb);
						mFuncs.Add(f);
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Destroy the object everywhere: the server forgets it and its saved RFCs.
		/// </summary>

		public void DestroySelf ()
		{
			if (mDestroyed) return;
			if (mUID != 0 && TNManager.isConnected) TNServerInstance.DestroyObject(mChannelID, mUID);
			Unregister();
			if (!ignoreDestroyCall) Destroy(gameObject);
		}

		/// <summary>
		/// Move the object into another channel: the server keeps it, with its saved RFCs, in that channel from now on.
		/// </summary>

		public void TransferToChannel (int newChannelID)
		{
			if (mDestroyed || newChannelID == mChannelID) return;
			if (mUID != 0 && TNManager.isConnected) TNServerInstance.TransferObject(mChannelID, newChannelID, mUID);
			mChannelID = newChannelID;
		}

		/// <summary>
		/// Destroy the object everywhere after a delay, optionally only if it is the local player's.
		/// </summary>

		public void DestroySelf (float delay, bool onlyIfOwner = true)
		{
			if (onlyIfOwner && !isMine) return;
			if (delay > 0f) StartCoroutine(DestroyLater(delay));
			else DestroySelf();
		}

		System.Collections.IEnumerator DestroyLater (float delay)
		{
			yield return new WaitForSeconds(delay);
			DestroySelf();
		}
	}
}
