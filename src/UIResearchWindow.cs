/*
 * Science lab window that lists the techs the nearest outpost's faction could start, lets the
 * player select one and sets it as the outpost's active research. On enable, and every half second
 * after that, it compares the closest outpost with the one it last built for. It rebuilds the node
 * list when they differ or a listed tech becomes owned; otherwise each node just refreshes its
 * labels. mOutpost, mSelected and mInstantiated are shared by the rebuild, click and accept
 * handlers. CanResearch decides availability from unlocked prerequisites and, for hidden techs,
 * discovery artifacts.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Science Lab GUI.
/// </summary>

public class UIResearchWindow : MonoBehaviour
{
	public UIPanel panel;
	public UILabel title;
	public UILabel body;
	public UIButton accept;
	public UIButton cancel;
	public UIGrid grid;
	public GameObject prefab;
	public AudioClip selectSound;
	public AudioClip chooseSound;
	public float poiRotation;

	FactionOutpost mOutpost;
	Technology mSelected;
	List<UIResearchNode> mInstantiated = new List<UIResearchNode>();

	void OnEnable ()
	{
		FactionOutpost outpost = FactionOutpost.closestToPlayer;

		// With no outpost nearby the list is cleared. While the loading screen is up, the panel is
		// hidden instead of showing a warning.
		if (outpost == null)
		{
			var tr = grid.transform;
			NGUITools.DestroyChildren(tr);
			mInstantiated.Clear();

			if (!UILoadingScreen.isVisible)
			{
				body.text = Localization.Get("techWarn0");
				body.enabled = true;
				if (accept != null) accept.isEnabled = false;
			}
			else
			{
				panel.gameObject.SetActive(false);
			}
		}
		else
		{
			Refresh(outpost);
		}
		// Polling always starts here and OnDisable cancels it, so repeated enables don't stack
		// repeating invokes.
		InvokeRepeating("PeriodicUpdate", 0.5f, 0.5f);
		UIDialogWindow.ShowTutorial("TooltipScience");
	}

	void OnDisable () { CancelInvoke("PeriodicUpdate"); }

	void Refresh (FactionOutpost outpost)
	{
		mOutpost = outpost;
		mSelected = null;
		var tr = grid.transform;
		NGUITools.DestroyChildren(tr);
		mInstantiated.Clear();
		var go = grid.gameObject;

		// Each early return leaves the grid empty, shows a warning and disables accept.
		if (outpost == null || outpost.reactionToPlayer != GameFaction.Reaction.Friendly)
		{
			body.text = Localization.Get("NoTradeInfo");
			body.enabled = true;
			if (accept != null) accept.isEnabled = false;
			return;
		}

		var fa = outpost.faction;

		if (fa == null)
		{
			body.text = Localization.Get("techWarn0");
			body.enabled = true;
			if (accept != null) accept.isEnabled = false;
			return;
		}

		bool hasLab = false;

		// Research requires at least one science lab belonging to this outpost.
		foreach (var lab in ScienceLabObject.list)
		{
			if (lab.outpost == outpost)
			{
				hasLab = true;
				break;
			}
		}

		if (!hasLab)
		{
			body.text = Localization.Get("techWarn1");
			body.enabled = true;
			if (accept != null) accept.isEnabled = false;
			return;
		}

		// Tech tree is the same for every faction
		var tree = Technology.list.children;
		var unlocked = fa.unlockedResearch;
		mSelected = outpost.activeResearch;
		bool wasSelected = false;

		// Instantiate tech tree nodes
		foreach (var node in tree)
		{
			// Skips techs that are already unlocked or owned, and those CanResearch rejects.
			if (unlocked != null && unlocked.Contains(node.name)) continue;
			var tech = node.Get<Technology>();
			if (fa.HasTech(tech.name)) continue;
			if (!CanResearch(tech, unlocked, outpost)) continue;
			// Accept starts enabled only if the outpost's active research is among the listed
			// nodes and the player can manage the outpost.
			if (mSelected == tech) wasSelected = true;

			var item = NGUITools.AddChild(go, prefab);
			var node2 = item.GetComponent<UIResearchNode>();
			node2.researchName = node.name;
			node2.outpost = outpost;
			node2.SetActive(mSelected == tech);
			mInstantiated.Add(node2);
			var listener = UIEventListener.Get(item);
			listener.needsActiveCollider = false;
			listener.onClick = OnClickTech;
		}
		grid.Reposition();

		if (mInstantiated.size == 0)
		{
			body.text = Localization.Get("techWarn0");
			body.enabled = true;
		}
		else body.enabled = false;

		if (accept != null)
		{
			accept.isEnabled = (wasSelected && outpost.canBeManagedByPlayer);
			// Set replaces the handler, so repeated rebuilds don't register OnAccept more than
			// once.
			EventDelegate.Set(accept.onClick, OnAccept);
		}
	}

	void PeriodicUpdate ()
	{
		var outpost = FactionOutpost.closestToPlayer;
		if (outpost != mOutpost) Refresh(outpost);

		if (mOutpost != null && mInstantiated.size > 0)
		{
			var fa = mOutpost.faction;

			for (int i = 0; i < mInstantiated.size; ++i)
			{
				var node = mInstantiated.buffer[i];

				// Once the faction owns any listed tech, the whole list is rebuilt and the loop
				// stops, because Refresh replaces mInstantiated.
				if (fa.HasTech(node.researchName))
				{
					Refresh(mOutpost);
					return;
				}

				node.Refresh();
				node.SetActive(node.tech == mSelected);
			}
		}
		// Enabled whenever something is selected; OnAccept checks management rights separately.
		if (accept != null) accept.isEnabled = (mOutpost != null && mSelected != null);
	}

	public void OnClickTech (GameObject go)
	{
		var node = go.GetComponent<UIResearchNode>();
		if (node == null) return;
		GameAudio.Play(selectSound, 1f);

		mSelected = node.tech;

		foreach (var n in mInstantiated)
			n.SetActive(n == node);

		if (accept != null)
			accept.isEnabled = (mOutpost != null && mSelected != null);
	}

	void OnAccept ()
	{
		if (mOutpost == null)
		{
			GameAudio.PlayError();
			UIWindow.GoBack(true);
			return;
		}

		if (mSelected != null)
		{
			var current = mOutpost.activeResearch;

			// Confirming the current research only plays a sound and closes the window.
			if (mSelected == current)
			{
				GameAudio.Play(chooseSound, 1f);
				UIWindow.GoBack(true);
				return;
			}

			var fa = mOutpost.faction;

			if (mOutpost.canBeManagedByPlayer)
			{
				var unlocked = (fa != null) ? fa.unlockedResearch : null;

				// Rechecked here because unlocks or artifacts may have changed since the list was
				// built.
				if (CanResearch(mSelected, unlocked, mOutpost))
				{
					mOutpost.activeResearch = mSelected;
					GameAudio.Play(chooseSound, 1f);
				}
				else GameAudio.PlayError();
			}
			else UIStatusBar.ShowLocalizedError("FacInvite3");
		}
		// The window closes after every selection outcome, including when nothing is selected.
		UIWindow.GoBack(true);
	}

	static bool CanResearch (Technology tech, List<string> unlocked, FactionOutpost outpost)
	{
		// Must meet the requirements first
		if (tech == null) return false;

		if (tech.requires != null)
		{
			foreach (var item in tech.requires)
			{
				// Any prerequisite fails when there is no unlocked list, while a tech with no
				// requirements passes this step.
				if (unlocked == null) return false;
				if (!unlocked.Contains(item)) return false;
			}
		}

		// Is this a hidden tech?
		if (tech.hidden)
		{
			// Check all the active discovery artifacts
			for (int i = 0; i < ArtifactObject.list.size; ++i)
			{
				// The first matching artifact bound to an outpost decides the result. An unbound
				// one allows the tech within 200 units, and a farther unbound one lets the search
				// continue.
				var obj = ArtifactObject.list.buffer[i];

				// Is it this technology?
				if (obj.technology == tech)
				{
					// Is it assigned to this outpost?
					if (obj.outpost == outpost) return true;

					// It's assigned to some other outpost
					if (obj.outpost != null) return false;

					// It doesn't have an outpost assigned -- so check the distance... if it's too far away, don't allow it
					if (Vector3D.Distance(obj.truePosition, outpost.truePosition) < 200.0) return true;
				}
			}
			// A hidden tech with no qualifying artifact is unavailable.
			return false;
		}
		return true;
	}
}
