/*
 * Drives the evolve screen of the loopback-served main scene. Each test puts creature instance 100
 * in the inventory and scripts the evolve_zomon answer through the inherited answer field. It then
 * triggers the screen's action and runs frames until the server row is applied. Finally it checks
 * both the logged request and the refreshed labels and buttons. The invite test uses the popup
 * instead and checks the body of send_ally_request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The evolve screen and the invite after a dungeon, in the example's main scene of LoopbackGame.
/// </summary>
public class EvolveScreenTests : LoopbackGame
{
	/// <summary>
	/// Server row for instance 100 after evolving: level falls to 1 of 20, evolution becomes 1 and
	/// no zomons are added. The tests wait for evolution to reach 1 as the sign that this row was
	/// applied.
	/// </summary>
	const string EvolvedRow = "{\"zomon_instances\": {\"fields\": [\"id\", \"zomon_id\", \"level\", \"level_limit\", \"evolution\", \"evolution_zomon_count\"]," +
		" \"rows\": [[100, 7, 1, 20, 1, 0]]}}";

	public EvolveScreenTests()
	{
		// Close the sign-in choice the game opens at start
		Zomon.Popup.Hide();
		EngineHost.RunFrames(30);

		Player.Inventory.Clear();
		Player.RuneInventory.Clear();
		// Replaces the whole creature table so only creature 7 exists. Its zomonsToEvolve of {2,
		// 3} gives the counts shown as "x/2" before the first evolution and "x/3" after it.
		Creature.byId = new Dictionary<int, Creature> {
			{ 7, new Creature { id = 7, name = "Flamey", firstType = Creature.Type.FIRE, model = "flamey", bundle = "zomons", zomonsToEvolve = new[] { 2, 3 } } }
		};
	}

	string Request(string name)
	{
		// Returns the first logged request for the endpoint, or null if none has arrived yet. The
		// trailing space stops one endpoint name from matching a longer one that starts with it.
		// The lock is needed because the listener thread appends.
		lock (requests) return requests.Find(r => r.StartsWith(name + " "));
	}

	// The screen shown for a creature at its level limit with the given zomons added
	EvolveScreen ShowEvolve(int added)
	{
		// Level equal to the level limit is the state where evolving opens up once enough zomons
		// are added. The screen gets the same object stored in the inventory, so server updates to
		// it show in both.
		CreatureInstance instance = new CreatureInstance { id = 100, zomonId = 7, level = 10, levelLimit = 10, evolutionZomonCount = added };
		Player.Inventory[100] = instance;
		EvolveScreen screen = Zomon.EvolveScreen;
		screen.CreatureInstance = instance;
		screen.gameObject.SetActive(true);
		return screen;
	}

	[Fact]
	public void EvolveSendsTheCreatureAndShowsItsNextEvolution()
	{
		answer = name => (200, name == "evolve_zomon" ? EvolvedRow : "{}");
		EvolveScreen screen = ShowEvolve(2);
		Assert.Equal("2/2", screen.zomonCountLabel.text);
		Assert.True(screen.evolveButton.interactable);
		Assert.False(screen.addButton.interactable);

		screen.Evolve();
		// The button turns off as soon as the request goes out, before any answer, so a second
		// send cannot start.
		Assert.False(screen.evolveButton.interactable);
		RunUntil(() => screen.CreatureInstance.evolution == 1);

		Assert.Contains("zomon_instance=100", Request("evolve_zomon"));
		Assert.Contains("perform_evolve", Request("evolve_zomon"));
		Assert.Equal(1, Player.Inventory[100].evolution);
		Assert.Equal("Evolution 1/2", screen.evolutionLabel.text);
		Assert.Equal("0/3", screen.zomonCountLabel.text);
		Assert.False(screen.evolveButton.interactable); // level 1 of 20: enhance first
		Assert.True(screen.addButton.interactable);
	}

	[Fact]
	public void FailedEvolveShowsAnErrorAndLetsThePlayerTryAgain()
	{
		answer = name => (200, name == "evolve_zomon" ? "{\"error\": \"not_enough_zomons\", \"error_description\": \"x\"}" : "{}");
		EvolveScreen screen = ShowEvolve(2);

		screen.Evolve();
		// The game asks for the inventory after the failed evolve. Waiting for that request plus
		// five frames gives the error popup time to appear.
		RunUntil(() => Request("get_inventory") != null);
		EngineHost.RunFrames(5);

		Assert.True(Zomon.Popup.IsVisibleOrPending());
		Assert.Equal(0, screen.CreatureInstance.evolution);
		Assert.True(screen.evolveButton.interactable);
	}

	[Fact]
	public void AddedZomonsCountTowardsTheEvolution()
	{
		answer = name => (200, name == "evolve_zomon"
			? "{\"zomon_instances\": {\"fields\": [\"id\", \"zomon_id\", \"level\", \"level_limit\", \"evolution_zomon_count\"], \"rows\": [[100, 7, 10, 10, 2]]}}"
			: "{}");
		EvolveScreen screen = ShowEvolve(0);
		Assert.False(screen.evolveButton.interactable);
		CreatureInstance sacrifice = new CreatureInstance { id = 101, zomonId = 7, level = 1 };
		Player.Inventory[101] = sacrifice;

		// Sending EvolveZomon directly with a list of sacrifices, not through the screen, adds
		// them to the request as used_zomon_instances.
		new EvolveZomon(screen.CreatureInstance, new List<CreatureInstance> { sacrifice }).Send();
		RunUntil(() => screen.CreatureInstance.evolutionZomonCount == 2);

		Assert.Contains("used_zomon_instances=101", Request("evolve_zomon"));
		// The sacrificed instance leaves the local inventory once the answer arrives.
		Assert.False(Player.Inventory.ContainsKey(101));
		Assert.Equal("2/2", screen.zomonCountLabel.text);
		Assert.True(screen.evolveButton.interactable);
	}

	[Fact]
	public void PremiumEvolveAsksToSpendJewelsThenSendsIt()
	{
		answer = name => (200, name == "evolve_zomon" ? EvolvedRow : "{}");
		EvolveScreen screen = ShowEvolve(0);
		// A price of 30 against 50 jewels lets the premium path reach its confirmation popup,
		// which the left button accepts.
		screen.CreatureInstance.nextEvolutionPrice = 30;
		Player.HardCoins = 50;

		screen.PremiumEvolve();
		EngineHost.RunFrames(5);
		Zomon.Popup.LeftButtonPressed();
		RunUntil(() => screen.CreatureInstance.evolution == 1);

		Assert.Contains("premium_evolve=", Request("evolve_zomon"));
		Assert.DoesNotContain("used_zomon_instances", Request("evolve_zomon"));
	}

	[Fact]
	public void InviteAfterDungeonSendsAnAllyRequestToTheHelper()
	{
		User helper = new User { userId = 55, userName = "Helper", playerType = User.Type.FRIEND };
		Zomon.Popup.ShowInviteAfterDungeon(helper);
		EngineHost.RunFrames(5);

		// The right button accepts the invite; the helper's userId 55 must reach the request body.
		Zomon.Popup.RightButtonPressed();
		RunUntil(() => Request("send_ally_request") != null);

		Assert.Contains("user=55", Request("send_ally_request"));
	}
}
