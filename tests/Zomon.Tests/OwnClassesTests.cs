/*
 * Tests standalone helpers without a scene. The setup is an inactive GameManager with its
 * AssetManager disabled, plus a Builders object carrying the rewards, rune icon and creature icon
 * builders. Their static Update methods are then called on bare game objects. The rune and
 * creature tables are replaced with one entry each. Relative date strings, epoch conversion,
 * weighted random picks and the event rewards screen are covered too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The game's own helpers that were missing from the first commit: the icon and rewards builders,
/// relative dates, random picks and the event rewards screen.
/// </summary>
public class OwnClassesTests : IDisposable
{
	readonly RewardsListBuilder rewards;
	/// <summary>
	/// Restored in Dispose, since the constructor silences logging.
	/// </summary>
	readonly Action<LogType, string> previousSink = EngineHost.LogSink;

	public OwnClassesTests()
	{
		EngineHost.Reset();
		EngineHost.LogSink = (type, line) => { };
		// The boot scene's manager, with no bundle downloaded: zomon icons find no sprite
		GameObject manager = new GameObject("GameManager");
		manager.SetActive(false);
		// Disabled before activation so it never starts and no bundle is loaded; zomon icons
		// therefore find no sprite.
		manager.AddComponent<AssetManager>().enabled = false;
		// The Configuration added here keeps its default values; the manager is activated only
		// after it is assigned.
		manager.AddComponent<GameManager>().configuration = manager.AddComponent<Configuration>();
		manager.SetActive(true);
		GameObject builders = new GameObject("Builders");
		// Kept so tests can compare images against its sprite fields.
		rewards = builders.AddComponent<RewardsListBuilder>();
		builders.AddComponent<RuneIconBuilder>();
		builders.AddComponent<CreatureIconBuilder>();
		Rune.byId = new Dictionary<int, Rune> {
			{ 1, new Rune { id = 1, name = "Fire Rune", type = Rune.Type.FIRE, icon = "fire_1" } }
		};
		Creature.byId = new Dictionary<int, Creature> {
			{ 5, new Creature { id = 5, name = "Flamey", firstType = Creature.Type.FIRE } }
		};
	}

	public void Dispose()
	{
		EngineHost.Reset();
		EngineHost.LogSink = previousSink;
	}

	static string TextAt(Transform root, string path)
	{
		// Throws if the child or its Text is missing, which fails the test.
		return root.Find(path).GetComponent<Text>().text;
	}

	[Fact]
	public void PrizeIconShowsRuneWithCountOnlyWhenAsked()
	{
		GameObject icon = new GameObject("Icon");

		// "rune/1:3" names rune 1 with count 3. The last argument decides whether the count and
		// its frame are shown.
		PrizeIconBuilder.Update(icon, new Prize("rune/1:3"), true);
		Assert.Equal("Fire Rune", TextAt(icon.transform, "Label"));
		Assert.Equal("x3", TextAt(icon.transform, "Count"));
		Assert.True(icon.transform.Find("Count Frame").GetComponent<Image>().enabled);

		PrizeIconBuilder.Update(icon, new Prize("rune/1:3"), false);
		Assert.Equal(string.Empty, TextAt(icon.transform, "Count"));
		Assert.False(icon.transform.Find("Count Frame").GetComponent<Image>().enabled);
	}

	[Fact]
	public void EmptyRuneSlotHidesTheRune()
	{
		GameObject slot = new GameObject("Engrave Slot 1");
		// An instance of rune 1 enables the rune image. Passing null turns it off and clears the
		// label.
		RuneIconBuilder.UpdateEngraveSlot(slot, new RuneInstance { id = 9, runeId = 1 });
		Assert.True(slot.transform.Find("Rune").GetComponent<Image>().enabled);

		RuneIconBuilder.UpdateEngraveSlot(slot, null);
		Assert.False(slot.transform.Find("Rune").GetComponent<Image>().enabled);
		Assert.Equal(string.Empty, TextAt(slot.transform, "Label"));
	}

	[Fact]
	public void RewardsListShowsCoinsRunesAndZomonsInTheirColor()
	{
		Transform row = new GameObject("Rewards").transform;
		var prizes = new List<Prize> { new Prize("hard_coins/1500"), new Prize("rune/1:2"), new Prize("zomon/5") };

		// The colour argument is applied to the amount text.
		RewardsListBuilder.Update(row, prizes, Color.black);

		Assert.Equal(3, row.childCount);
		Transform coins = row.GetChild(0);
		// Coin amounts use the current culture's thousands separator, so the expected string is
		// formatted the same way.
		Assert.Equal(string.Format("{0:n0}", 1500), TextAt(coins, "Amount"));
		Assert.Equal(Color.black, coins.Find("Amount").GetComponent<Text>().color);
		Assert.Same(rewards.spriteHardCoins, coins.Find("Icon").GetComponent<Image>().sprite);
		Assert.Equal("x2", TextAt(row.GetChild(1), "Count"));
		Transform zomon = row.GetChild(2);
		Assert.Equal("Flamey", TextAt(zomon, "Amount"));
		// With no bundle the zomon has no sprite, so its icon object is inactive and its name is
		// shown as the amount.
		Assert.False(zomon.Find("Icon").gameObject.activeSelf);
	}

	[Fact]
	public void RewardsListOptionsShowZomonIconAndReplaceThePreviousRow()
	{
		// The zomon icon prefab marks each evolution gem with a child, as in the scene
		rewards.creaturePrefab.transform.Find("Enhance Gem 1/On");
		rewards.creaturePrefab.transform.Find("Enhance Gem 2/On");
		Transform row = new GameObject("Rewards").transform;
		// A first row lets the test check that the next Update replaces it rather than adding to
		// it.
		RewardsListBuilder.Update(row, new List<Prize> { new Prize("soft_coins/10") });
		// Destroy takes effect at the end of a frame, so a frame must pass before the child count
		// is read.
		EngineHost.Frame();

		// SHOW_ZOMON_ICON_X turns on the count child for "zomon/5:2", showing "x2".
		RewardsListBuilder.Update(row, new List<Prize> { new Prize("zomon/5:2") }, Color.white, RewardsListBuilder.Options.SHOW_ZOMON_ICON_X);
		EngineHost.Frame();

		Assert.Equal(1, row.childCount);
		Transform zomon = row.GetChild(0);
		Assert.True(zomon.Find("Count").gameObject.activeSelf);
		Assert.Equal("x2", TextAt(zomon, "Count/Count"));

		// A null prize list clears the row.
		RewardsListBuilder.Update(row, null);
		EngineHost.Frame();
		Assert.Equal(0, row.childCount);
	}

	[Fact]
	public void RelativeDatesCountDownToTheFutureAndBackToThePast()
	{
		DateTime now = DateTime.Now;
		// Future dates show the two largest units. The extra 30 seconds keep truncation from
		// dropping a unit while the test runs; for example, 2 days, 3 hours and 30 seconds reads
		// "2d 3h".
		Assert.Equal("2d 3h", now.AddDays(2).AddHours(3).AddSeconds(30).ToRelativeDateString());
		Assert.Equal("1h 0m", now.AddHours(1).AddSeconds(30).ToRelativeDateString());
		Assert.Equal("4m 10s", now.AddMinutes(4).AddSeconds(10.5).ToRelativeDateString());
		// Past dates under a minute read "just now". Older ones use the largest whole unit,
		// singular when it is one.
		Assert.Equal("just now", now.AddSeconds(-20).ToRelativeDateString());
		Assert.Equal("3 minutes ago", now.AddMinutes(-3).AddSeconds(-5).ToRelativeDateString());
		Assert.Equal("1 hour ago", now.AddHours(-1).AddMinutes(-5).ToRelativeDateString());
		Assert.Equal("2 days ago", now.AddDays(-2).AddHours(-1).ToRelativeDateString());
	}

	[Fact]
	public void EpochSecondsBecomeUtcDatesThatCountFromNow()
	{
		// 86400 seconds is one day after the epoch and comes back as a UTC DateTime.
		Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), 86400L.ToDateTimeFromEpoch());

		long inTwoHours = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2 * 3600 + 30;
		// The result counts from now whether it stays in UTC or is converted to local time.
		Assert.Equal("2h 0m", inTwoHours.ToDateTimeFromEpoch().ToRelativeDateString());
		Assert.Equal("2h 0m", inTwoHours.ToDateTimeFromEpoch().ToLocalTime().ToRelativeDateString());
	}

	[Fact]
	public void WeightedPickNeverChoosesAZeroWeight()
	{
		// a and c weigh 0. In 300 draws b and d are expected to appear, and a and c must never be
		// picked.
		var weights = new Dictionary<string, int> { { "a", 0 }, { "b", 3 }, { "c", 0 }, { "d", 1 } };
		var list = weights.Keys.ToList();
		var seen = new HashSet<string>();
		for (int i = 0; i < 300; i++)
			seen.Add(list.Random(s => weights[s]));
		Assert.Equal(new[] { "b", "d" }, seen.OrderBy(s => s));
	}

	[Fact]
	public void EventRewardsScreenListsRankRangesAndMarksThePlayers()
	{
		EventRankRewards.List = new List<EventRankRewards.Entry> {
			new EventRankRewards.Entry { firstPosition = 1, lastPosition = 1, hardCoins = 100 },
			new EventRankRewards.Entry { firstPosition = 2, lastPosition = 10, softCoins = 500, description = "Top ten" },
		};
		// Rank 4 falls in the second entry's range of 2 to 10, so that row gets "(you)" and its
		// Selected child is shown.
		Dungeon.Event = new EventInfo { rank = 4 };

		GameObject screen = new GameObject("Event Rewards");
		// Inactive while the component is added, so its rows are built only on activation, after
		// the tables above are in place.
		screen.SetActive(false);
		EventRewardsScreen rewardsScreen = screen.AddComponent<EventRewardsScreen>();
		screen.SetActive(true);

		Transform contents = rewardsScreen.contents;
		Assert.Equal(2, contents.childCount);
		Transform first = contents.GetChild(0), second = contents.GetChild(1);
		Assert.Contains("Rank 1", TextAt(first, "Container/Data/Text"));
		Assert.False(first.Find("Container/Selected").gameObject.activeSelf);
		Assert.Contains("Rank 2 - 10 (you)", TextAt(second, "Container/Data/Text"));
		Assert.Contains("Top ten", TextAt(second, "Container/Data/Text"));
		Assert.True(second.Find("Container/Selected").gameObject.activeSelf);
		Assert.Equal("500", TextAt(second.Find("Container/Data/Rewards Container/Rewards").GetChild(0), "Amount"));
	}
}
