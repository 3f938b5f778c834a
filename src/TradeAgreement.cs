using TNet;

/// <summary>
/// Standing trade between two outposts: every second the outpost holding it sends its offer to the target,
/// and the target sends its own offer back, as far as both have the goods and the room for them.
/// Amounts are per second. Power only flows between outposts that both have a power relay, losing some on the way.
/// </summary>

[DoNotObfuscate]
public class TradeAgreement : IDataNodeSerializable
{
	/// <summary>
	/// Identifier of the agreement, shared by its offer and the agreement it becomes.
	/// </summary>

	public ulong uniqueID;

	/// <summary>
	/// ID of the outpost at the other end.
	/// </summary>

	public ulong targetID;

	/// <summary>
	/// What the holding outpost sends, per second.
	/// </summary>

	public List<CompoundRecord> sourceOffer = new List<CompoundRecord>();

	/// <summary>
	/// What the target outpost sends back, per second.
	/// </summary>

	public List<CompoundRecord> targetOffer = new List<CompoundRecord>();

	/// <summary>
	/// Volume of the source's offer, as of the last RecalculateVolume.
	/// </summary>

	[System.NonSerialized] public double sourceVolume;

	/// <summary>
	/// Volume of the target's offer, as of the last RecalculateVolume.
	/// </summary>

	[System.NonSerialized] public double targetVolume;

	[System.NonSerialized] FactionOutpost mTarget;

	/// <summary>
	/// Outpost at the other end.
	/// </summary>

	public FactionOutpost target
	{
		get { if (mTarget == null && targetID != 0) mTarget = FactionOutpost.Find(targetID); return mTarget; }
		set { mTarget = value; targetID = (value != null) ? value.uid : 0; }
	}

	/// <summary>
	/// Whether neither side offers anything.
	/// </summary>

	public bool isEmpty { get { return !HasAny(sourceOffer) && !HasAny(targetOffer); } }

	static bool HasAny (List<CompoundRecord> offer)
	{
		for (int i = 0; i < offer.size; ++i)
			if (!string.IsNullOrEmpty(offer.buffer[i].name) && offer.buffer[i].value > 0.0) return true;
		return false;
	}

	/// <summary>
	/// Recalculate the volume each side sends per second.
	/// </summary>

	public void RecalculateVolume ()
	{
		sourceVolume = GetVolume(sourceOffer);
		targetVolume = GetVolume(targetOffer);
	}

	static double GetVolume (List<CompoundRecord> offer)
	{
		double sum = 0.0;

		for (int i = 0; i < offer.size; ++i)
		{
			var rec = offer.buffer[i];
			if (string.IsNullOrEmpty(rec.name) || !rec.isTangible) continue;
			sum += rec.compound.GetVolumeFromMols(MathD.Abs(rec.value), 293.15, 20);
		}
		return sum;
	}

	/// <summary>
	/// Turn the agreement around so that it is held by the outpost that was its target, with the specified outpost as the new target.
	/// </summary>

	public void Flip (FactionOutpost newTarget)
	{
		var temp = sourceOffer;
		sourceOffer = targetOffer;
		targetOffer = temp;
		target = newTarget;
		RecalculateVolume();
	}

	/// <summary>
	/// Share (0 to 1) of the agreed goods that can flow from the specified outpost over the specified number of seconds:
	/// limited by the goods at either end, the room for them, and the capacity of the trade route between them.
	/// </summary>

	public double CalculateCurrentFlowPercent (FactionOutpost source, double seconds)
	{
		return Flow(source, seconds, 1.0, false);
	}

	/// <summary>
	/// Move the goods for the specified number of seconds, as far as they can flow. Returns the share that flowed.
	/// </summary>

	public double Execute (FactionOutpost source, double seconds)
	{
		double f = Flow(source, seconds, 1.0, false);
		if (f > 0.0) Flow(source, seconds, f, true);
		return f;
	}

	double Flow (FactionOutpost source, double seconds, double fraction, bool apply)
	{
		var other = target;
		if (source == null || other == null) return 0.0;

		RecalculateVolume();
		double volume = MathD.Max(sourceVolume, targetVolume);

		if (volume > 0.0)
		{
			double cap = source.GetTradeCapacity(targetID);
			if (cap < volume) fraction = MathD.Min(fraction, cap / volume);
		}

		double dist = source.GetFlatDistanceTo(other.truePosition);
		fraction = Flow(source, other, sourceOffer, seconds, dist, fraction, apply);
		return Flow(other, source, targetOffer, seconds, dist, fraction, apply);
	}

	static double Flow (FactionOutpost from, FactionOutpost to, List<CompoundRecord> offer, double seconds, double dist, double fraction, bool apply)
	{
		for (int i = 0; i < offer.size; ++i)
		{
			var rec = offer.buffer[i];
			if (string.IsNullOrEmpty(rec.name) || rec.value <= 0.0) continue;
			double sent = rec.value * seconds * fraction;
			double received = sent;

			if (rec.isPower)
			{
				if (!from.canTransferPower || !to.canTransferPower) return 0.0;
				received = PowerTransferObject.CalculateReceivedPower(sent, dist);
			}
			else if (!rec.isTangible) return 0.0;

			if (apply)
			{
				from.AdjustResource(rec.name, -sent);
				to.AdjustResource(rec.name, received);
			}
			else
			{
				fraction *= MathD.Min(from.TestAdjustResource(rec.name, -sent), to.TestAdjustResource(rec.name, received));
			}
		}
		return fraction;
	}

	public void Serialize (DataNode node)
	{
		node.AddChild("id", uniqueID);
		node.AddChild("target", targetID);
		node.AddChild("source", sourceOffer);
		node.AddChild("offer", targetOffer);
	}

	public void Deserialize (DataNode node)
	{
		uniqueID = node.GetChild<ulong>("id");
		targetID = node.GetChild<ulong>("target");
		mTarget = null;
		sourceOffer = node.GetChild<List<CompoundRecord>>("source") ?? new List<CompoundRecord>();
		targetOffer = node.GetChild<List<CompoundRecord>>("offer") ?? new List<CompoundRecord>();
		RecalculateVolume();
	}
}
