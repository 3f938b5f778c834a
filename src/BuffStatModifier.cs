/*
 * Loads stat modifiers from the config's "Stats" node on start, and flags the entity's attachments
 * as changed both on start and on removal.
 */
using UnityEngine;
using System;
using System.Text;

/// <summary>
/// Generic buff carrying boxed stat modifier values.
/// </summary>

public class BuffStatModifier : Buff
{
	[NonSerialized] public StatModifiers stats;

	protected override void OnFillTooltipText (StringBuilder sb) { stats.AppendTooltipText(sb, "Modifiers"); }

	public override void Start (ControllableEntity v, ulong src)
	{
		CommonStart(v, src);
		// Subclasses that call CommonStart directly instead fill stats in code.
		stats.Deserialize(Get("Stats"));
		v.MarkAttachmentsAsChanged();
	}

	public override void OnDestroy ()
	{
		if (mEntity) mEntity.MarkAttachmentsAsChanged();
		base.OnDestroy();
	}
}
