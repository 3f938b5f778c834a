/// <summary>
/// Invulnerability buff -- pretty straightforward.
/// </summary>

public class BuffInv : Buff
{
	/// <summary>
	/// Sets the flag only after base.Start has run CommonStart.
	/// </summary>
	public override void Start (ControllableEntity v, ulong src)
	{
		base.Start(v, src);
		v.isInvulnerable = true;
	}

	/// <summary>
	/// Each interval tick adds a very large amount of power.
	/// </summary>
	protected override void OnUpdate (float delta) { mEntity.AdjustPower(1e6, true); }

	public override void OnDestroy ()
	{
		base.OnDestroy();
		// Guarded because the entity may already be gone when the buff is removed.
		if (mEntity) mEntity.isInvulnerable = false;
	}
}
