/*
 * Holds an Inspector-editable list of store entries, each wrapping a StoreItemData instance.
 */
using UnityEngine;
using System.Collections.Generic;


[System.Serializable]
public class StoreItemEntry {
	public StoreItemData data = new StoreItemData();
}

public class StoreItemsManager : MonoBehaviour {
	
	public List<StoreItemEntry> storeItems = new List<StoreItemEntry>();
	
}
