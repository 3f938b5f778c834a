using UnityEngine;
using System.Text;
using TNet;

/// <summary>
/// A small box on the quest tracker showing which quest is being tracked. Can be clicked on to go to the quest's window.
/// </summary>

public class UIQuestTracker : MonoBehaviour
{
	public UILabel label;
	public UIPlayTween tween;

	[System.NonSerialized] public Quest quest;

	[System.NonSerialized] string mText;

	/// <summary>
	/// Determine whether we have this quest.
	/// </summary>

	bool IsValid ()
	{
		DataNode data = TNManager.GetPlayerData("Quests");

		if (data != null)
		{
			for (int i = 0; i < data.children.size; ++i)
			{
				Quest iq = data.children.buffer[i].Get<Quest>();
				// Matches against each quest in the player's saved Quests data; a quest absent
				// from it will not open.
				if (quest.Matches(iq)) return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Show the quest window.
	/// </summary>

	void OnClick ()
	{
		if (TNManager.isConnected)
		{
			ControllableEntity e = ControllableEntity.mine;
			// While connected, a click with no live controlled entity is refused with an error
			// sound.
			if (e == null || e.isDestroyed)
			{
				GameAudio.PlayError();
				return;
			}
		}

		// A priority window that is open blocks opening the quest window.
		if (UIWindow.current != null && UIWindow.isPriority)
		{
			GameAudio.PlayError();
			return;
		}

		if (this.IsValid())
		{
			UIQuestWindow.Toggle(quest, null, null);
		}
	}

	/// <summary>
	/// Refresh the description.
	/// </summary>

	public void Refresh ()
	{
		if (quest != null)
		{
			StringBuilder sb = new StringBuilder();
			string n = quest.visibleName;

			sb.Append("[i][u][c][9ED7FFFF]");
			sb.Append(string.IsNullOrEmpty(n) ? "???" : n.ToUpper());
			sb.Append("[/c][-][/u][/i]");

			quest.AppendObjectives(sb);
			string text = sb.ToString();
			// Compared before the timer is appended, so a ticking timer alone does not set off the
			// flash on every refresh.
			bool changed = (text != mText);
			quest.AppendTimer(sb);

			label.text = sb.ToString();
			if (changed) { mText = text; Highlight(); }
		}
	}

	/// <summary>
	/// Make it flash so the player notices.
	/// </summary>

	public void Highlight ()
	{
		if (tween != null) tween.Play();
	}
}
