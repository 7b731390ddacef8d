/*
 * Fills one store entry from a purchasable item and its store data, setting the icon, localized
 * price, coin amounts and rebate label, and sends the button's message to the owning popup.
 * itemContents and itemData stay unset until Setup runs.
 */
using UnityEngine;

public class StoreItem : MonoBehaviour
{
    public UISprite storeItemIcon;
    public UILabel storeItemPrice;
    public UILabel storeItemBaseCoinAmount;
    public UILabel storeItemTotalCoinAmount;
    public UILabel storeItemBonusAmount;
    public UIButtonMessage button;
    public GameObject storeItemBonusParent;

	[HideInInspector]
    public PurchasableItem itemContents;
	[HideInInspector]
	public StoreItemData itemData;

    public void Setup(string in_iconSpriteName, PurchasableItem in_itemContents, StoreItemData in_itemData, StorePopup in_popupParent)
    {
        itemContents = in_itemContents;
		itemData = in_itemData;
		
		storeItemIcon.spriteName = in_iconSpriteName;
        storeItemIcon.MakePixelPerfect();
        
        storeItemPrice.text = in_itemContents.localizedPrice;
        // The bonus group is shown only for a positive rebate.
        storeItemBonusParent.SetActive(in_itemData.rebatePercentage > 0);
        storeItemTotalCoinAmount.text = string.Format(Localization.instance.Get("Label_StoreCoinAmount"), in_itemData.consumableValue.ToString());
        storeItemBonusAmount.text = string.Format(Localization.instance.Get("Label_StoreDiscount"), in_itemData.rebatePercentage.ToString());
        storeItemBaseCoinAmount.text = string.Format(Localization.instance.Get("Label_StoreCoinAmount"), in_itemData.preRebateValue.ToString());

        button.target = in_popupParent.gameObject;

        // The divider is 2 minus rebate/50, with the rebate floored at 1. A rebate of 25 gives 1.5
        // and shrinks the label, 50 leaves it as it is, and 75 gives 0.5 and doubles it. A rebate
        // of 100 or more gives zero or less and is skipped. The division acts on the current
        // scale, so each Setup call applies it again.
        float bonusPercentage = Mathf.Max(1f, in_itemData.rebatePercentage);
        float bonusScaleDivider = 2f - bonusPercentage / 50f;
        if (bonusScaleDivider > 0f)
        {
            storeItemBonusAmount.transform.localScale /= bonusScaleDivider;
        }
    }

}
