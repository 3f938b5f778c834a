/*
 * Runs an NGUI trade panel for the faction outpost closest to the player. Update compares
 * FactionOutpost.closestToPlayer with mSource and checks the mRefresh flag; either one triggers
 * ShowNow, which destroys and rebuilds every row in the content grid for the first tab that is on:
 * active agreements, incoming offers, sent offers, or the new-agreement editor. The editor works
 * on a draft in mAgreement, created by a route pick in ShowRoutes or by an Edit button, changed
 * through the dropdown and input rows, and sent by MakeOffer. Button callbacks and the static
 * Refresh only set mRefresh, so each redraw happens on the next Update. Agreements stored on other
 * outposts are shown flipped, so that the source side means mSource.
 */
using UnityEngine;
using TNet;

/// <summary>
/// Faction-related control panel.
/// </summary>

public class UITradeWindow : MonoBehaviour
{
	/// <summary>
	/// Set in OnEnable and cleared in OnDisable; the static Refresh goes through it, so it reaches
	/// only the most recently enabled window.
	/// </summary>
	static UITradeWindow mInst;

	[Header("References")]
	public UIPanel rootPanel;
	public UIScrollView contentScrollView;
	public UIGrid contentGrid;
	public UILabel infoLabel;
	public UIToggle activeTab;
	public UIToggle offersTab;
	public UIToggle sentTab;
	public UIToggle newTab;
	public GameObject offersIndicator;
	public UIButton bottomButton;
	public UILabel bottomButtonLabel;

	[Header("Prefabs")]
	public GameObject headerPrefab;
	public GameObject itemPrefab;
	public GameObject captionPrefab;

	/// <summary>
	/// Rows built for the draft's two sides in ShowNewAgreement; both lists are cleared on every
	/// rebuild and whenever the draft is dropped.
	/// </summary>
	TNet.List<UITradeResEntry> mSourceEntries = new TNet.List<UITradeResEntry>();
	TNet.List<UITradeResEntry> mTargetEntries = new TNet.List<UITradeResEntry>();
	/// <summary>
	/// Outpost on display, compared every frame with closestToPlayer; it is nulled in OnDisable so
	/// that re-enabling rebuilds the window whenever an outpost is nearby.
	/// </summary>
	FactionOutpost mSource;
	/// <summary>
	/// Draft agreement for the New tab; while it is null that tab lists routes instead. Its
	/// targetOffer rows pick from compounds the target has available, and its sourceOffer rows pick
	/// from compounds mSource has.
	/// </summary>
	TradeAgreement mAgreement;
	/// <summary>
	/// Deferred redraw request, consumed by Update and cleared only at the end of ShowNow.
	/// </summary>
	bool mRefresh = false;

	/// <summary>
	/// Cache the reference.
	/// </summary>

	void OnEnable ()
	{
		mInst = this;
		if (rootPanel == null) rootPanel = GetComponent<UIPanel>();
		// Paired with the unsubscribe in OnDisable, so a disabled window gets no trade events.
		FactionOutpost.onTradeChange += OnTradeChange;
		// mSource was nulled on disable, so the indicator stays hidden until the next ShowNow sets
		// it from the outpost's offers.
		if (offersIndicator != null) offersIndicator.SetActive(mSource != null && mSource.tradeOffers.size > 0);
		UIDialogWindow.ShowTutorial("TooltipTradeAgreement");
	}

	/// <summary>
	/// Clear the cached reference.
	/// </summary>

	void OnDisable ()
	{
		// The guard keeps a window that is being disabled from clearing the reference of a
		// different, newer instance.
		if (mInst == this) mInst = null;
		FactionOutpost.onTradeChange -= OnTradeChange;
		// Update sees mSource differ from the nearest outpost, so the next enable forces a full
		// ShowNow.
		mSource = null;
	}

	/// <summary>
	/// Trade changed for some outpost.
	/// </summary>

	void OnTradeChange (FactionOutpost outpost)
	{
		// The outpost nearest now, which may already differ from mSource.
		var source = FactionOutpost.closestToPlayer;
		
		// Events are ignored unless this panel is the current UIWindow.
		if (UIWindow.current == rootPanel)
		{
			// A redraw is queued only when the changed outpost is the nearest one or the draft's
			// target; changes anywhere else are ignored.
			if (source == outpost || (mAgreement != null && mAgreement.target == outpost))
			{
				mRefresh = true;
				UIStatusBar.ShowLocalized("TradeUpdate", 3f);
			}
		}
	}

	/// <summary>
	/// Subscribe to toggle events.
	/// </summary>

	void Start ()
	{
		// Set replaces any earlier handler. A toggle fires onChange both on and off, but since
		// Refresh only sets a flag, a tab switch still causes one rebuild.
		EventDelegate.Set(activeTab.onChange, Refresh);
		EventDelegate.Set(offersTab.onChange, Refresh);
		EventDelegate.Set(sentTab.onChange, Refresh);
		EventDelegate.Set(newTab.onChange, Refresh);
	}

	/// <summary>
	/// Force a refresh on Update.
	/// </summary>

	static public void Refresh ()
	{
		// The request is dropped unless an instance exists and its panel is the shown window.
		if (mInst != null && UIWindow.current == mInst.rootPanel)
			mInst.mRefresh = true;
	}

	/// <summary>
	/// Continuously check to see when outpost control changes hands.
	/// </summary>

	void Update ()
	{
		var outpost = FactionOutpost.closestToPlayer;

		if (mSource != outpost)
		{
			// Called with true, so moving near a new outpost also opens the window. A null outpost
			// still rebuilds and shows the NoTradeInfo text.
			ShowNow(outpost, true);
		}

		if (mRefresh && mSource != null)
		{
			// Any open dropdown is closed first, because ShowNow destroys the rows that own the
			// dropdowns.
			if (UIPopupList.isOpen) UIPopupList.Close();
			ShowNow(mSource);
		}
	}

	/// <summary>
	/// Update the window contents.
	/// </summary>

	void ShowNow (FactionOutpost source, bool makeVisible = true)
	{
		// Switching outposts drops the draft, because its sides are defined relative to the old
		// mSource. The mRefresh it sets is cleared at the end of this method.
		if (mSource != source) UnselectAgreement();

		mSource = source;
		// Every rebuild starts from an empty grid, so all the row callbacks bound earlier go away
		// with their rows.
		NGUITools.DestroyChildren(contentGrid.transform);
		mSourceEntries.Clear();
		mTargetEntries.Clear();

		// Remove old entries from agreements
		if (mAgreement != null)
		{
			// A record with a null name is a placeholder, from Edit on an empty side or from
			// picking NothingItem or RemoveItem. It is removed, and i-- rechecks the slot the next
			// record shifted into. With names [A, null, B], index 1 is removed, i returns to 0,
			// then index 1 (now B) is checked.
			for (int i = 0; i < mAgreement.sourceOffer.size; ++i)
			{
				var rec = mAgreement.sourceOffer.buffer[i];
				
				if (rec.name == null)
				{
					mAgreement.sourceOffer.RemoveAt(i--);
					mAgreement.RecalculateVolume();
				}
			}

			for (int i = 0; i < mAgreement.targetOffer.size; ++i)
			{
				var rec = mAgreement.targetOffer.buffer[i];
				
				if (rec.name == null)
				{
					mAgreement.targetOffer.RemoveAt(i--);
					mAgreement.RecalculateVolume();
				}
			}
		}

		// Content is drawn only for outposts friendly to the player, or for any outpost in
		// creative mode.
		if (mSource != null && (mSource.reactionToPlayer == GameFaction.Reaction.Friendly || GameOptions.creativeMode))
		{
			if (offersIndicator != null) offersIndicator.SetActive(mSource.tradeOffers.size > 0);

			// The tabs are checked in this order, and only the first one that is on gets drawn.
			if (activeTab.value)
			{
				var list = CollectTradeAgreements();

				if (list.size > 0)
				{
					infoLabel.gameObject.SetActive(false);
					// Active agreements are not offers and have no accept button, but they can be
					// edited.
					for (int i = 0; i < list.size; ++i) ShowAgreement(list.buffer[i], false, false, true);
				}
				else
				{
					infoLabel.gameObject.SetActive(true);
					infoLabel.text = Localization.Get("NoTradeAgreements");
				}
			}
			else if (offersTab.value)
			{
				var list = mSource.tradeOffers;

				if (list.size > 0)
				{
					infoLabel.gameObject.SetActive(false);
					// Incoming offers on mSource are the only rows where accept can appear.
					for (int i = 0; i < list.size; ++i) ShowAgreement(list.buffer[i], true, true);
				}
				else
				{
					infoLabel.gameObject.SetActive(true);
					infoLabel.text = Localization.Get("NoTradeOffers");
				}
			}
			else if (sentTab.value)
			{
				var list = CollectSentTradeOffers();

				if (list.size > 0)
				{
					infoLabel.gameObject.SetActive(false);
					// Sent offers get decline only: no accept and no edit.
					for (int i = 0; i < list.size; ++i) ShowAgreement(list.buffer[i], true, false);
				}
				else
				{
					infoLabel.gameObject.SetActive(true);
					infoLabel.text = Localization.Get("NoTradeSent");
				}
			}
			else if (newTab.value)
			{
				// Only outposts the player can manage get the editor; other outposts get a message
				// naming their faction.
				if (mSource.canBeManagedByPlayer)
				{
					if (mAgreement == null)
					{
						// Without a draft, the tab shows routes; picking a compound there creates
						// the draft.
						ShowRoutes();
					}
					else ShowNewAgreement(true, true);
				}
				else
				{
					infoLabel.gameObject.SetActive(true);
					infoLabel.text = Localization.Format("NoTradeManage", mSource.factionName);
				}
			}
		}
		else
		{
			if (offersIndicator != null) offersIndicator.SetActive(false);
			infoLabel.gameObject.SetActive(true);
			infoLabel.text = Localization.Get("NoTradeInfo");
		}

		// Update the transparent trade routes button
		UpdateButtonText();

		// Subscribe to the transparent trade routes button
		EventDelegate.Set(bottomButton.onClick, BottomButtonClick);

		// Reposition everything after all changes have been made
		contentGrid.Reposition();
		contentScrollView.ResetPosition();

		// If we're supposed to be making the window visible, let's do so
		if (makeVisible) UIWindow.Show(rootPanel);

		// Cleared last, so the flags set during this rebuild by UnselectAgreement or the edit
		// paths do not cause a second rebuild.
		mRefresh = false;
	}

	/// <summary>
	/// Update the transparent trade routes button's text.
	/// </summary>

	void UpdateButtonText ()
	{
		// Start takes priority over cancel. When neither is possible, the start text is shown with
		// the button disabled.
		if (TradeRoute.canStart)
		{
			bottomButtonLabel.text = Localization.Get("trade6");
			bottomButton.isEnabled = true;
		}
		else if (TradeRoute.canCancel)
		{
			bottomButtonLabel.text = Localization.Get("trade7");
			bottomButton.isEnabled = true;
		}
		else
		{
			bottomButtonLabel.text = Localization.Get("trade6");
			bottomButton.isEnabled = false;
		}
	}

	/// <summary>
	/// Transparent trade route button has been clicked.
	/// </summary>

	void BottomButtonClick ()
	{
		if (TradeRoute.canStart)
		{
			var vehicle = ControllableEntity.controlled;
			var outpost = FactionOutpost.closestToPlayer;

			// The controlled vehicle must be within 75 units of the nearest outpost before the
			// confirm dialog opens.
			if (vehicle == null || outpost == null || vehicle.GetDistanceTo(outpost.pos.x, outpost.pos.z) > 75f)
			{
				UIStatusBar.ShowLocalized("trade3", 4f);
				return;
			}

			UIDialogWindow.Show(Localization.Get("StartRoute"), Localization.Get("trade4"), delegate ()
			{
				// The distance is checked again on confirm, against the same vehicle and outpost,
				// since the vehicle can move while the dialog is open.
				if (vehicle.GetDistanceTo(outpost.pos.x, outpost.pos.z) < 75f)
				{
					TradeRoute.Start(outpost.uid);
					mRefresh = true;
				}
				else UIStatusBar.ShowLocalized("trade3", 4f);
			});
		}
		else if (TradeRoute.canCancel)
		{
			TradeRoute.Cancel();
			mRefresh = true;
		}
	}

	/// <summary>
	/// Show the specified trade agreement.
	/// </summary>

	void ShowAgreement (TradeAgreement agreement, bool isOffer, bool canAccept, bool canEdit = false)
	{
		var go = contentGrid.gameObject;
		// Header row naming the target and its faction; "??" stands in when the target is null.
		var label = NGUITools.AddChild(go, headerPrefab).GetComponent<UITradeResEntry>();
		label.label0.text = (agreement.target != null) ? agreement.target.name : "??";
		label.label1.text = (agreement.target != null) ? agreement.target.factionName : "??";
		if (label.label2 != null) label.label2.gameObject.SetActive(false);
		label.StartPeriodicUpdates(mSource, agreement);

		// Accept offer button
		if (label.accept != null)
		{
			// Accept needs an incoming offer (isOffer and canAccept) on an outpost the player
			// manages.
			if (canAccept && isOffer && mSource.canBeManagedByPlayer)
			{
				label.accept.gameObject.SetActive(true);

				EventDelegate.Set(label.accept.onClick, delegate ()
				{
					// Accepting expects mSource on the source side. A target equal to mSource is
					// logged and nothing happens, not even a refresh.
					if (agreement.target == mSource)
					{
						Debug.LogError("Agreement's target is the source... forgot to flip it?");
					}
					else
					{
						// An offer with a null target is cancelled instead of established.
						if (agreement.target != null)
						{
							mSource.EstablishTradeAgreement(agreement);
						}
						else
						{
							mSource.CancelTradeAgreement(agreement);
						}

						mRefresh = true;
					}
				});
			}
			else label.accept.gameObject.SetActive(false);
		}
		else Debug.LogWarning("No accept button?");

		// Decline offer / cancel agreement button
		if (label.decline != null)
		{
			if (mSource.canBeManagedByPlayer)
			{
				label.decline.gameObject.SetActive(true);

				EventDelegate.Set(label.decline.onClick, delegate ()
				{
					// Offers are withdrawn at both ends right away; cancelling an established
					// agreement first asks for confirmation.
					if (isOffer)
					{
						if (agreement.target != null) agreement.target.CancelTradeOffer(agreement);
						mSource.CancelTradeOffer(agreement);
						mRefresh = true;
					}
					else
					{
						UIDialogWindow.Show(
							Localization.Get("CancelTrade"),
							Localization.Get("CancelTradeInfo"),
							delegate ()
							{
								if (agreement.target != null) agreement.target.CancelTradeAgreement(agreement);
								mSource.CancelTradeAgreement(agreement);
								mRefresh = true;
							});
					}
				});
			}
			else label.decline.gameObject.SetActive(false);
		}
		else Debug.LogWarning("No decline button?");

		// Agreements stored on another outpost but shown unflipped have mSource as their target.
		// Swapping the sides keeps sourceOffer as mSource's side for the rows below.
		bool backwards = (agreement.target == mSource);

		var sourceOffer = backwards ? agreement.targetOffer : agreement.sourceOffer;
		var targetOffer = backwards ? agreement.sourceOffer : agreement.targetOffer;

		// Edit button
		if (label.edit != null)
		{
			// Edit needs the caller's canEdit, a manageable outpost and a known target.
			if (canEdit && mSource.canBeManagedByPlayer && agreement.target != null)
			{
				label.edit.gameObject.SetActive(true);

				EventDelegate.Set(label.edit.onClick, delegate ()
				{
					// The draft is a new agreement with new record objects and a uniqueID from
					// server time, so editing never touches the shown agreement. An empty side
					// gets a null-name placeholder, which ShowNow strips.
					mAgreement = new TradeAgreement();
					mAgreement.uniqueID = (ulong)TNManager.serverTime;
					mAgreement.target = agreement.target;

					if (sourceOffer.size == 0)
					{
						mAgreement.sourceOffer.Add(new CompoundRecord(null, 0f));
					}
					else
					{
						for (int i = 0; i < sourceOffer.size; ++i)
						{
							var rec = sourceOffer.buffer[i];
							mAgreement.sourceOffer.Add(new CompoundRecord(rec.name, rec.value));	
						}
					}

					if (targetOffer.size == 0)
					{
						mAgreement.targetOffer.Add(new CompoundRecord(null, 0f));
					}
					else
					{
						for (int i = 0; i < targetOffer.size; ++i)
						{
							var rec = targetOffer.buffer[i];
							mAgreement.targetOffer.Add(new CompoundRecord(rec.name, rec.value));
						}
					}
					// Turning on the New tab makes the next rebuild show the draft in the editor.
					newTab.value = true;
					mRefresh = true;
				});
			}
			else label.edit.gameObject.SetActive(false);
		}

		// Capacity is looked up by the agreement's targetID and is used for the volume labels
		// below.
		var capacity = mSource.GetTradeCapacity(agreement.targetID);
		var dist = (agreement != null && agreement.target != null) ? mSource.GetFlatDistanceTo(agreement.target.truePosition) : 0f;
		// Temperature passed to the compound text and volume helpers.
		var temp = 293.15;

		// Target volume
		for (int i = 0; i < targetOffer.size; ++i)
		{
			var rec = targetOffer.buffer[i];
			var e = NGUITools.AddChild(go, itemPrefab).GetComponent<UITradeResEntry>();
			e.list.gameObject.SetActive(false);
			e.input.gameObject.SetActive(false);
			e.label0.text = Compound.GetTaggedText(rec.name, temp);

			if (rec.isPower)
			{
				// For power, the row shows the offered amount and what arrives after
				// CalculateReceivedPower applies the flat distance.
				var received = MathD.Abs(PowerTransferObject.CalculateReceivedPower(rec.value, dist));
				e.label1.text = Compound.GetPowerText(rec.value, true, false, true);
				e.label2.text = "(>) " + Compound.GetPowerText(received, true, false, true);
			}
			else
			{
				e.label1.text = rec.ToString() + " / (T)";
				UpdateLabel(e.label2, rec, temp, capacity);
			}
		}

		// Source volume
		for (int i = 0; i < sourceOffer.size; ++i)
		{
			var rec = sourceOffer.buffer[i];
			var e = NGUITools.AddChild(go, itemPrefab).GetComponent<UITradeResEntry>();
			e.list.gameObject.SetActive(false);
			e.input.gameObject.SetActive(false);
			e.label0.text = Compound.GetTaggedText(rec.name, temp);

			if (rec.isPower)
			{
				// With power listed as negative, the power is being taken from the offering outpost and transfered to the other
				var received = MathD.Abs(PowerTransferObject.CalculateReceivedPower(rec.value, dist));
				e.label1.text = Compound.GetPowerText(-rec.value, true, false, true);
				e.label2.text = "(>) " + Compound.GetPowerText(received, true, false, true);
			}
			else
			{
				// The value is negated only to format the source side as outgoing, then restored
				// before UpdateLabel, so the record keeps its sign. A value of 10 prints as -10.
				rec.value = -rec.value;
				e.label1.text = rec.ToString() + " / (T)";
				rec.value = -rec.value;
				UpdateLabel(e.label2, rec, temp, capacity);
			}
		}
	}

	/// <summary>
	/// Collects all offers sent by this outpost's faction's outposts.
	/// </summary>

	TNet.List<TradeAgreement> CollectSentTradeOffers ()
	{
		// Gathers offers held by other outposts that target mSource. Each one is wrapped in a new
		// agreement whose sides are swapped and whose target is the holder; the wrapper reuses the
		// same offer lists and does not copy them.
		var list = new TNet.List<TradeAgreement>();

		if (mSource != null)
		{
			for (int i = 0; i < FactionOutpost.list.size; ++i)
			{
				var other = FactionOutpost.list.buffer[i];
				if (other == mSource) continue;

				for (int b = 0; b < other.tradeOffers.size; ++b)
				{
					var ag = other.tradeOffers.buffer[b];
					if (ag.target != mSource) continue;

					// Flip the agreement
					var a = new TradeAgreement();
					a.target = other;
					a.uniqueID = ag.uniqueID;
					a.sourceOffer = ag.targetOffer;
					a.targetOffer = ag.sourceOffer;
					list.Add(a);
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Collects all trade agreements involving this outpost.
	/// </summary>

	TNet.List<TradeAgreement> CollectTradeAgreements ()
	{
		// mSource's own agreements are added as stored. Agreements on other outposts that target
		// mSource, or have no target, are added flipped with the holder as target.
		var list = new TNet.List<TradeAgreement>();

		if (mSource != null)
		{
			for (int i = 0; i < FactionOutpost.list.size; ++i)
			{
				var other = FactionOutpost.list.buffer[i];

				for (int b = 0; b < other.tradeAgreements.size; ++b)
				{
					var ag = other.tradeAgreements.buffer[b];

					if (other == mSource)
					{
						list.Add(ag);
					}
					else if (ag.target == null || ag.target == mSource)
					{
						// Flip the agreement
						var a = new TradeAgreement();
						a.target = other;
						a.uniqueID = ag.uniqueID;
						a.sourceOffer = ag.targetOffer;
						a.targetOffer = ag.sourceOffer;
						list.Add(a);
					}
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Show all transparent routes and provide entry for creating a manual route.
	/// </summary>

	void ShowRoutes ()
	{
		// While a route can be cancelled, only a message naming the route's source outpost is
		// shown.
		if (TradeRoute.canCancel)
		{
			infoLabel.gameObject.SetActive(true);
			infoLabel.text = Localization.Format("trade9", GameTools.HighlightText(TradeRoute.sourceOutpostName));
			return;
		}

		var routes = new List<TradeRoute>();
		TradeRoute.Collect(routes, mSource.uid);

		var go = contentGrid.gameObject;

		if (routes.size > 0)
		{
			infoLabel.gameObject.SetActive(false);
			var list = Compound.list;

			for (int i = 0; i < routes.size; ++i)
			{
				var tr = routes.buffer[i];
				// The route's other end, whichever side mSource is on.
				var target = (tr.source == mSource) ? tr.target : tr.source;
				if (target == null) continue;
				// Intangible compounds can be picked only when both ends can transfer power.
				var powerTrade = tr.source.canTransferPower && tr.target.canTransferPower;

				// Header
				var label = NGUITools.AddChild(go, headerPrefab).GetComponent<UITradeResEntry>();
				label.label0.text = target.name;
				if (label.label1 != null) label.label1.text = target.factionName;
				if (label.label2 != null) label.label2.gameObject.SetActive(false);
				if (label.accept != null) label.accept.gameObject.SetActive(false);
				if (label.decline != null) label.decline.gameObject.SetActive(false);

				// List
				label = NGUITools.AddChild(go, itemPrefab).GetComponent<UITradeResEntry>();
				label.label0.gameObject.SetActive(false);
				label.list.Clear();
				label.list.gameObject.SetActive(true);
				// Placeholder key shown until the player picks an item.
				label.list.value = "SelectItem";

				for (int b = 0; b < list.children.size; ++b)
				{
					var node = list.children.buffer[b];
					var sc = target.GetResourceEx(node.name, false);
					// Skips invalid or radioactive resources. An intangible one passes only when
					// power trade is possible or its name is "Power".
					if (!sc.isValid || sc.compound == null || sc.compound.isRadioactive) continue;
					if (!sc.compound.isTangible && !powerTrade && sc.name != "Power") continue;

					// Only compounds the other end currently has available are listed.
					if (sc.available > 0f)
					{
						label.list.items.Add(node.name);
					}
				}

				SortList(label.list);
				// Inserted after sorting so it stays first. itemData gets the same insert, because
				// SortList filled itemData in parallel with items.
				label.list.items.Insert(0, "NothingItem");
				label.list.itemData.Insert(0, "NothingItem");

				// Picking starts a fresh draft aimed at this route's other end, with one
				// zero-amount record. Picking NothingItem gives a null-name record, which ShowNow
				// strips.
				EventDelegate.Add(label.list.onChange,
					delegate ()
					{
						mAgreement = new TradeAgreement();
						mAgreement.target = target;
						mAgreement.uniqueID = (ulong)TNManager.serverTime;
						var name = UIPopupList.current.value;
						mAgreement.targetOffer.Add(new CompoundRecord(name == "NothingItem" ? null : name, 0f));
						mAgreement.RecalculateVolume();
						mRefresh = true;
					});

				// Edit label
				if (label.label1 != null) label.label1.gameObject.SetActive(false);
				// The item row's second label shows the route capacity as a volume.
				if (label.label2 != null) label.label2.text = Compound.VolumeToString(tr.capacity);
				if (label.accept != null) label.accept.gameObject.SetActive(false);
				if (label.decline != null) label.decline.gameObject.SetActive(false);
				if (label.input != null) label.input.gameObject.SetActive(false);

				// Caption
				label = NGUITools.AddChild(go, captionPrefab).GetComponent<UITradeResEntry>();
				label.label0.text = Localization.Format("trade8", tr.player);
			}
		}
		else
		{
			infoLabel.gameObject.SetActive(true);
			infoLabel.text = Localization.Get("NoTradeRoutes");
		}
	}

	/// <summary>
	/// Make the new trade offer.
	/// </summary>

	void MakeOffer ()
	{
		// Ensure that we have something to offer
		if (mAgreement != null && mAgreement.target != null && !mAgreement.isEmpty && mSource != null)
		{
			// The larger side must fit. With capacity 100, source volume 80 and target volume 120,
			// vol is 120 and the offer is refused.
			var cap = mSource.GetTradeCapacity(mAgreement.targetID);
			var vol = MathD.Max(mAgreement.sourceVolume, mAgreement.targetVolume);

			if (vol > cap)
			{
				GameAudio.PlayError();

				UIDialogWindow.Show(
					Localization.Get("tradeCap0"),
					Localization.Format("tradeCap1",
					GameTools.HighlightText(Compound.VolumeToString(cap)),
					GameTools.HighlightText(Compound.VolumeToString(vol))), null);
				// Returning here keeps the draft, so the player can reduce the amounts.
				return;
			}

			// Within one faction the offer goes through mSource as built. Otherwise it is flipped
			// with Flip(mSource) and handed to the target's OfferTradeAgreement.
			if (mAgreement.target.faction == mSource.faction)
			{
				// Sending an agreement to another outpost of the same faction
				mSource.OfferTradeAgreement(mAgreement);
			}
			else
			{
				// Sending an agreement to another faction
				var target = mAgreement.target;
				mAgreement.Flip(mSource);
				target.OfferTradeAgreement(mAgreement);
			}
		}

		// Reset the agreement
		UnselectAgreement();
	}

	/// <summary>
	/// Show either the new agreement being created, or the one being edited.
	/// </summary>

	void ShowNewAgreement (bool canEdit, bool canCancel)
	{
		// Draws nothing without an outpost or a draft.
		if (mSource == null || mAgreement == null) return;
		infoLabel.gameObject.SetActive(false);

		var go = contentGrid.gameObject;
		var list = Compound.list;
		var capacity = mSource.GetTradeCapacity(mAgreement.targetID);

		// First comes the other faction
		var header = NGUITools.AddChild(go, headerPrefab).GetComponent<UITradeResEntry>();
		header.label0.text = mAgreement.target.name;

		if (header.label1 != null)
		{
			// Shows the capacity, with the target-side volume as a percentage of it.
			Updatelabel(header.label1, mAgreement.targetVolume, capacity);
		}

		if (header.accept != null)
		{
			header.accept.gameObject.SetActive(canEdit);
			// Both headers' accept buttons send the draft through MakeOffer.
			if (canEdit) EventDelegate.Set(header.accept.onClick, MakeOffer);
		}

		if (header.decline != null)
		{
			if (canCancel)
			{
				header.decline.gameObject.SetActive(true);
				// Decline drops the draft, which returns the tab to the route list.
				EventDelegate.Set(header.decline.onClick, UnselectAgreement);
			}
			else header.decline.gameObject.SetActive(false);
		}

		// Second comes the list of what we're providing
		for (int b = 0; b < mAgreement.targetOffer.size; ++b)
		{
			// Rows with a name become editable entries; a nameless record is removed, and b--
			// rechecks the slot that shifted into it.
			if (!string.IsNullOrEmpty(mAgreement.targetOffer.buffer[b].name))
			{
				// The target is passed as the outpost whose resources fill the dropdown, so the
				// target side picks from the target's stock.
				var rec = AddExistingCompoundList(mSource, mAgreement.target, mAgreement.targetOffer, b, go, list, capacity, canEdit);
				mTargetEntries.Add(rec);
			}
			else
			{
				mAgreement.targetOffer.RemoveAt(b--);
				mAgreement.RecalculateVolume();
			}
		}

		// This is a "new" entry -- used to add more things to trade
		header = AddNewCompoundList(mSource, mAgreement.target, go, list);
		// Picking in the blank row appends a zero-amount record with that name, then rebuilds so
		// it appears as an editable row.
		EventDelegate.Add(header.list.onChange,
			delegate ()
			{
				var name = UIPopupList.current.value;
				mAgreement.targetOffer.Add(new CompoundRecord(name, 0f));
				mAgreement.RecalculateVolume();
				mRefresh = true;
			});

		// Third comes the other faction -- first is our offer for their feedback
		header = NGUITools.AddChild(go, headerPrefab).GetComponent<UITradeResEntry>();
		header.label0.text = mSource.name;

		if (header.label1 != null)
		{
			Updatelabel(header.label1, mAgreement.sourceVolume, capacity);
		}

		if (header.accept != null)
		{
			header.accept.gameObject.SetActive(canEdit);
			if (canEdit) EventDelegate.Set(header.accept.onClick, MakeOffer);
		}

		if (header.decline != null)
		{
			if (canCancel)
			{
				header.decline.gameObject.SetActive(true);
				EventDelegate.Set(header.decline.onClick, UnselectAgreement);
			}
			else header.decline.gameObject.SetActive(false);
		}

		// Fourth comes the list of what we're providing
		for (int b = 0; b < mAgreement.sourceOffer.size; ++b)
		{
			if (mAgreement.sourceOffer.buffer[b].name != null)
			{
				// The arguments are reversed here, so the source side picks from mSource's stock.
				var rec = AddExistingCompoundList(mAgreement.target, mSource, mAgreement.sourceOffer, b, go, list, capacity, canEdit);
				mSourceEntries.Add(rec);
			}
			else
			{
				mAgreement.sourceOffer.RemoveAt(b--);
				mAgreement.RecalculateVolume();
			}
		}

		// This is a "new" entry -- used to add more things to trade
		header = AddNewCompoundList(mAgreement.target, mSource, go, list);
		EventDelegate.Add(header.list.onChange, 
			delegate ()
			{
				var name = UIPopupList.current.value;
				mAgreement.sourceOffer.Add(new CompoundRecord(name, 0f));
				mAgreement.RecalculateVolume();
				mRefresh = true;
			});
	}

	/// <summary>
	/// Unselect the agreement.
	/// </summary>

	void UnselectAgreement ()
	{
		mAgreement = null;
		mRefresh = true;
		// Leaves the grid as it is; the next Update rebuilds it without the draft.
		mSourceEntries.Clear();
		mTargetEntries.Clear();
	}

	/// <summary>
	/// "New" entry -- used to add more things to trade.
	/// </summary>

	UITradeResEntry AddNewCompoundList (FactionOutpost src, FactionOutpost outpost, GameObject cg, DataNode compounds)
	{
		// Blank row with only a dropdown, returned so the caller can attach what a pick does.
		var line = NGUITools.AddChild(cg, itemPrefab).GetComponent<UITradeResEntry>();

		line.label0.gameObject.SetActive(false);
		line.label1.gameObject.SetActive(false);
		line.label2.gameObject.SetActive(false);
		line.input.gameObject.SetActive(false);
		line.input.value = "0";
		line.list.Clear();
		line.list.gameObject.SetActive(true);
		line.list.value = "SelectItem";
		var powerTrade = src.canTransferPower && outpost.canTransferPower;

		for (int i = 0; i < compounds.children.size; ++i)
		{
			var node = compounds.children.buffer[i];
			var sc = outpost.GetResourceEx(node.name, false);
			// An intangible resource is kept only when both outposts transfer power and its name
			// is "Power". Radioactive and invalid resources are always skipped.
			if (!sc.isValid || sc.compound == null || (!sc.compound.isTangible && (!powerTrade || sc.name != "Power") || sc.compound.isRadioactive)) continue;

			if (sc.available > 0f)
			{
				line.list.items.Add(node.name);
			}
		}
		SortList(line.list);
		return line;
	}

	/// <summary>
	/// Sort the popup list contents.
	/// </summary>

	static void SortList (UIPopupList list)
	{
		// Items are sorted by their localized text, not their keys. Each sorted key is then
		// appended to itemData, which lines the two lists up by index when itemData starts empty.
		list.items.Sort(delegate (string a, string b) { return Localization.Get(a).CompareTo(Localization.Get(b)); });
		for (int i = 0; i < list.items.Count; ++i) list.itemData.Add(list.items[i]);
	}

	/// <summary>
	/// Calculate the volume of all compounds in the offer.
	/// </summary>

	static double CalculateVolume (TNet.List<CompoundRecord> offer, double temp)
	{
		double sum = 0f;

		for (int i = 0; i < offer.size; ++i)
		{
			var rec = offer.buffer[i];
			// Amounts are summed by magnitude, so -5 and 5 add the same volume. Every record needs
			// a non-null compound.
			var amount = (rec.value < 0f) ? -rec.value : rec.value;
			sum += rec.compound.GetVolumeFromMols(amount, temp,20);
		}
		return sum;
	}

	/// <summary>
	/// Show the specified compounds.
	/// </summary>

	UITradeResEntry AddExistingCompoundList (FactionOutpost src, FactionOutpost outpost, TNet.List<CompoundRecord> recs, int index, GameObject cg, DataNode compounds, double capacity, bool canEdit)
	{
		var line = NGUITools.AddChild(cg, itemPrefab).GetComponent<UITradeResEntry>();
		// The row keeps its own record, and each edit is written back to recs at the captured
		// index.
		line.rec = recs.buffer[index];
		var temp = 293.15;

		if (canEdit)
		{
			line.label0.gameObject.SetActive(false);
			line.label1.gameObject.SetActive(false);

			if (line.rec.isPower)
			{
				var dist = outpost.GetFlatDistanceTo(src.truePosition);
				var pow = PowerTransferObject.CalculateReceivedPower(line.rec.value, dist);
				line.label2.text = "(>) " + Compound.GetPowerText(MathD.Abs(pow), true, false, true);
			}
			else
			{
				// Volume as a share of capacity: 30 against a capacity of 200 reads "(15%)".
				line.label2.text = line.rec.ToString() + " / (T) (" + (line.rec.GetVolume(temp, 20) / capacity * 100f).ToString("N0") + "%)";
			}

			line.list.Clear();
			var powerTrade = src.canTransferPower && outpost.canTransferPower;

			for (int i = 0; i < compounds.children.size; ++i)
			{
				var node = compounds.children.buffer[i];
				var sc = outpost.GetResourceEx(node.name, false);
				if (!sc.isValid || sc.compound == null || (!sc.compound.isTangible && (!powerTrade || sc.name != "Power") || sc.compound.isRadioactive)) continue;

				if (sc.available > 0f)
				{
					line.list.items.Add(node.name);
				}
			}
			SortList(line.list);
			// RemoveItem sits first. Choosing it clears the name, and the next ShowNewAgreement
			// removes that record.
			line.list.items.Insert(0, "RemoveItem");
			line.list.itemData.Insert(0, "RemoveItem");
			line.list.gameObject.SetActive(true);
			line.list.value = line.rec.name;

			EventDelegate.Set(line.list.onChange,
				delegate ()
				{
					var n = UIPopupList.current.value;
					if (n == "RemoveItem") line.rec.SetName(null);
					else line.rec.SetName(n);
					recs.buffer[index] = line.rec;
					mAgreement.RecalculateVolume();
					mRefresh = true;
				});

			line.input.gameObject.SetActive(true);
			line.input.value = line.rec.value.ToString();
			
			// Leaving the field submits it, so the amount is kept without pressing enter.
			line.input.submitOnUnselect = true;
			// Updates the label and the draft totals as the player types but does not queue a
			// rebuild, which would destroy this input mid-edit.
			EventDelegate.Add(line.input.onChange, delegate ()
			{
				// TryParse writes straight into line.rec.value. On failure it sets the value to 0,
				// but nothing is written back to recs.
				if (double.TryParse(line.input.value, out line.rec.value))
				{
					// Negative amounts are clamped to 0.
					if (line.rec.value < 0f) line.rec.value = 0f;

					if (line.rec.isPower)
					{
						var dist = outpost.GetFlatDistanceTo(src.truePosition);
						var pow = PowerTransferObject.CalculateReceivedPower(line.rec.value, dist);
						line.label2.text = "(>) " + Compound.GetPowerText(MathD.Abs(pow), true, false, true);
					}
					else
					{
						line.label2.text = line.rec.ToString() + " / (T) (" + (line.rec.GetVolume(temp, 20) / capacity * 100f).ToString("N0") + "%)";
					}
					
					recs.buffer[index] = line.rec;
					mAgreement.RecalculateVolume();
				}
			});

			// The same as the change handler, but it also queues a rebuild, so the header
			// percentages update.
			EventDelegate.Add(line.input.onSubmit,  delegate ()
			{
				if (double.TryParse(line.input.value, out line.rec.value))
				{
					if (line.rec.value < 0f) line.rec.value = 0f;

					if (line.rec.isPower)
					{
						var dist = outpost.GetFlatDistanceTo(src.truePosition);
						var pow = PowerTransferObject.CalculateReceivedPower(line.rec.value, dist);
						line.label2.text = "(>) " + Compound.GetPowerText(MathD.Abs(pow), true, false, true);
					}
					else
					{
						line.label2.text = line.rec.ToString() + " / (T) (" + (line.rec.GetVolume(temp, 20) / capacity * 100f).ToString("N0") + "%)";
					}

					recs.buffer[index] = line.rec;
					mAgreement.RecalculateVolume();
					mRefresh = true;
				}
			});
		}
		else
		{
			// In read-only mode the dropdown and input are hidden, and the amount and volume are
			// shown as text.
			line.list.gameObject.SetActive(false);
			line.input.gameObject.SetActive(false);

			line.label0.text = Compound.GetTaggedText(line.rec.name, temp);

			if (line.rec.isPower)
			{
				var dist = outpost.GetFlatDistanceTo(src.truePosition);
				var pow = PowerTransferObject.CalculateReceivedPower(line.rec.value, dist);
				line.label1.text = Compound.GetPowerText(line.rec.value, true, false, true);
				line.label2.text = "(>) " + Compound.GetPowerText(MathD.Abs(pow), true, false, true);
			}
			else
			{
				line.label1.text = line.rec.ToString() + " / (T)";
				UpdateLabel(line.label2, line.rec, temp, capacity);
			}
		}
		return line;
	}

	/// <summary>
	/// Update the label to reflect the volume occupied by the specified compound record.
	/// </summary>

	static void UpdateLabel (UILabel label, CompoundRecord rec, double temp, double capacity)
	{
		// The label shows only the record's volume at the given temperature.
		var volume = rec.GetVolume(temp, 20);
		label.text = Compound.VolumeToString(volume);
	}

	/// <summary>
	/// Update the label to reflect the volume occupied by the specified compound record.
	/// </summary>

	static void Updatelabel (UILabel label, double volume, double capacity)
	{
		// The text starts with the capacity. When the volume is positive, a percentage is
		// appended, and it is colored orange above 100%: capacity 100 with volume 150 adds
		// "(150%)" in orange. A volume of 0 shows the capacity alone.
		var str = Compound.VolumeToString(capacity);
			
		if (volume > 0f)
		{
			if (volume > capacity)
			{
				// We're over-capacity
				str += NGUIText.EncodeColor(" (" + (volume / capacity * 100f).ToString("N0") + "%)", new Color(1, 0.35f, 0.0f));
			}
			else str = str + " (" + (volume / capacity * 100f).ToString("N0") + "%)";
		}
		label.text = str;
	}

	/// <summary>
	/// Squares its input: 0.5 maps to 0.25.
	/// </summary>
	static double SliderToRec(double f) { return f * f; }

	/// <summary>
	/// Ease-out curve, 1 - (1 - f)²: 0 maps to 0, 0.5 to 0.75, and 1 to 1.
	/// </summary>
	static float RecToSlider(double f) {
		f = 1.0 - f;
		return (float)(1.0 - f * f);
	}
}
