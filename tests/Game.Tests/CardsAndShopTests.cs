/*
 * Drives the game through command scripts run by GameRun.Play, covering card upgrades, swapping a
 * collection card into the deck, and the shop's card, chest and gold offers. Every test starts a
 * fresh GameRun and plays commands such as until, click, wait, type and screen. It then checks
 * three things: the screen dumps picked with Screen, the request lines marked with an arrow in the
 * output, and the saved player JSON read through Player. The expected numbers follow from a start
 * of 500 gold and 100 gems: one card bought at 50 leaves 450, and gold pack 1 at 10 gems leaves
 * 90.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using static GameRun;

public class CardsAndShopTests
{
	// The shop's tiles in the order they are made: cards 1-3 (2 is the rare Fireball, the only rare card at level 1),
	// chests 4-6, gems 7-8, gold 9-11. The deck is Slingshot, Shuriken, Heal, Fireball (Fireball is the 4th deck card).
	const string Start = "until ShopOffer(Clone) 60", FireballOffer = "click ShopOffer(Clone)#2", Buy = "click BuyCard/buyButton",
		Fireball = "click DeckCardsGrid/Card(Clone)#4", Upgrade = "click CardInfo/upgradeButton";

	/// <summary>
	/// Builds a script that waits for the shop, opens the Fireball offer once and presses Buy count
	/// times with a wait after each, then closes the buy window and appends then. The price rises
	/// 50 gold per copy, so count 3 spends 50 + 100 + 150 = 300 gold and count 4 spends all 500;
	/// count 0 only opens and closes the offer.
	/// </summary>
	static string[] BuyFireballs(int count, params string[] then)
	{
		var commands = new System.Collections.Generic.List<string> { Start, FireballOffer };
		for (int i = 0; i < count; i++)
			commands.AddRange(new[] { Buy, "wait 1" });
		commands.Add("click BuyCard/closeButton");
		commands.AddRange(then);
		return commands.ToArray();
	}

	// Cards

	[Fact]
	public void UpgradingACardRaisesItsLevelSpendsGoldAndGivesExperience()
	{
		using (var run = new GameRun())
		{
			// 3 more Fireballs (50 + 100 + 150 gold) make the 4 the upgrade to level 2 needs; it costs 40 gold and gives 10 exp.
			string output = run.Play(BuyFireballs(3, Fireball, "wait 1", "screen", Upgrade, "until CardUpgrade 10", "wait 2", "click CardUpgrade", "wait 1", "screen"));

			Assert.Contains("cardName \"Fireball\"", Screen(output, 1));
			Assert.Contains("progress \"4/4\"", Screen(output, 1));
			Assert.Contains("upgradePriceText \"40\"", Screen(output, 1));
			Assert.Contains("→ player/upgrade_card", output);
			// Gold is 500 less 300 for the copies and 40 for the upgrade, which is 160; the 10
			// experience shows against 50 in ScoreText.
			string after = Screen(output, 2);
			Assert.Contains("Gold\n      text \"160\"", after);
			Assert.Contains("ScoreText \"10/50\"", after);
			Assert.Contains("You got 10 experience", after);
			Assert.Contains("cardLevel \"Lv.2\"", after);
			// Fireball is key "1" in Cards, and Money key "1" is gold, which the 160 above
			// matches.
			Assert.Equal(2, (int)run.Player()["Cards"]["1"]["Level"]);
			Assert.Equal(160, (int)run.Player()["Money"]["1"]);
		}
	}

	[Fact]
	public void WithTooFewCopiesTheUpgradeIsRefusedOnTheDevice()
	{
		using (var run = new GameRun())
		{
			// Only the starting Fireball copy is owned, so the upgrade is refused without any
			// request and the level stays 1.
			string output = run.Play(Start, Fireball, Upgrade, "wait 1", "screen");

			Assert.Contains("You need 4 cards", Screen(output, 1));
			Assert.DoesNotContain("→ player/upgrade_card", output);
			Assert.Equal(1, (int)run.Player()["Cards"]["1"]["Level"]);
		}
	}

	[Fact]
	public void ACardFromTheCollectionReplacesTheDeckCardTappedNext()
	{
		using (var run = new GameRun())
		{
			// The developer console gives the player a fifth card (Throwing knives), which the next start shows in the collection.
			run.Play(Start, "key BackQuote", "wait 1", "type commandLine cheats_givecards 5,1", "wait 2");
			// The second Play works on the player the first one saved, so the card given through
			// the console shows in EpicCardsGrid. Using it and then tapping deck slot 1 puts card
			// 5 first, while cards 3, 13 and 1 keep their places.
			string output = run.Play(Start, "click EpicCardsGrid/Card(Clone)", "wait 1", "screen", "click CardInfo/useButton", "wait 1",
				"click DeckCardsGrid/Card(Clone)#1", "wait 2", "screen");

			Assert.Contains("cardName \"Throwing knives\"", Screen(output, 1));
			Assert.Contains("useButton [button]", Screen(output, 1));
			Assert.Contains("→ player/build_deck", output);
			Assert.Equal(new[] { 5, 3, 13, 1 }, run.Player()["Deck"].ToObject<int[]>());
			Assert.DoesNotContain("CardInfo", Screen(output, 2));
			Assert.Contains("DeckCardsGrid\n          Card(Clone) [button]\n            cardLevel \"Lv.1\"\n            progress \"1/6\"", Screen(output, 2));
			// The inDeck marker on the collection card appears only after the swap, so screen 1
			// must lack it and screen 2 must show it.
			Assert.DoesNotContain("EpicCardsGrid\n          Card(Clone) [button]\n            inDeck", Screen(output, 1));
			Assert.Contains("EpicCardsGrid\n          Card(Clone) [button]\n            inDeck \"In deck\"", Screen(output, 2));
			Assert.Contains("CommonCardsGrid\n          Card(Clone) [button]\n            cardLevel", Screen(output, 2));
		}
	}

	[Fact]
	public void WithTooLittleGoldTheUpgradeOffersGemsForTheMissingGoldAndThenUpgrades()
	{
		using (var run = new GameRun())
		{
			// 4 Fireballs cost 50 + 100 + 150 + 200 = all 500 gold; the upgrade's 40 gold cost 4 gems (gold pack 1: 100 for 10).
			string output = run.Play(BuyFireballs(4, Fireball, Upgrade, "wait 1", "screen", "click Exchange/exhangeButton", "until CardUpgrade 10", "wait 2",
				"click CardUpgrade", "wait 1", "screen"));

			// The missing 40 gold is offered for 4 gems. After the exchange and the upgrade, 100 -
			// 4 = 96 gems remain and gold is back at 0, since the exchanged 40 is spent at once.
			Assert.Contains("Not enough gold. Buy 40 gold for gems?", Screen(output, 1));
			Assert.Contains("exchangeAmount\n          priceText \"4\"", Screen(output, 1));
			Assert.Contains("→ player/exchange", output);
			Assert.Contains("→ player/upgrade_card", output);
			Assert.Contains("Gems\n      text \"96\"", Screen(output, 2));
			Assert.Contains("Gold\n      text \"0\"", Screen(output, 2));
			Assert.Equal(2, (int)run.Player()["Cards"]["1"]["Level"]);
			Assert.Equal(96, (int)run.Player()["Money"]["2"]);
		}
	}

	[Fact]
	public void WithTooFewGemsForTheExchangeTheShopIsShownInstead()
	{
		using (var run = new GameRun())
		{
			// Four copies reach the 4/4 needed and spend all the gold; then gems are cut to 3, one
			// short of the 4 that the 40-gold exchange costs.
			run.Play(BuyFireballs(4));
			run.ChangePlayer(p => p["Money"]["2"] = 3);
			string output = run.Play(Start, Fireball, Upgrade, "wait 1", "screen", "click Exchange/exhangeButton", "wait 1", "screen");

			// Pressing the exchange with 3 gems sends no exchange request, screen 2 has neither
			// the exchange nor the card window, and the level stays 1.
			Assert.Contains("Exchange", Screen(output, 1));
			Assert.DoesNotContain("→ player/exchange", output);
			Assert.DoesNotContain("Exchange", Screen(output, 2));
			Assert.DoesNotContain("CardInfo", Screen(output, 2));
			Assert.Equal(1, (int)run.Player()["Cards"]["1"]["Level"]);
		}
	}

	// Shop

	[Fact]
	public void BuyingACardAddsACopyAndTakesItsPriceInGold()
	{
		using (var run = new GameRun())
		{
			// From 500 gold, one Fireball at 50 leaves 450. The next copy is priced 100, the stock
			// drops from 5 to 4, and the owned Amount goes from 1 to 2.
			string output = run.Play(Start, FireballOffer, "wait 1", "screen", Buy, "wait 2", "screen");

			Assert.Contains("price \"50\"", Screen(output, 1));
			Assert.Contains("There are 5 left", Screen(output, 1));
			Assert.Contains("→ shop/buy_card", output);
			string after = Screen(output, 2);
			Assert.Contains("You got Fireball", after);
			Assert.Contains("There are 4 left", after);
			Assert.Contains("price \"100\"", after);
			Assert.Contains("Gold\n      text \"450\"", after);
			Assert.Equal(2, (int)run.Player()["Cards"]["1"]["Amount"]);
		}
	}

	[Fact]
	public void WithTooLittleGoldACardOffersGemsForTheMissingGold()
	{
		using (var run = new GameRun())
		{
			// After 4 Fireballs the gold is spent; the 5th costs 250 gold, 25 gems.
			string output = run.Play(BuyFireballs(4, FireballOffer, "wait 1", Buy, "wait 1", "screen", "click Exchange/exhangeButton", "wait 2", "screen"));

			// The 250 gold is paid in gems at 10 gold per gem, 25 gems, leaving 100 - 25 = 75. The
			// starting copy plus five bought make Amount 6, and gold stays 0.
			Assert.Contains("Not enough gold. Buy 250 gold for gems?", Screen(output, 1));
			Assert.Contains("→ player/exchange", output);
			Assert.Contains("Gems\n      text \"75\"", Screen(output, 2));
			Assert.Equal(6, (int)run.Player()["Cards"]["1"]["Amount"]);
			Assert.Equal(0, (int)run.Player()["Money"]["1"]);
		}
	}

	[Fact]
	public void BuyingAChestOpensItAndShowsWhatItGave()
	{
		using (var run = new GameRun())
		{
			// The wooden chest costs 20 gems and gives 3 copies of a common card and 20 gold.
			string output = run.Play(Start, "click ShopOffer(Clone)#4", "wait 1", "screen", "click BuyChest/buyButton", "until tapToContinue 15", "screen",
				"click OpenChest", "click OpenChest", "click OpenChest", "click OpenChest", "wait 1", "screen");

			// After the four taps on OpenChest the chest view is gone; gems fall from 100 to 80
			// for the chest, and gold rises from 500 to 520.
			Assert.Contains("Buy Wooden chest?", Screen(output, 1));
			Assert.Contains("→ shop/buy_chest", output);
			Assert.Contains("ChestCards(Clone)", Screen(output, 2));
			Assert.Contains("cardAmountRecieved \"x1\"", Screen(output, 2));
			Assert.Contains("cardProgressValue \"500\"\n                cardAmountRecieved \"+1\"", Screen(output, 2));
			Assert.DoesNotContain("OpenChest", Screen(output, 3));
			Assert.Contains("Gems\n      text \"80\"", Screen(output, 3));
			Assert.Contains("Gold\n      text \"520\"", Screen(output, 3));
			Assert.Equal(520, (int)run.Player()["Money"]["1"]);
		}
	}

	[Fact]
	public void BuyingGoldTakesGemsAndAddsThePacksGold()
	{
		using (var run = new GameRun())
		{
			// Tile 9 is the first gold tile, gold pack 1: it takes 10 of the 100 gems and adds 100
			// to the starting 500 gold.
			string output = run.Play(Start, "click ShopOffer(Clone)#9", "wait 1", "screen", "click BuyGold/buyButton", "wait 2", "screen");

			Assert.Contains("Buy Gold pack 1?", Screen(output, 1));
			Assert.Contains("Get 100 gold", Screen(output, 1));
			Assert.Contains("→ shop/buy_gold", output);
			Assert.Contains("You got 100 gold", Screen(output, 2));
			Assert.Contains("Gems\n      text \"90\"", Screen(output, 2));
			Assert.Contains("Gold\n      text \"600\"", Screen(output, 2));
			Assert.Equal(600, (int)run.Player()["Money"]["1"]);
		}
	}

	[Theory]
	[InlineData("click ShopOffer(Clone)#6", "click BuyChest/buyButton", "shop/buy_chest")]
	[InlineData("click ShopOffer(Clone)#11", "click BuyGold/buyButton", "shop/buy_gold")]
	public void WithTooFewGemsAChestOrGoldIsNotBoughtAndTheShopIsShown(string offer, string buy, string request)
	{
		using (var run = new GameRun())
		{
			// Gold pack 3 spends all 100 gems first.
			string output = run.Play(Start, "click ShopOffer(Clone)#11", "click BuyGold/buyButton", "wait 2", offer, "wait 1", buy, "wait 1", "screen");

			// With gems at 0, neither buy window may still be open after the buy tap.
			Assert.DoesNotContain("BuyChest", Screen(output, 1));
			Assert.DoesNotContain("BuyGold", Screen(output, 1));
			// Counts request markers by splitting the output on them. The gold case expects
			// exactly the one buy_gold that spent the gems, so the refused purchase sent none; the
			// chest case expects no buy_chest at all.
			Assert.Equal(request == "shop/buy_gold" ? 1 : 0, output.Split("→ " + request).Length - 1);
			Assert.Equal(0, (int)run.Player()["Money"]["2"]);
		}
	}
}
