/// <summary>
/// Lets a vehicle capture the closest faction outpost. UpdateState rescans that outpost on each
/// update and on activation, caching whether capture is available and possible. Activation starts a
/// capture when allowed, and deactivation stops it.
/// </summary>
public class SkillCapture : ActiveSkill
{
	FactionOutpost mOutpost;
	bool mIsAvailable = false;
	bool mCanCapture = false;
	
	public override bool isAvailable { get { return mIsAvailable; } }
	public override bool canUse { get { return base.canUse && mCanCapture; } }
	public override bool shouldBeActive { get { return base.shouldBeActive && mCanCapture && mOutpost.capturingFaction == vehicle.faction; } }

	void UpdateState ()
	{
		mOutpost = null;
		mIsAvailable = false;
		mCanCapture = false;

		var fac = vehicle.faction;

		if (fac != null)
		{
			mOutpost = FactionOutpost.FindClosest(vehicle, false);

			if (mOutpost != null)
			{
				// An outpost this faction is already capturing stays available, so the skill
				// remains offered while capture is under way.
				if (mOutpost.capturingFaction == fac)
				{
					mIsAvailable = true;
				}
				else
				{
					mIsAvailable = mOutpost.CanBeCapturedBy(vehicle);
				}

				mCanCapture = mIsAvailable &&
					mOutpost.IsCloseToCapture(vehicle) &&
					!mOutpost.hasDefenses;
			}
		}
	}

	protected override void OnUpdate (float delta)
	{
		base.OnUpdate(delta);
		UpdateState();
	}

	protected override void OnActivate ()
	{
		base.OnActivate();

		if (isMine)
		{
			UpdateState();
			// If this faction is already capturing the outpost, activation starts nothing new.
			if (mOutpost != null && mOutpost.capturingFaction == vehicle.faction) return;
			if (mCanCapture) mOutpost.StartCaptureNow(vehicle);
		}
	}

	protected override void OnDeactivate ()
	{
		base.OnDeactivate();
		if (isMine && mOutpost != null) mOutpost.StopCapturing(vehicle);
	}
}
