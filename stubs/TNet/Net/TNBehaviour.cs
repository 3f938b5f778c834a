// Stand-in for the networking library's TNBehaviour: a script of a network object, with access to its TNObject.

using UnityEngine;

namespace TNet
{
	/// <summary>
	/// Base of the scripts whose RFCs go through the TNObject of their object (or of a parent).
	/// </summary>

	public class TNBehaviour : MonoBehaviour
	{
		[System.NonSerialized] TNObject mTNO;

		/// <summary>
		/// Set before OnStart runs to allow the script to live without a TNObject.
		/// </summary>

		[System.NonSerialized] public bool ignoreMissingTNO = false;

		/// <summary>
		/// The TNObject this script belongs to.
		/// </summary>

		public TNObject tno { get { if (mTNO == null) mTNO = GetComponentInParent<TNObject>(); return mTNO; } }

		protected virtual void Awake () { mTNO = GetComponentInParent<TNObject>(); }

		protected void Start () { OnStart(); }

		/// <summary>
		/// Called from Start: the TNObject gathers this script's RFCs. A missing TNObject is reported unless ignoreMissingTNO is set.
		/// </summary>

		public virtual void OnStart ()
		{
			if (tno != null) tno.rebuildMethodList = true;
			else if (!ignoreMissingTNO) Debug.LogError("No TNObject found for " + GetType().Name + " on " + name, this);
		}

		public DataNode Get (string path) { return (tno != null) ? tno.Get(path) : null; }
		public T Get<T> (string path) { return (tno != null) ? tno.Get<T>(path) : default(T); }
		public T Get<T> (string path, T defaultValue) { return (tno != null) ? tno.Get<T>(path, defaultValue) : defaultValue; }

		/// <summary>
		/// Set a value of the object's data.
		/// </summary>

		public void Set (string path, object val) { if (tno != null) tno.Set(path, val); }

		/// <summary>
		/// Destroy the object everywhere.
		/// </summary>

		public void DestroySelf () { if (tno != null) tno.DestroySelf(); else Destroy(gameObject); }

		/// <summary>
		/// Forget the server's saved calls of this script's functions.
		/// </summary>

		public void RemoveAllSavedRFCs () { if (tno != null) tno.RemoveSavedRFCs(this); }
	}
}
