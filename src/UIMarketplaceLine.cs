using UnityEngine;
using System;

/// <summary>
/// Marketplace line item and its associated logic.
/// </summary>

public class UIMarketplaceLine : MonoBehaviour
{
	public UILabel label0;	// Item name
	public UILabel label1;	// Available amount at the outpost
	public UILabel label2;	// PPU
	public UIInput input;	// Item count input
	public UILabel label4;	// Total cost
	public UIButton button;	// Button to press
	public UILabel buttonText;	// Button's label

	FactionOutpost mOutpost = null;
	bool mBuying = false;
	string mResName;
	Vector3 mListing;

	// Cached so the symbol doesn't have to be looked up every time Refresh() gets called
	static string mSymbol = null;
	static string symbolPrefix { get { if (mSymbol == null) mSymbol = Compound.GetResourceSymbol("Credits") + " "; return mSymbol; } }

	/// <summary>
	/// Parse the amount the player wants to buy.
	/// </summary>

	int desiredAmount
	{
		get
		{
			int amount = 0;

			if (input != null)
			{
				string val = input.value;
				// Unparsable input leaves amount at 0 and negative input is clamped to 0, so
				// totals and trades never go negative.
				if (!string.IsNullOrEmpty(val)) int.TryParse(val, out amount);
				if (amount < 0) amount = 0;
			}
			return amount;
		}
	}

	/// <summary>
	/// Calculate the total amount of credits to transfer.
	/// </summary>

	double totalCost { get { return mListing.x * desiredAmount; } }

	/// <summary>
	/// Whether the associated outpost is player-owned.
	/// </summary>

	bool isPlayerOutpost
	{
		get
		{
			if (mOutpost == null) return false;
			GameFaction faction = mOutpost.faction;
			if (faction == null) return false;
			return faction.isPlayerFaction;
		}
	}

	/// <summary>
	/// Get the resources available for picking from either the player or the outpost.
	/// </summary>

	double availableAmount
	{
		get
		{
			if (mBuying)
			{
				if (mOutpost != null)
					return Math.Max(0f, mOutpost.GetAvailableResource(mResName) - mOutpost.GetSellListing(mResName).y);
			}
			else
			{
				ControllableEntity ce = ControllableEntity.mine;
				if (ce != null) return ce.GetAvailableResource(mResName);
			}
			return 0f;
		}
	}

	/// <summary>
	/// Whether there is enough requested amount of the actual resource.
	/// </summary>

	bool hasRequestedAmount
	{
		get
		{
			if (mOutpost == null) return false;
			ControllableEntity ce = ControllableEntity.mine;
			if (ce == null) return false;

			int amount = desiredAmount;

			if (mBuying)
			{
				// A TestAdjustResource result of exactly 1.0 is read as the full amount fitting;
				// any other result rejects the trade.
				if (mOutpost.TestAdjustResource(mResName, -amount, (double)mListing.y) != 1.0) return false;
				// Both sides are checked: the seller must have the amount and the receiver must
				// have room for it.
				if (ce.TestAdjustResource(mResName, amount) != 1.0) return false;
			}
			else
			{
				if (ce.TestAdjustResource(mResName, -amount) != 1.0) return false;
				if (mOutpost.TestAdjustResource(mResName, amount, (double)mListing.y) != 1.0) return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Whether there are enough credits on the other end.
	/// </summary>

	bool hasCredits
	{
		get
		{
			if (mOutpost == null) return false;
			ControllableEntity ce = ControllableEntity.mine;
			if (ce == null) return false;

			double cost = totalCost;

			if (mBuying)
			{
				// Credits move the opposite way to the goods, so the sign of cost flips between
				// buying and selling.
				if (ce.TestAdjustResource("Credits", -cost) != 1.0) return false;
				if (mOutpost.TestAdjustResource("Credits", cost) != 1.0) return false;
			}
			else
			{
				if (ce.TestAdjustResource("Credits", cost) != 1.0) return false;
				if (mOutpost.TestAdjustResource("Credits", -cost) != 1.0) return false;
			}
			return true;
		}
	}

	/// <summary>
	/// "Can I buy it?"
	/// </summary>

	bool canAccept { get { return hasCredits && hasRequestedAmount; } }

	void Start ()
	{
		EventDelegate.Set(button.onClick, BuySell);
		EventDelegate.Add(input.onSubmit, Refresh);
		EventDelegate.Add(input.onChange, Refresh);
		// A periodic refresh keeps prices and availability current while no input changes.
		InvokeRepeating("Refresh", 1f, 1f);
	}

	/// <summary>
	/// Set necessary tracking variables and refresh the line.
	/// </summary>

	public void Set(FactionOutpost outpost, string resName, bool buying)
	{
		mOutpost = outpost;
		mBuying = buying;
		mResName = resName;
		label0.text = Localization.Get(resName);

		buttonText.text = Localization.Get(buying ? "Buy" : "Sell");
		Refresh();
	}

	/// <summary>
	/// Refresh the labels with current prices and such.
	/// </summary>

	public void Refresh ()
	{
		// mOutpost must already be set, so Refresh relies on Set having run first; Start's
		// repeating call does too.
		mListing = (mBuying ? mOutpost.GetSellListing(mResName) : mOutpost.GetBuyListing(mResName));

		double avail = availableAmount;
		string availStr = avail.ToString("N0");

		// Availability is highlighted when the typed amount exceeds it.
		if (desiredAmount > avail) availStr = GameTools.HighlightText(availStr, "ee5500");

		string price = symbolPrefix + Compound.GetAmountText("Credits", mListing.x, false);

		if (mListing.z != 0f)
		{
			// Relative change from the reference price in z. Example: x 110 and z 100 give 0.1,
			// above the 1% threshold.
			float delta = (mListing.x - mListing.z) / mListing.z;

			if (mBuying)
			{
				// The rise and fall tags differ by mode because a price rise helps a seller but
				// hurts a buyer.
				if (delta > 0.01f) price += " [c](UPN)";
				else if (delta < -0.01f) price += " [c](DNY)";
			}
			else
			{
				if (delta > 0.01f) price += " [c](UPY)";
				else if (delta < -0.01f) price += " [c](DNN)";
			}
		}

		label1.text = availStr;
		label2.text = price;

		float cost = mListing.x * desiredAmount;

		string str = symbolPrefix + Compound.GetAmountText("Credits", cost, false);

		if (hasRequestedAmount && hasCredits)
		{
			label4.text = str;
			// A zero amount passes both checks but leaves the button disabled, since there is
			// nothing to trade.
			button.isEnabled = (cost > 0f);
		}
		else
		{
			label4.text = GameTools.HighlightText(str, "ee5500");
			button.isEnabled = false;
		}
	}

	/// <summary>
	/// Perform the requested buy/sell operation.
	/// </summary>

	public void BuySell()
	{
		// Checked again at click time because the state may have changed since the last refresh.
		if (hasRequestedAmount && hasCredits)
		{
			int amount = desiredAmount;

			if (mBuying)
			{
				mOutpost.SellToPlayer(mResName, amount);
				GameAudio.PlayBuy();
			}
			else
			{
				mOutpost.BuyFromPlayer(mResName, amount);
				GameAudio.PlaySell();
			}

			Game.UnlockAchievement("ac33");
			// Clearing the input triggers onChange, which refreshes the line with a zero amount.
			input.value = string.Empty;
		}
		else GameAudio.PlayError();
	}
}
