// Stand-in for Unibill (in-app purchases): lists the products of the inventory with their prices and answers every
// purchase unpaid (onPurchaseFailed), unless a test has called Unibiller.AnswerPaidForTests(true).
// The inventory is the TextAsset "unibillInventory" in Resources, in this JSON form:
//   { "items": [ { "id": "coins_100", "localizedPrice": "$0.99" }, ... ] }
// Its prices are also what the store answers for products added later with AddDynamicItem and fetched with
// FetchAdditionalProductsList (a product the inventory doesn't list has no price).
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using UnityEngine.Hosting;

public enum PurchaseType
{
	Consumable,
	NonConsumable,
	Subscription
}

public enum UnibillState
{
	SUCCESS,
	SUCCESS_WITH_ERRORS,
	CRITICAL_ERROR
}

public class PurchasableItem
{
	private readonly string id;
	internal string price;

	internal PurchasableItem(string in_id)
	{
		id = in_id;
	}

	public string Id
	{
		get { return id; }
	}

	public string localizedPrice
	{
		get { return price; }
	}
}

public static class Unibiller
{
	private sealed class InventoryFile
	{
		public List<InventoryItem> items = new List<InventoryItem>();
	}

	private sealed class InventoryItem
	{
		public string id;
		public string localizedPrice;
	}

	private static readonly List<PurchasableItem> items = new List<PurchasableItem>();
	private static readonly Dictionary<string, string> storePrices = new Dictionary<string, string>();
	private static bool ready;
	private static bool answerPaid;
	private static int nextOrder = 1;

	public static event Action<UnibillState> onBillerReady;
	public static event Action<PurchasableItem> onPurchaseComplete;
	public static event Action<PurchasableItem> onPurchaseCancelled;
	public static event Action<PurchasableItem> onPurchaseFailed;
	public static event Action<string, int, string, string> onReceiveReceipt;
	public static event Action<bool> onTransactionsRestored;

	// Only for tests: purchases are answered paid (a receipt, then onPurchaseComplete) while this is on.
	public static void AnswerPaidForTests(bool in_paid)
	{
		answerPaid = in_paid;
	}

	public static PurchasableItem[] AllPurchasableItems
	{
		get { return items.ToArray(); }
	}

	public static void Initialise()
	{
		UnibillState state = LoadInventory() ? UnibillState.SUCCESS : UnibillState.CRITICAL_ERROR;
		ready = state != UnibillState.CRITICAL_ERROR;
		Player.RunOnMainThread(() =>
		{
			if (onBillerReady != null)
				onBillerReady(state);
		});
	}

	private static bool LoadInventory()
	{
		TextAsset asset = Resources.Load("unibillInventory") as TextAsset;
		if (asset == null)
		{
			Debug.LogError("Unibill: no inventory (TextAsset 'unibillInventory' in Resources)");
			return false;
		}
		InventoryFile inventory;
		try
		{
			inventory = JsonSerializer.Deserialize<InventoryFile>(asset.text, new JsonSerializerOptions { IncludeFields = true });
		}
		catch (JsonException e)
		{
			Debug.LogError("Unibill: the inventory can't be read: " + e.Message);
			return false;
		}
		items.Clear();
		storePrices.Clear();
		foreach (InventoryItem entry in inventory.items ?? new List<InventoryItem>())
		{
			if (string.IsNullOrEmpty(entry.id))
				continue;
			PurchasableItem item = Find(entry.id) ?? new PurchasableItem(entry.id);
			item.price = entry.localizedPrice;
			storePrices[entry.id] = entry.localizedPrice;
			if (!items.Contains(item))
				items.Add(item);
		}
		return true;
	}

	private static PurchasableItem Find(string in_id)
	{
		return items.Find((x) => x.Id == in_id);
	}

	public static bool BillingIsAvailable()
	{
		return ready;
	}

	public static void AddDynamicItem(string in_id, PurchaseType in_type, string in_name, string in_description)
	{
		if (!string.IsNullOrEmpty(in_id) && Find(in_id) == null)
			items.Add(new PurchasableItem(in_id));
	}

	// The store answers the prices of the products it sells (those of the inventory).
	public static void FetchAdditionalProductsList(List<string> in_productIds)
	{
		foreach (string id in in_productIds)
		{
			PurchasableItem item = Find(id);
			string price;
			if (item != null && storePrices.TryGetValue(id, out price))
				item.price = price;
		}
	}

	public static void refreshOwnedProducts()
	{
	}

	public static void initiatePurchase(PurchasableItem in_item, string in_developerPayload)
	{
		bool paid = answerPaid;
		Player.RunOnMainThread(() =>
		{
			if (!paid)
			{
				if (onPurchaseFailed != null)
					onPurchaseFailed(in_item);
				return;
			}
			string receipt = "{\"orderId\":\"test." + nextOrder++ + "\",\"productId\":\"" + in_item.Id + "\",\"purchaseState\":0,\"developerPayload\":\"" + (in_developerPayload ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
			if (onReceiveReceipt != null)
				onReceiveReceipt(in_item.Id, receipt.Length, receipt, string.Empty);
			if (onPurchaseComplete != null)
				onPurchaseComplete(in_item);
		});
	}

	public static void FinishTransaction(string in_productId)
	{
	}

	public static void PrepareToQuit()
	{
	}
}
