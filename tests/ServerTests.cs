using static TestPlayer;
using static TestServer;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Jobs 1 and 12 online, through the host's start and commands, against the game's server stand-in (tests/TestServer.cs).
public class ServerTests
{
	// The coin gauge's count, as the lobby shows it.
	private static string Gauge()
	{
		return UnityEngine.Object.FindObjectOfType<CoinGenerator>().coinValueLabel.text;
	}

	// A new player online: the splash connects and creates a guest, who is taken into the first level.
	private static string StartNewPlayer()
	{
		string folder = NewFolder();
		TestServer.Online();
		Program.Start(folder);
		// The wait gives the splash time to connect and create the guest.
		Run("wait 5");
		return folder;
	}

	// The player has finished the first level and starts again: the lobby online (its first time asks for Facebook).
	private static void StartInLobby(string in_folder)
	{
		// The unlock is saved before the restart, so the new start reads it from the folder.
		LevelsManager.Instance.UnlockLevel(0, 1);
		Minority.SerializeToFile.PlayerPrefs.Save();
		Restart(in_folder, true);
	}

	private static string StartOnlineInLobby()
	{
		string folder = StartNewPlayer();
		StartInLobby(folder);
		return folder;
	}

	// The currency as the server has it now.
	private static int ServerCoins()
	{
		// The refresh and the wait make availableCoins show the server's count, not the device's.
		GameServer.Instance.RequestRefreshCurrency();
		Run("wait 0.1");
		return GameServer.Instance.availableCoins;
	}

	[Fact]
	public void TheSplashCreatesAGuestAndASecondStartResumesIt()
	{
		string folder = StartNewPlayer();
		GameUser guest = GameServer.Instance.CurrentUser;
		Assert.True(guest.profile.isGuest);
		Assert.True(GameServer.Instance.IsOnline());
		Assert.Equal(MainMenuManager.instance.interfacePanel, MainMenuManager.instance.currentPanel);

		StartInLobby(folder);
		Assert.Equal(guest.id, GameServer.Instance.CurrentUser.id);
		Assert.Contains("Guest" + guest.id, Program.Screen());
	}

	[Fact]
	public void TheSynchronisationBringsSettingsStoreItemsAndCoinsAndTheLobbyShowsTheGauge()
	{
		string folder = StartNewPlayer();
		StartWithSetting("COINS_PER_STORY", 7, () => StartInLobby(folder));
		Run("wait 1");
		Assert.Equal(7, GameServer.Instance.CoinsPerStory);
		Assert.Equal(Server.storeItems.Select(x => x.guid), GameServer.Instance.storeItemDefinitions.Select(x => x.guid));
		// A new guest starts with 100 coins.
		Assert.Equal(100, GameServer.Instance.availableCoins);
		Assert.Equal("100", Gauge());
		Assert.Contains("panel CurrencyPanel\n  100", Program.Screen());
	}

	[Fact]
	public void CoinsSpentOfflineReachTheServerWithTheNextSynchronisationAndASpendBeyondThemOpensTheStore()
	{
		// The network goes: skipping a level fails, and the player goes offline.
		StartOnlineInLobby();
		// The network goes before the level is opened, so the skip that follows fails.
		Application.internetReachability = NetworkReachability.NotReachable;
		OpenLevel(2);
		Run("tap Label_Yes", "wait 3", "tap Button_GoOffline");
		Assert.True(GameServer.Instance.IsOffline());

		// Offline, the skip's 100 coins are spent on the device; a play beyond them is refused.
		Run("tap 3. Label_LevelLocked", "tap Label_Yes", "wait 1");
		// The skip took the 100 coins the player starts with.
		Assert.Equal(0, GameServer.Instance.availableCoins);
		Run("tap PlayLevelButton");
		Assert.Contains("Popup_OfflineNoCoins", Program.Screen());

		// The network is back: going online synchronises, and the server takes the offline spending.
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		Run("tap Label_Ok", "tap BackButton", "tap BackButton", "tap MainMenuButton", "tap Button_GoOnline", "wait 5");
		Assert.True(GameServer.Instance.IsOnline());
		Assert.Equal("0", Gauge());
		Assert.Equal(0, ServerCoins());

		// Online, a play beyond the coins opens the store; with coins come back on the server, it is paid there.
		OpenLevel(0);
		Run("tap PlayLevelButton", "wait 1");
		Assert.Contains("popup PopupStore (Store, front)", Program.Screen());
		// Asked with no callback, the spend opens the store too.
		Run("tap Popup_Cancel");
		GameServer.Instance.StartCoroutine(GameServer.Instance.SpendCoins(1, false, "story_play_level"));
		Run("wait 1");
		Assert.Contains("popup PopupStore (Store, front)", Program.Screen());
		// The server clock moves fifteen coin periods ahead, and the test expects 5 coins left
		// once the play is paid.
		Server.clockOffset += TimeSpan.FromSeconds(15 * GameServer.Instance.SecondsPerCoin);
		Run("tap Popup_Cancel", "tap PlayLevelButton", "wait 3");
		Assert.Equal(MainMenuManager.instance.interfacePanel, MainMenuManager.instance.currentPanel);
		Assert.Equal(5, GameServer.Instance.availableCoins);
		Assert.Equal(5, ServerCoins());
	}

	[Fact]
	public void TheFreeCoinTimerCountsDownAndIsGoneOnceTheCoinsAreAtTheMaximum()
	{
		StartOnlineInLobby();
		OpenLevel(2);
		Run("tap Label_Yes", "wait 1", "tap BackButton");
		CoinGenerator generator = UnityEngine.Object.FindObjectOfType<CoinGenerator>();
		UILabel timer = generator.nextCoinLabel;
		Assert.Equal("0", Gauge());
		// the gauge's last coin goes too
		Run("wait 1");
		Assert.Equal(0, generator.rootCoins.childCount);
		// The timer shows minutes and seconds: "14:5" a second after the spend, and "14:4" ten
		// seconds later.
		Assert.StartsWith("14:5", timer.text);
		Run("wait 10");
		Assert.StartsWith("14:4", timer.text);

		// Many periods later, the lobby asks for the currency: the gauge is full and the timer is gone.
		Server.clockOffset += TimeSpan.FromSeconds(200 * GameServer.Instance.SecondsPerCoin);
		Run("tap BackButton", "tap MainMenuButton", "wait 1");
		Assert.Equal(GameServer.Instance.MaximumCoins.ToString(), Gauge());
		Assert.Equal(string.Empty, timer.text);
	}

	[Fact]
	public void TheStoreListsTheServersPacksAtTheBillingPricesAndAPurchaseGivesThePacksCoinsOnlyWhenPaid()
	{
		StartOnlineInLobby();
		Run("tap addCoinsObject", "wait 1");
		StoreItem[] items = UnityEngine.Object.FindObjectsOfType<StoreItem>();
		// The order of the items found is not fixed, so the labels are sorted before they are
		// compared.
		Assert.Equal(new string[] { "$0.99 100", "$1.99 300", "$3.99 650", "$6.99 1500" },
			items.Select(x => x.storeItemPrice.text + " " + x.itemData.consumableValue).OrderBy(x => x));
		Assert.All(items, x => Assert.Contains(x.itemContents.Id, Server.storeItems.Select(y => y.guid)));
		Assert.Contains("Label_StoreCoinAmount 1500", Program.Screen());

		// Unpaid, the purchase adds nothing and leaves the store open, with no waiting popup.
		Run("tap $0.99", "wait 1");
		Assert.DoesNotContain("PopupWaiting", Program.Screen());
		Assert.Contains("popup PopupStore (Store, front)", Program.Screen());
		Assert.Equal(100, GameServer.Instance.availableCoins);
		Assert.Equal(100, ServerCoins());

		// Answered paid, the purchase gives the pack's coins through the server.
		Unibiller.AnswerPaidForTests(true);
		// The paid answer is switched back off in finally, so no later purchase is paid even if
		// this tap throws.
		try
		{
			Run("tap $0.99", "wait 1");
		}
		finally
		{
			Unibiller.AnswerPaidForTests(false);
		}
		Assert.Contains("Label_GotCoins", Program.Screen());
		// The pack's 100 coins are added to the 100 already there: 200, on the device and on the
		// server.
		Assert.Equal(200, GameServer.Instance.availableCoins);
		Assert.Equal(200, ServerCoins());
	}

	[Fact]
	public void AServerErrorOffersToRetryOrGoOfflineAndRetryTriesAgain()
	{
		StartOnlineInLobby();
		Application.internetReachability = NetworkReachability.NotReachable;
		OpenLevel(2);
		Run("tap Label_Yes", "wait 3");
		Assert.Contains("Popup_ConnectionError_Message | Button_Retry | Button_GoOffline", Program.Screen());
		// The failed skip leaves the 100 coins untouched.
		Assert.Equal(100, GameServer.Instance.availableCoins);

		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		Run("tap Button_Retry", "wait 1");
		Assert.True(GameServer.Instance.IsOnline());
		// Retried, the skip goes through: 100 coins are spent and the third level unlocks.
		Assert.Equal(0, GameServer.Instance.availableCoins);
		Assert.True(LevelsManager.Instance.IsLevelUnlocked(StartupScene.LevelName(0, 2)));
	}
}
