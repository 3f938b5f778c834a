/*
 * Runs a quest in which an encounter vehicle that reaches its target asks for help finding either
 * an outpost or a large resource deposit, with a random item as the reward. A "stage" value
 * carries progress: 0 before the offer, 1 once accepted, 2 after completion. "res" and "tid" store
 * the chosen goal so OnSetData can rebuild it after a reload. OnUpdate waits for the vehicle to
 * get near the goal, then completes the quest, parks the vehicle there and leaves 20 seconds
 * later.
 */
using System.Text;
using TNet;
using UnityEngine;

public class EncounterFind : EncounterWithPlayer
{
	/// <summary>
	/// Serves as the minimum node value for a resource goal and also as the squared-distance cap in
	/// FindRandomOutpost.
	/// </summary>
	const double minResourceSize = 1000000.0;
	InventoryItem mItem;
	string mRes;
	string mLocRes;
	FactionOutpost mOutpost;

	protected override void OnInit()
	{
		// Rolled on every init; this is the reward named in the quest text and the one actually
		// granted.
		mItem = GenerateRandomItem(0);

		if (Get<int>("stage") > 1)
		{
			Leave();
		}
		else if (mReachedTarget)
		{
			var q = Game.GetQuest<QuestEncounter>();

			// After a reload past the meeting, progress is kept only if the active QuestEncounter
			// still belongs to this vehicle; otherwise the encounter departs.
			if (q != null && q.source == mVehicle)
			{
				Set("stage", 1);
			}
			else
			{
				Leave();
			}
		}
	}

	protected override void OnSetData (DataNode data)
	{
		base.OnSetData(data);
		mRes = Get<string>("res");
		mLocRes = Localization.Get(mRes);
		mOutpost = FactionOutpost.Find(data.GetChild<ulong>("tid"));
	}

	protected override void OnReachedTarget ()
	{
		if (mTarget)
		{
			// Only a fresh encounter makes the offer; an accepted or finished one never asks
			// again.
			if (Get<int>("stage") != 0) return;

			var quest = new QuestEncounter();

			// About a 35% chance to try an outpost goal; if no outpost qualifies, the resource
			// goal below is used instead.
			if (Random.value < 0.35f)
			{
				mOutpost = FindRandomOutpost(mVehicle.truePosition);

				if (mOutpost != null)
				{
					Set("tid", mOutpost.uid);
					quest.text = Localization.Format("findOutpost" + Random.Range(0, 4),
						GameTools.HighlightText(mOutpost.visibleName), mItem.GetClickableName());
				}
			}

			if (mOutpost == null)
			{
				mRes = FindRandomResource(mTarget.faction);

				// With no suitable resource there is nothing to ask for, so no window is shown.
				if (string.IsNullOrEmpty(mRes))
				{
					Leave();
					return;
				}

				mLocRes = Localization.Get(mRes);
				Set("res", mRes);

				quest.text = Localization.Format("findResource" + Random.Range(0, 4),
					GameTools.HighlightText(mLocRes), mItem.GetClickableName());
			}

			quest.name = mVehicle.visibleName;
			quest.source = mVehicle;
			// Expiry is in seconds, and on timeout the quest fails; OnUpdate treats a missing
			// quest as timed out.
			quest.expiration = 10 * 60; // 10 minutes
			quest.timerAction = Quest.TimerExpireAction.Fail;
			quest.localizable = false;
			quest.AddSuccessReward(mItem);

			UIQuestWindow.Show(quest, Accept, Decline);
		}
		else Leave();
	}

	string FindRandomResource (GameFaction faction)
	{
		Vector3D pos = mVehicle.truePosition;
		List<ResourceNode> nodes = ResourceNode.list;
		List<string> choices = new List<string>();
		List<string> exceptions = new List<string>();
		double sqrkm = 150f * 150f;

		for (int i = 0; i < nodes.size; ++i)
		{
			ResourceNode node = nodes.buffer[i];

			// Nearby discovered nodes mark their resource name as an exception; outpost-owned and
			// small ones are not asked for.
			if (node.discoveredByPlayer && GameTools.GetFlatSqrDistance(pos, node.truePosition) < sqrkm)
			{
				// A discovered node within 150 units excludes its whole resource name. For
				// example, copper seen 100 units away plus an unowned copper node far off leaves
				// copper out, because the far node's entry is removed below.
				exceptions.Add(node.resource.name, true);
			}
			else if (node.outpostID == 0 && node.value >= minResourceSize)
			{
				var comp = node.resource.compound;

				// A node that needs tech is offered only when the faction is non-null and has that
				// tech.
				if (string.IsNullOrEmpty(comp.tech) || faction != null && faction.HasTech(comp.tech))
				{
					choices.Add(node.resource.name, true);
				}
			}
		}

		for (int i = 0; i < exceptions.size; ++i)
			choices.Remove(exceptions.buffer[i]);

		if (choices.size == 0) return null;
		return choices.buffer[Random.Range(0, choices.size)];
	}

	public static FactionOutpost FindRandomOutpost (Vector3D pos)
	{
		List<FactionOutpost> choices = new List<FactionOutpost>();
		// Known outposts within 200 units are skipped, as are any beyond 1000 units (squared
		// 1,000,000) and hostile ones.
		double sqrRange = 200f * 200f;
		double sqrMax = minResourceSize;

		for (int i = 0; i < FactionOutpost.list.size; ++i)
		{
			var op = FactionOutpost.list.buffer[i];
			double dist = op.GetFlatSqrDistanceTo(pos);
			if (op.isKnownToPlayer && dist < sqrRange) continue;
			if (dist > sqrMax) continue;
			if (op.reactionToPlayer == GameFaction.Reaction.Hostile) continue;
			choices.Add(op);
		}

		if (choices.size == 0) return null;
		return choices.buffer[Random.Range(0, choices.size)];
	}

	protected override void OnUpdate ()
	{
		if (!mTarget || mTarget.isDestroyed)
		{
			Leave();
			return;
		}

		if (Get<int>("stage") == 1)
		{
			Quest q = GetQuest();

			if (q == null)
			{
				if (mTarget != null && mTarget.isControlledByMe)
				{
					Say(Localization.Get("timedOut" + Random.Range(0, 4)), false);
				}

				Leave();
			}
			else if (mOutpost != null)
			{
				FactionOutpost op = FactionOutpost.closestToPlayer;

				// Completion is checked only while the goal outpost is also the one closest to the
				// player and the vehicle is within 50 units of it.
				if (op == mOutpost)
				{
					if (op.GetFlatSqrDistanceTo(mVehicle.truePosition) < 50f * 50f)
					{
						q.Complete();
						Say("thanks" + Random.Range(0, 5));

						Vector3D pos = mOutpost.truePosition;
						pos.y = ProceduralTerrain.SampleHeight(pos.x, pos.z, false);
						mVehicle.ClearMoveTarget();
						mVehicle.SetOrigin(pos, mVehicle.trans.forward);
						Set("stage", 2);
						Invoke("Leave", 20f);
					}
				}
			}
			else
			{
				// Any unowned node of the asked resource with enough value counts, not one
				// specific node; break keeps Complete to a single call.
				double sqrRange = 30f * 30f;

				for (int i = 0; i < ResourceNode.list.size; ++i)
				{
					ResourceNode node = ResourceNode.list.buffer[i];

					if (node.outpostID == 0 && node.resource.name == mRes && node.value >= minResourceSize)
					{
						double dist = Vector3D.FlatSqrDistance(node.truePosition, mVehicle.truePosition);

						if (dist < sqrRange)
						{
							q.Complete();
							Say("thanks" + Random.Range(0, 5));

							mVehicle.ClearMoveTarget();
							mVehicle.SetOrigin(node.truePosition, mVehicle.trans.forward);
							Set("stage", 2);
							Invoke("Leave", 20f);
							break;
						}
					}
				}
			}
		}
	}

	protected void Accept ()
	{
		Set("stage", 1);
		Say("helpFindYes" + Random.Range(0, 4));
	}

	protected void Decline ()
	{
		Say("helpFindNo" + Random.Range(0, 4));
		Leave();
	}

	public override int EvaluateCompletion (ControllableEntity v)
	{
		// -1 marks an encounter with neither goal chosen.
		if (mOutpost == null && string.IsNullOrEmpty(mRes)) return -1;
		return base.EvaluateCompletion(v);
	}

	public override void AppendObjectives (StringBuilder sb, bool isTracker)
	{
		if (mOutpost != null)
		{
			GameTools.EndLine(sb);

			// Tracker lines name only the goal, while the full text also names the asking vehicle.
			if (isTracker)
			{
				GameTools.AppendLocalizedFormat(sb, "Q FindOutpost", mOutpost.visibleName);
			}
			else
			{
				GameTools.AppendLocalizedFormat(sb, "Q FindOutpost 2", mVehicle.visibleName, mOutpost.visibleName);
			}
		}
		else if (!string.IsNullOrEmpty(mRes))
		{
			GameTools.EndLine(sb);

			if (isTracker)
			{
				GameTools.AppendLocalizedFormat(sb, "Q FindRes", mLocRes);
			}
			else
			{
				GameTools.AppendLocalizedFormat(sb, "Q FindRes 2", mVehicle.visibleName, mLocRes);
			}
		}
	}
}
