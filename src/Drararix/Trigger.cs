using UnityEngine;

namespace Drararix
{
	/// <summary>
	/// An object with a collider and this script will notify the listener when the collider passes its bounds.
	/// </summary>

	[RequireComponent(typeof(Collider))]
	public class Trigger : MonoBehaviour
	{
		/// <summary>
		/// Listeners need to derive from TriggerListener and register to the trigger.
		/// </summary>

		[System.NonSerialized]
		public TriggerListener listener;

		Collider mCol;

		/// <summary>
		/// Clear the listener.
		/// </summary>

		void OnDisable ()
		{
			// Clearing the listener here makes the next enter after re-enabling resolve it again.
			listener = null;
		}

		/// <summary>
		/// Notify the listener if something relevant collides with the collider.
		/// </summary>

		void OnTriggerEnter (Collider other)
		{
			if (mCol == null) mCol = GetComponent<Collider>();

			// The listener is looked up lazily on the first enter. GetComponentInParent also
			// checks this object itself.
			if (!listener) listener = GetComponentInParent<TriggerListener>();

			if (listener)
			{
				listener.OnTrigger(mCol, other, true);
			}
		}

		/// <summary>
		/// Notify the listener if something relevant stops colliding with the collider.
		/// </summary>

		void OnTriggerExit (Collider other)
		{
			// Exit is forwarded only after an enter has cached the collider. A destroyed listener
			// tests false through Unity's bool conversion.
			if (mCol != null && listener) listener.OnTrigger(mCol, other, false);
		}
	}
}
