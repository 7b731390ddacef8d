/*
 * Each frame shows the coin display only when the main menu allows it and the initial level flow
 * is complete; the next-coin part shows when online or when coins exceed MaximumCoins, and the
 * add-coins part only when online.
 */
using UnityEngine;

public class CurrencyPanel : BasePanel
{
    public GameObject parentObject;
    public GameObject nextCoinObject;
    public GameObject addCoinsObject;

	private void Update()
	{
        bool isActive = true;

        if (!MainMenuManager.instance.CurrencyPanelAllowed())
        {
            isActive = false;
        }
        if (!LevelsManager.Instance.InitialFlowCompleted() )
        {
            isActive = false;
        }

        // SetActive is called only when the wanted state differs.
        if (isActive != parentObject.activeSelf)
        {
            parentObject.SetActive(isActive);
        }

        bool isOnline = GameServer.Instance.IsOnline();
        bool nextCoinsActive = GameServer.Instance.IsOnline() || GameServer.Instance.availableCoins > GameServer.Instance.MaximumCoins;
        if (nextCoinObject.activeSelf != nextCoinsActive)
        {
            nextCoinObject.SetActive(nextCoinsActive);
        }

        if (addCoinsObject.activeSelf != isOnline)
        {
            addCoinsObject.SetActive(isOnline);
        }
	}
}
