/*
 * Coin store popup. When billing is available, it polls the purchasable items every half second
 * until one has a localized price, then builds one grid entry for each item whose server
 * definition is marked showInGame. Each frame it swaps between the grid with its buttons and an
 * offline message as connectivity changes. Purchases go to GameServer, and the offer-wall buttons
 * open external offers, one of them behind a waiting popup that is removed when the ad closes.
 * Closing also clears PopupManager's activeStore reference and any waiting popup.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class StorePopup : Popup
{
	public GameObject storeItemPrefab;
	public UIGrid storeItemsGrid;
	GameObject gridObject;
	public GameObject offlineMessageObject;
	public GameObject getMoreCoinsButton;
	public GameObject watchForMoreButton;
	public List<string> spriteItemIcons;
	Popup waitingPopup;
	
	public GameObject updatingItems;
	bool storeItemsSetupDone = false;
	
	List<PurchasableItem> allPurchasableItemsList;
	
	protected override void Start()
	{
		base.Start();
		
		updatingItems.SetActive(true);
		offlineMessageObject.SetActive(false);
		gridObject = storeItemsGrid.gameObject;
		
		// Without billing, the popup closes itself at once and an error popup takes its place.
		if (Unibiller.BillingIsAvailable()) {
			StartCoroutine(CheckForStoreItems());
		}
		else {
			KillPopup();
			PopupManager.instance.InsertOkPopup(Localization.instance.Get("Error_IAPDisabled"), null, null);
		}
	}
	
	IEnumerator CheckForStoreItems()
	{
		bool storeItemsReady = false;
		// A single item with a non-empty localized price is taken to mean the catalog has loaded;
		// an empty catalog keeps the loop waiting.
		while (!storeItemsReady) {
			PurchasableItem[] items = Unibiller.AllPurchasableItems;
			foreach (PurchasableItem item in items) {
				if (!string.IsNullOrEmpty(item.localizedPrice)) {
					storeItemsReady = true;
					break;
				}
			}
			if (storeItemsReady) {
				OnStoreItemsUpdated();
			}
			else {
				yield return new WaitForSeconds(0.5f);
			}
		}
	}

	void SortAllPurchasableItems()
	{
		allPurchasableItemsList = new List<PurchasableItem>(Unibiller.AllPurchasableItems);
		allPurchasableItemsList.Sort(
			delegate(PurchasableItem x, PurchasableItem y){
				// The arguments are reversed (y before x), so items sort by descending consumable
				// value.
				return Comparer.Default.Compare(GetConsumableValue(y), GetConsumableValue(x));
			}
		);
	}
	
	int GetConsumableValue(PurchasableItem item)
	{
		StoreItemData storeItem = GameServer.Instance.storeItemDefinitions.Find(p => (p.guid == item.Id));
		if (storeItem != null) {
			return storeItem.consumableValue;
		}
		
		// Items with no matching server definition count as value 1.
		return 1;
	}
	
	void OnStoreItemsUpdated()
	{
		storeItemsSetupDone = true;
		updatingItems.SetActive(false);
		SortAllPurchasableItems();
		int spriteItemIndex = 0;
		foreach (PurchasableItem purchasableItem in allPurchasableItemsList) {			

			StoreItemData storeItemData = GameServer.Instance.storeItemDefinitions.Find(p => (p.guid == purchasableItem.Id));
			// Items that lack a definition or have showInGame off get no entry and use up no icon.
			if (storeItemData != null && storeItemData.showInGame){
				GameObject newStoreItem = NGUITools.AddChild(storeItemsGrid.gameObject, storeItemPrefab);
				StoreItem storeItem = newStoreItem.GetComponent<StoreItem>();
				storeItem.Setup(spriteItemIcons[spriteItemIndex], purchasableItem, storeItemData, this);
				// The icon index stops at the last sprite, so with 3 icons and 5 shown items, the
				// 4th and 5th items reuse the third icon.
				if (spriteItemIndex < (spriteItemIcons.Count - 1)) {
					spriteItemIndex += 1;
				}
			}
		}
		// The grid then reorders its children with its own comparison, replacing the insertion
		// order.
		storeItemsGrid.sorted = true;
		storeItemsGrid.sortComparison = SortByRebateAmount;
		storeItemsGrid.Reposition();
	}
	
	/// <summary>
	/// The highest rebate comes first, and ties go to the larger consumable value; for example, 20%
	/// sorts before 10%, and two 10% items worth 500 and 100 order as 500 then 100.
	/// </summary>
	public static int SortByRebateAmount(Transform a, Transform b) {
		StoreItem storeItemA = a.GetComponent<StoreItem>();
		StoreItem storeItemB = b.GetComponent<StoreItem>();

		if (storeItemA.itemData.rebatePercentage == storeItemB.itemData.rebatePercentage) {
			return storeItemB.itemData.consumableValue - storeItemA.itemData.consumableValue;
		}
		
		return storeItemB.itemData.rebatePercentage - storeItemA.itemData.rebatePercentage;
	}
	
	void RemoveWaitingPopup()
	{
		if (waitingPopup != null) {
			waitingPopup.KillPopup();
			waitingPopup = null;
		}
	}

	public override void KillPopup() 
	{
		// The waiting popup is closed before the base close runs, so it does not outlive the
		// store.
		RemoveWaitingPopup();
		PopupManager.instance.activeStore = null;
		base.KillPopup();
	}
	
	void OnStoreButtonPressed(GameObject in_button)
	{
		// Presses made while offline are ignored; the button's StoreItem parent supplies what to
		// buy.
		if (GameServer.Instance.IsOnline()) {
			if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_SELECTION, gameObject);
			StoreItem storeItem = NGUITools.FindInParents<StoreItem>(in_button);
			GameServer.Instance.RequestPurchase(storeItem.itemContents);
		}
	}
	
	void OnCoinsGiven(bool in_success, StoreItemData in_storeItem)
	{
	}
	
	void OnTapjoyButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		TapjoyPlugin.ShowOffers();
		GameManager.Instance.TrackOpenOfferWall("Tapjoy");
	}
	
	void OnFlurryButton(GameObject in_button)
	{
		if (AkSoundEngine.IsInitialized()) AkSoundEngine.PostEvent(AK.EVENTS.UI_FORWARD, gameObject);
		// A waiting popup covers the ad request. Failure and dismiss handlers are attached to the
		// plugin's static events and are detached when the ad fails for this space or closes.
		waitingPopup = PopupManager.instance.InsertWaitingPopup(string.Empty);
		FlurryPlugin.spaceDidFailToReceiveAd += HandleFlurryError;
		FlurryPlugin.spaceWillDismiss += HandleFlurrySpaceWillDismiss;
		StartCoroutine(GameManager.Instance.TryDisplayFullscreenAd(GameManager.Instance.catalogAdName, OnFlurryAdClosed));
		GameManager.Instance.TrackOpenOfferWall("Flurry");
	}
	
	void HandleFlurryError(string in_adSpace, string in_error)
	{
		// The events are static and fire for every ad space, so only failures of the catalog space
		// are handled here.
		if (in_adSpace == GameManager.Instance.catalogAdName) {
			FlurryPlugin.spaceDidFailToReceiveAd -= HandleFlurryError;
			FlurryPlugin.spaceWillDismiss -= HandleFlurrySpaceWillDismiss;
			PopupManager.instance.InsertOkPopup(Localization.instance.Get("Error_OfferwallUnavailable"), null, null);
		}
	}
	
	void HandleFlurrySpaceWillDismiss(string in_adSpace)
	{
		FlurryPlugin.spaceDidFailToReceiveAd -= HandleFlurryError;
	}

	void OnFlurryAdClosed()
	{
		FlurryPlugin.spaceDidFailToReceiveAd -= HandleFlurryError;
		FlurryPlugin.spaceWillDismiss -= HandleFlurrySpaceWillDismiss;
		RemoveWaitingPopup();
	}
	
	void Update()
	{
		if (GameServer.Instance.IsOnline()) {
			// Checking the grid's active state toggles the objects only when connectivity changes,
			// not every frame; the loading indicator comes back only if setup has not finished.
			if (!gridObject.activeSelf) {
				updatingItems.SetActive(!storeItemsSetupDone);
				gridObject.SetActive(true);
				getMoreCoinsButton.SetActive(true);
				watchForMoreButton.SetActive(true);
				offlineMessageObject.SetActive(false);
			}
		}
		else if (gridObject.activeSelf) {
			updatingItems.SetActive(false);
			gridObject.SetActive(false);
			getMoreCoinsButton.SetActive(false);
			watchForMoreButton.SetActive(false);
			offlineMessageObject.SetActive(true);
		}
	}
}
