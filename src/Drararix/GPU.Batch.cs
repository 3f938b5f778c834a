using UnityEngine;

namespace Drararix
{
static public partial class GPU
{
	partial struct Batch <T>
	{
		/// <summary>
		/// Moves the instances, the centre and the bounds by the same offset, as the floating origin shifts the world.
		/// The instances' GPU data is refilled on the next render.
		/// </summary>

		public void Translate (Vector3 delta)
		{
			center += delta;
			mBounds.center += delta;
			if (instances == null) return;

			lock (instances)
			{
				for (int i = 0; i < instances.size; ++i) instances.buffer[i].position += delta;
			}
			mChanged = true;
		}
	}
}
}
