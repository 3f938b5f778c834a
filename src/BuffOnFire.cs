using UnityEngine;

/// <summary>
/// Fire buff.
/// </summary>

public class BuffOnFire : Buff
{
	public override void Start (ControllableEntity v, ulong src)
	{
		base.Start(v, src);

		// No explosion is spawned while the loading screen is up, which avoids effects during
		// scene setup.
		if (!UILoadingScreen.isVisible)
		{
			if (v.explosionPrefab0 != null)
			{
				DynamicRoot.Create(v.explosionPrefab0, v.trans.position, Quaternion.identity, false);
			}
			else if (!string.IsNullOrEmpty(v.explosionPrefab1))
			{
				DynamicRoot.Create(v.explosionPrefab1, v.trans.position, Quaternion.identity);
			}
		}
	}

	protected override void OnUpdate (float delta)
	{
		// Fire buffs stop as soon as the entity is no longer destroyed
		if (isMine && mEntity && !mEntity.isDestroyed)
		{
			mEntity.RemoveBuff("BuffOnFire", null);
		}
	}
}
