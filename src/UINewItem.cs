/*
 * Shows one new-item notification whose labels and background take the item's colour, then fades
 * it out five seconds after start. Hovering cancels a pending or running fade, and leaving
 * restarts the five-second wait. A click highlights the item or opens its quest, then fades at
 * once. When the longest tween in fadingGroup finishes, the entry destroys itself and repositions
 * its grid.
 */
using UnityEngine;

/// <summary>
/// Each display inventory item.
/// </summary>

[RequireComponent(typeof(UIWidget))]
[RequireComponent(typeof(UIInventoryItem))]
public class UINewItem : MonoBehaviour
{
	public UIInventoryItem invItem;
	public UILabel label0;
	public UILabel label1;
	public UILabel label2;
	public UISprite background;
	/// <summary>
	/// Only tweens with this tweenGroup take part in fading.
	/// </summary>
	public int fadingGroup = 5;

	/// <summary>
	/// Set by UINewItemWindow; when non-null, a click opens this quest instead of highlighting the
	/// item.
	/// </summary>
	[System.NonSerialized] public Quest quest = null;
	bool mIsFading = false;

	void Start ()
	{
		if (invItem != null && invItem.item != null)
		{
			ControllableEntity ce = ControllableEntity.mine;
			// Used as the refresh temperature when no controlled entity exists.
			float temp = ce ? ce.externalTemperature : 293.15f;
			invItem.Refresh(temp);

			Color c = invItem.item.color;
			label0.color = c;
			label1.color = c;
			label2.color = c;
			// Only the colour channels change; the background keeps its own alpha.
			background.color = new Color(c.r, c.g, c.b, background.alpha);
			label1.text = invItem.item.localizedName;

			int qual = invItem.item.quality;
			string pre = InventoryItem.GetQualityPrefix(qual);
			// A quality above zero is appended: quality 3 gives the prefix plus " [+3]".
			label2.text = (qual > 0) ? (pre + " [+" + qual + "]") : pre;
		}
		Invoke("StartFading", 5f);
	}

	/// <summary>
	/// Tools for cursor hovering.
	/// </summary>

	void OnHover (bool isOver)
	{
		if (isOver)
		{
			CancelInvoke("StartFading");

			if (mIsFading)
			{
				mIsFading = false;
				UITweener[] tweens = GetComponents<UITweener>();

				for (int i = 0; i < tweens.Length; ++i)
				{
					UITweener tw = tweens[i];

					if (tw.tweenGroup == fadingGroup)
					{
						tw.ResetToBeginning();
						// Sampling at 0 snaps the widget back to its starting look before the
						// tween is disabled.
						tw.Sample(0f, true);
						tw.enabled = false;
					}
				}
			}
		}
		else Invoke("StartFading", 5f);
	}

	/// <summary>
	/// Clicking on this notification will highlight the item or highlight the quest that led to it.
	/// </summary>

	void OnClick ()
	{
		if (invItem == null || invItem.item == null) return;

		if (quest == null)
		{
			UIPlayerInventory.Highlight(invItem.item);
		}
		else if (quest.isValid)
		{
			UIQuestWindow.Show(quest);
		}

		if (!mIsFading)
		{
			CancelInvoke("StartFading");
			StartFading();
		}
	}

	/// <summary>
	/// Start the fading process.
	/// </summary>

	void StartFading()
	{
		mIsFading = true;
		UITweener[] tweens = GetComponents<UITweener>();

		// Destruction hangs on the longest tween so every fade finishes first.
		UITweener longest = null;
		float time = 0f;

		for (int i = 0; i < tweens.Length; ++i)
		{
			UITweener tw = tweens[i];

			if (tw.tweenGroup == fadingGroup)
			{
				tw.ResetToBeginning();
				tw.PlayForward();
				if (time < tw.duration)
				{
					time = tw.duration;
					longest = tw;
				}
			}
		}

		if (longest != null)
		{
			longest.SetOnFinished(delegate()
			{
				// The grid is looked up before destroying so the remaining entries can be
				// repositioned.
				UIGrid grid = GetComponentInParent<UIGrid>();
				NGUITools.Destroy(gameObject);
				if (grid != null) grid.Reposition();
			});
		}
	}
}
