using System.Text;
using TNet;
using UnityEngine;

/// <summary>
/// Quest in which the player must accumulated a specific ammount of resources or items and bring it back to an outpost.
/// </summary>

[System.Serializable]
public class QuestGather : Quest
{
	public List<InventoryItem> gather;
	public bool consume = true;

	public override void Clear ()
	{
		base.Clear();
		gather = null;
	}

	public override void Deserialize (DataNode node)
	{
		base.Deserialize(node);
		gather = node.GetChild<List<InventoryItem>>("gather");
		consume = node.GetChild<bool>("consume");
	}

	public override void Serialize (DataNode node)
	{
		base.Serialize(node);
		node.AddChild("gather", gather);
		node.AddChild("consume", consume);
	}

	public override int EvaluateCompletion (ControllableEntity v)
	{
		if (!v)
		{
			// Character is not logged in
			return 0;
		}
		else if (gather != null)
		{
			for (int i = 0; i < gather.size; ++i)
			{
				// Every entry must test exactly 1; any partial amount of any one entry leaves the
				// quest at 0.
				if (v.TestAdjustResource(gather.buffer[i].name, -gather.buffer[i].value) != 1f)
				{
					return 0;
				}
			}
		}
		return 1;
	}

	protected override void OnComplete (ControllableEntity v)
	{
		// When consume is false the player keeps the gathered resources after handing in.
		if (consume && v != null && gather != null)
		{
			for (int i = 0; i < gather.size; ++i)
			{
				v.AdjustResourceNotify(gather.buffer[i].name, -gather.buffer[i].value, true);
			}
		}
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		if (gather == null) return;

		float temp = Weather.temperature;
		ControllableEntity ce = ControllableEntity.mine;

		for (int i = 0; i < gather.size; ++i)
		{
			InventoryItem item = gather.buffer[i];
			GameTools.EndLine(sb);

			if (item.type == InventoryItem.Type.Currency)
			{
				if (isTracker)
				{
					// With no local entity the remainder is 0, so the tracker shows "0 / total".
					double remainder = (ce != null) ? ce.TestAdjustResource(item.name, -item.value) : 0f;

					if (remainder != 1f)
					{
						// Scales the required value by the tested fraction, e.g. 200 required at
						// 0.25 shows "50 / 200".
						sb.Append((item.value * remainder).ToString("N0"));
						sb.Append(" / ");
						sb.Append(Compound.GetResourceText(item.name, item.value, false, temp, false, false));
					}
				}
				else GameTools.AppendLocalizedFormat(sb, "Q Gather", Compound.GetResourceText(item.name, item.value, false, temp, !isTracker, false));
			}
			else
			{
				// hasIt is true when the local entity's inventory holds the item,
				// so the tracker line is hidden in that case.
				bool hasIt = (ce != null && ce.inventory.Contains(item.name));

				if (!hasIt || !isTracker)
					GameTools.AppendLocalizedFormat(sb, "Q Gather", item.ToString());
			}
		}
	}
}
