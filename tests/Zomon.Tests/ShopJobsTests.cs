/*
 * Plays shop and gacha flows end to end through text commands. Each test may first rewrite the
 * server's seed, then replays the first-game sample. It then taps screens and popups and checks
 * what the screen dump and the player statics show. Command snippets are string constants joined
 * into scripts, each ending with a wait so the frame loop can deliver server answers before the
 * next check. Store purchases are driven by raising the billing events through reflection, with
 * only the game's own listener receiving them.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Example;
using Xunit;

/// <summary>
/// Jobs 30-37 played from the start: gacha pulls, jewels, shop goodies and runes, Midas Hand, League and
/// Coliseum shops, inventory extension, dice slot and name change; then the rules they rest on.
/// </summary>
public class ShopJobsTests : PlayedGame
{
	/// <summary>
	/// Drags the gacha carousel from the centre to the left, which the later tests use to move on
	/// to the next machine.
	/// </summary>
	const string Swipe = "call gachaScreen GachaScreen.OnBeginDrag 540,960\ncall gachaScreen GachaScreen.OnDrag 200,960\ncall gachaScreen GachaScreen.OnEndDrag 200,960\nwait 1\n";
	const string Machine = "call gachaScreen GachaScreen.OnTouch 540,960\nwait 1\n";
	const string Left = "call popup Popup.LeftButtonPressed\nwait 2\n";
	const string Right = "call popup Popup.RightButtonPressed\nwait 2\n";
	const string Close = "call popup Popup.XButtonPressed\nwait 1\n";
	/// <summary>
	/// Path prefix of popup content nodes as they appear in the screen dump.
	/// </summary>
	const string Dialog = "Zomon/popup/FrameRoot/Frame/";

	void Shows(string text)
	{
		// Matches only the end of a line after ": ", so the node path does not matter; the failure
		// message carries the whole screen and the log output.
		Assert.True(Commands.Screen().Any(line => line.EndsWith(": " + text)), text + " not shown in:\n" + string.Join("\n", Commands.Screen()) + output);
	}

	// The shop cell selling the goodie of that name, as the player finds it on the screen.
	static string Cell(string name)
	{
		// Takes the first dumped line ending with the product name and swaps that suffix for the
		// purchase button. For "X/Product Name: Basic Balls" it returns "X/Purchase Button Jewels"
		// in quotes, since cell paths contain spaces. First throws if the name is not on screen.
		string line = Commands.Screen().First(l => l.EndsWith("/Product Name: " + name));
		return "\"" + line.Substring(0, line.IndexOf("/Product Name")) + "/Purchase Button Jewels\"";
	}

	void Buy(string name)
	{
		Play("tap " + Cell(name) + "\nwait 1\n");
	}

	void Rich(string key, int amount)
	{
		// Must run before PlayFirstGame, because UseSeed restarts the server and the changed
		// values apply to the account the first game creates.
		UseSeed(seed => seed["new_account"][key] = amount);
	}

	[Fact]
	public void FreePullRevealsANewZomonAndRetryWaitsForTheCooldown()
	{
		// A pool with a single entry makes the free pull's result known in advance.
		UseSeed(seed => seed["gachas"][0]["pool"] = new JsonArray(new JsonArray("zomon/7", 1)));
		PlayFirstGame();
		int zomons = Player.Inventory.Count;
		Play("tap mainMenuToggle/Gacha\nwait 2\n" + Machine);
		Shows("Available now!");
		Play(Left + "wait 2");
		Assert.Equal(zomons + 1, Player.Inventory.Count);
		Shows("Emberpup");

		// Going back and pressing retry must not make a second free purchase. Nothing is added,
		// purchase_not_available is never logged, and the retry button shows the remaining
		// cooldown instead.
		Play("call gachaScreen GachaScreen.BackButtonPressed\nwait 3\ncall gachaScreen GachaScreen.RetryButtonPressed\nwait 2");
		Assert.Equal(zomons + 1, Player.Inventory.Count);
		Assert.DoesNotContain("purchase_not_available", output.ToString());
		Assert.Contains(Commands.Screen(), line => line.StartsWith("Zomon/gachaScreen/buttons/Retry/Text: 23h"));
		Play("call gachaScreen GachaScreen.ConfirmButtonPressed\nwait 2\n" + Machine);
		Assert.Contains(Commands.Screen(), line => line.StartsWith(Dialog + "Machine/Buttons/1/Text: 23h"));
	}

	[Fact]
	public void GoldPullPaysGoldAndEachCurrencyShortSaysSoAndReopensTheMachine()
	{
		// With no event coins, the third machine also reaches its shortage message.
		Rich("event_coins", 0);
		PlayFirstGame();
		Play("tap mainMenuToggle/Gacha\nwait 2\n" + Machine + Right);
		Shows("You need 200 more jewels! Do you want to buy them?");
		// Each shortage popup is answered and closed, then a swipe moves to the next machine,
		// whose own shortage message is checked.
		Play(Left + Close + Swipe + Machine + Left);
		Shows("Enter dungeons with your friends to win more pal coins!");
		Play(Right + Close + Swipe + Machine + Left);
		Shows("Defeat special event bosses to win more meat for a chance to win awesome rewards!");
		Play(Right + Close + Swipe + Machine);
		Shows("Gold Machine");
		// Totals taken before the pull, so the sum below proves exactly one prize of any kind was
		// added.
		int zomons = Player.Inventory.Count, runes = Player.RuneInventory.Count, dice = Player.DiceInventory.Values.Sum(d => d.count);
		Play(Left + "wait 3\ncall gachaScreen GachaScreen.BackButtonPressed\nwait 3");
		Assert.Equal(4000, Player.SoftCoins);
		Assert.Equal(1, Player.Inventory.Count - zomons + Player.RuneInventory.Count - runes + Player.DiceInventory.Values.Sum(d => d.count) - dice);
		// A second gold pull is refused with the out-of-money popup and leaves the gold as it was.
		Play("call gachaScreen GachaScreen.ConfirmButtonPressed\nwait 2\n" + Machine + Right);
		Shows("You have no money left! Do you want to buy some?");
		Assert.Equal(4000, Player.SoftCoins);
	}

	[Fact]
	public void EventPullSpendsMeatAndTheMachineShowsWhatIsLeft()
	{
		// The machine's label shows 120 before and 70 after one pull, so a pull costs 50 here, and
		// Dungeon.Event.coins holds the same figure.
		Rich("event_coins", 120);
		PlayFirstGame();
		Play("tap mainMenuToggle/Gacha\nwait 2\n" + Swipe + Swipe + Machine);
		Shows("You have        120");
		Play(Left + "wait 3\ncall gachaScreen GachaScreen.BackButtonPressed\nwait 3\ncall gachaScreen GachaScreen.ConfirmButtonPressed\nwait 2\n" + Machine);
		Shows("You have        70");
		Assert.Equal(70, Dungeon.Event.coins);
	}

	[Fact]
	public void JewelsProductWithoutAStoreSaysDeviceRequired()
	{
		PlayFirstGame();
		// With no price from a store, the first product shows ??? and tapping it explains that a
		// device is needed.
		Play("tap mainMenuToggle/Shop\nwait 2\ntap \"Cell 0: 0/prefab(Clone)/Purchase Button\"\nwait 1");
		Shows("???");
		Shows("Device required!");
		Shows("InApp purchases require a device");
	}

	// The billing stand-in answers unpaid; here the test alone plays a store that knows the prices
	// and answers a purchase as paid (the stand-in's failure answer is dropped).
	static void Store(string sdkEvent, params object[] args)
	{
		// Reads GoogleIABManager's non-public static event field named by sdkEvent and raises only
		// the handlers bound to ZomonIAP.Instance, so other subscribers stay quiet. The event must
		// already have a subscriber, or GetInvocationList is called on null.
		Delegate handlers = (Delegate)typeof(GoogleIABManager).GetField(sdkEvent, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
		foreach (Delegate handler in handlers.GetInvocationList().Where(h => h.Target == ZomonIAP.Instance))
			handler.DynamicInvoke(args);
	}

	static GooglePurchase Paid(string sku, string order)
	{
		// Only the ids and purchaseState 0 go into originalJson; the signature is built from the
		// order id, so each order gets its own.
		return new GooglePurchase { productId = sku, orderId = order, signature = "sig-" + order,
			originalJson = new JsonObject { ["productId"] = sku, ["orderId"] = order, ["purchaseState"] = 0 }.ToJsonString() };
	}

	[Fact]
	public void PaidStorePurchaseCreditsTheJewelsOncePerOrder()
	{
		PlayFirstGame();
		// The store first answers the inventory query with one SKU and no owned purchases, which
		// gives the shop a price to show.
		Store("queryInventorySucceededEvent", new List<GooglePurchase>(), new List<GoogleSkuInfo> {
			new GoogleSkuInfo { productId = "jewels_100", title = "100 Jewels (Zomon)", price = "0,99 EUR", priceAmountMicros = 990000, priceCurrencyCode = "EUR" } });
		Play("tap mainMenuToggle/Shop\nwait 2\ntap \"Cell 0: 0/prefab(Clone)/Purchase Button\"");
		// The answer queue is reached by reflection and cleared straight after the tap, with no
		// wait in between, so its queued answer never runs.
		Type answers = typeof(GoogleIAB).Assembly.GetType("GoogleIABAnswers");
		((IList)answers.GetField("pending", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(answers.GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))).Clear();
		Store("purchaseSucceededEvent", Paid("jewels_100", "GPA.1"));
		Play("wait 2");
		Shows("Thanks for your purchase!");
		// One paid order leaves the player at 200 jewels and VIP 1.
		Assert.Equal(200, Player.HardCoins);
		Assert.Equal(1, Player.VIP);

		// Reporting the same order id again as owned must not credit it twice; the client logs
		// that it was already processed.
		Store("queryInventorySucceededEvent", new List<GooglePurchase> { Paid("jewels_100", "GPA.1") }, new List<GoogleSkuInfo>());
		Play("wait 2");
		Assert.Equal(200, Player.HardCoins);
		Assert.Contains("already processed", output.ToString());
	}

	[Fact]
	public void ShopSellsBallsAndADieForJewels()
	{
		PlayFirstGame();
		int balls = Player.ItemCount(Item.Type.BALL_B);
		Play("tap mainMenuToggle/Shop\nwait 2\ncall shopScreen ShopScreen.SelectTab BALLS\nwait 1");
		Buy("Basic Balls");
		Shows("Exchange for 5 Jewels?");
		Play(Right);
		Shows("The purchase has been completed successfully.");
		Play(Right + "call shopScreen ShopScreen.SelectTab DICE\nwait 1");
		Buy("Great fire die");
		// As with the balls, one right press confirms the exchange and the next dismisses the
		// success popup.
		Play(Right + Right);
		Assert.Equal(balls + 5, Player.ItemCount(Item.Type.BALL_B));
		Assert.Equal(1, Player.DiceInventory["d1F"].count);
		Shows("45");
	}

	[Fact]
	public void AGoodiePricedInGoldIsBoughtWithGold()
	{
		UseSeed(seed => {
			// Columns 5 and 6 of the potion_pack row hold the price and currency that the screen
			// then shows as 500 Gold.
			JsonArray potions = seed["tables"]["goodies"]["rows"].AsArray().First(row => (string)row[0] == "potion_pack").AsArray();
			potions[5] = 500;
			potions[6] = "soft_coins";
		});
		PlayFirstGame();
		Play("tap mainMenuToggle/Shop\nwait 2\ncall shopScreen ShopScreen.SelectTab OTHERS\nwait 1");
		Shows("500 Gold");
		// A gold-priced cell's button path lacks the " Jewels" suffix that Cell appends, so it is
		// removed.
		Play("tap " + Cell("Potion pack").Replace(" Jewels", "") + "\nwait 1");
		Shows("Exchange for 500 Gold?");
		Play(Right);
		Shows("The purchase has been completed successfully.");
		Assert.Equal(4500, Player.SoftCoins);
	}

	[Fact]
	public void RunesTabSellsUltimateRunesSeveralAtOnceUntilTheJewelsRunOut()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Shop\nwait 2\ncall shopScreen ShopScreen.SelectTab RUNES\nwait 1");
		Shows("Draco++");
		Buy("Gemini++");
		// Slider value 1 leads to two runes at a total of 80 jewels, leaving 20.
		Play("call BuyMultiple/Slider Slider.set_value 1\nwait 1");
		Shows("80");
		Play(Right);
		Shows("The purchase has been completed successfully.");
		Assert.Equal(2, Player.RuneCount(3));
		Assert.Equal(20, Player.HardCoins);
		Play(Right);
		// The next rune needs 20 more jewels than the 20 left, so nothing is bought and its count
		// stays 0.
		Buy("Draco++");
		Shows("You need 20 more jewels! Do you want to buy them?");
		Assert.Equal(0, Player.RuneCount(6));
	}

	[Fact]
	public void MidasHandTurnsJewelsIntoGoldAndAgainAddsAHand()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Shop\nwait 2\ncall shopScreen ShopScreen.SelectTab OTHERS\nwait 1");
		// The second hand costs more than the first: 10 jewels, then 20 (90 down to 70). Gold is
		// checked only against lower bounds.
		Buy("Midas hand");
		Shows("Exchange for 10 Jewels?");
		Play(Right + "wait 2");
		Shows("Again: 2 hands");
		Assert.Equal(90, Player.HardCoins);
		int gold = Player.SoftCoins;
		Assert.True(gold >= 5800);
		Play(Right + "wait 3");
		Shows("Again: 3 hands");
		Assert.Equal(70, Player.HardCoins);
		Assert.True(Player.SoftCoins >= gold + 1600);
	}

	[Fact]
	public void LeagueAndColiseumShopsSellForTheirCoinsUntilTheyRunOut()
	{
		UseSeed(seed => {
			seed["new_account"]["pvp_coins"] = 300;
			seed["new_account"]["coliseum_coins"] = 150;
		});
		PlayFirstGame();
		// League coins pay 100 for the first cell. After both buys the label shows 50, and buying
		// cell 0 again is refused with the hint to play League.
		Play("tap mainMenuToggle/League\nwait 3\ncall Zomon Zomon.ShowPvpShop\nwait 2\ntap \"Cell 0: 0/prefab(Clone)/Purchase Button\"\nwait 1");
		Shows("Exchange for 100 League Coins?");
		Play(Right + Right + "tap \"Cell 1: 1/prefab(Clone)/Purchase Button\"\nwait 1\n" + Right + Right);
		Shows("50");
		Assert.Equal(3, Player.ItemCount(Item.Type.POTION_SM));
		Assert.Equal(1, Player.RuneCount(4));
		Play("tap \"Cell 0: 0/prefab(Clone)/Purchase Button\"\nwait 1");
		Shows("Play League to earn League coins");

		// The coliseum shop does not open here; its popup's left button takes the player to the
		// creatures screen.
		Play(Right + "call Zomon Zomon.ShowColiseumShop\nwait 2");
		Shows("Coliseum shop is being updated");
		Play(Left + "wait 1");
		Assert.Equal(Zomon.Screen.ZOMONS, Zomon.CurrentScreen);
	}

	[Fact]
	public void FullInventoryBlocksTheShopUntilItIsExtendedAndTheLargeTierIsSoldOut()
	{
		UseSeed(seed => {
			// A limit of 3 leaves the new player one creature over, which blocks the shop until
			// the inventory is extended.
			seed["new_account"]["max_zomons"] = 3;
			foreach (JsonNode row in seed["tables"]["game_variables"]["rows"].AsArray())
				if ((string)row[0] == "max_inventory_zomons")
					row[1] = 20;
		});
		PlayFirstGame();
		Play("tap mainMenuToggle/Shop\nwait 2");
		Shows("You have <color=\"red\">1</color> Zomons too many");
		Shows("Sold Out");
		// The second extension button is sold out and changes nothing; the first raises the limit
		// to 7 for 50 jewels.
		Play("tap InventoryFull/Layout/Buttons/2\nwait 1");
		Shows("Sold Out");
		Play("tap InventoryFull/Layout/Buttons/1\nwait 3");
		Assert.Equal(7, Player.MaxZomons);
		Assert.Equal(50, Player.HardCoins);
		Shows("jewels_100");
	}

	[Fact]
	public void LockedDiceSlotIsBoughtAndTheNextCostsMoreJewels()
	{
		PlayFirstGame();
		// The third dice slot of team 0 is locked; buying it costs 100 jewels, which is all the
		// player has.
		Play("tap mainMenuToggle/League\nwait 3\ncall pvpScreen PVPScreen.TeamDicePressed 0 2\nwait 1");
		Shows("100");
		Play(Right);
		Assert.Equal(3, Player.TeamDiceSlots);
		Assert.Equal(0, Player.HardCoins);
		// The dialog closes and the third slot takes a die.
		Assert.DoesNotContain(Commands.Screen(), line => line.StartsWith(Dialog + "BuyDiceSlot/"));
		// Pressing the now-open slot leads to the dice inventory instead of the buy dialog.
		Play("call pvpScreen PVPScreen.TeamDicePressed 0 2\nwait 2");
		Assert.Contains(Commands.Screen(), line => line.StartsWith("Zomon/diceInventoryScreen/"));
		// The fourth slot asks for 200 more jewels than the zero left.
		Play("call Zomon Zomon.Back\nwait 2\ncall pvpScreen PVPScreen.TeamDicePressed 0 3\nwait 1\n" + Right);
		Shows("You need 200 more jewels! Do you want to buy them?");
	}

	[Fact]
	public void NameChangeFromTheShopRefusesBadAndTakenNamesThenShowsTheNewName()
	{
		PlayFirstGame();
		Play("tap mainMenuToggle/Shop\nwait 2\ncall shopScreen ShopScreen.SelectTab OTHERS\nwait 1");
		Buy("Name change");
		Shows("Enter new name:");
		// Names are tried in turn: one too short, one already held by a seeded player, then a free
		// one.
		Play("type ChangeName/InputField ab\n" + Left);
		Shows("Name not valid");
		Play(Left + "type ChangeName/InputField Aria\n" + Left);
		Shows("Name in use");
		Play(Left + "type ChangeName/InputField Trainer Bo\n" + Left);
		Shows("The name is available!\\nYour name change is ready.");
		Play(Left + "wait 1");
		Shows("Welcome to Zomon, Trainer Bo!");
		Assert.Contains("Zomon/topBar/playerNameLabel: Trainer Bo", Commands.Screen());
		// The name change spends every jewel.
		Assert.Equal(0, Player.HardCoins);
	}
}
