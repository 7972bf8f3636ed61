/*
 * Fetches the dungeon list state and merges it into the Dungeon objects already loaded, found by
 * id, rather than replacing them. Success applies its steps in a fixed order: event expiration,
 * friend placements and a fallen corpse marker, per-dungeon player scores, background map icons,
 * the map scroll lock and the current event. It then notifies the game and finally runs the
 * optional callback. Friend data arrives as parallel arrays that are read together by index.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GetDungeons : Message
{
    private bool updateMapScrollPosition;
    private Action callback;

    public GetDungeons(bool updateMapScrollPosition = true, Action callback = null, bool background = false) {
		// In background mode the scroll position stays locked whatever updateMapScrollPosition
		// says; background has no other effect in this class.
		this.updateMapScrollPosition = updateMapScrollPosition && !background;
        this.callback = callback;

		name = "get_dungeons";

        // Asks the server to include map icons, which are read later from background_map_icons.
        parameters["map_icons"] = "1";
	}

    /// <summary>
    /// Resets every dungeon's friend id and name, but leaves friendIsACorpse and friendZomonId as
    /// they were.
    /// </summary>
    private void ClearDungeonFriends()
    {
        foreach (Dungeon d in Dungeon.List)
        {
            d.friendId = 0;
            d.friendName = null;
        }
    }

	protected override void Success(Dictionary<string, object> results, WWW query) {
        // Create lookup object
        Dictionary<int, Dungeon> dungeonById = Dungeon.GetDictionaryById();

        if (results.ContainsKey("event_expires_in"))
        {
            // The value arrives as a boxed long count of seconds from now; e.g. 3600 sets the
            // expiration one hour ahead of the local clock.
            Dungeon.EventExpiration = DateTime.Now.AddSeconds((int)((long)results["event_expires_in"]));
        }
        else
        {
            Dungeon.EventExpiration = new DateTime(); // Invalid: event expired
        }
        
        if (results.ContainsKey("friends")) // We wont have new friend information (this case is just to avoid cleaning the friends when they are not there)
        {
            // Clear dungeon friends to allow always reset them if not found
            ClearDungeonFriends();
            List<object> friends = results["friends"] as List<object>;
            // If either array is missing, every dungeon is left with no friend, because the clear
            // above has already run.
            if ((!results.ContainsKey("friend_dungeons")) || (!results.ContainsKey("friend_names")))
            {
                Debug.LogError("Invalid message received: friend arrays are missing");
            }
            else if (friends.Count > 0)
            {
                List<object> friendDungeons = null;
                if (results.ContainsKey("friend_dungeons"))
                {
                    friendDungeons = results["friend_dungeons"] as List<object>;
                }
				List<object> friendNames = null;
                if (results.ContainsKey("friend_names"))
                {
                    friendNames = results["friend_names"] as List<object>;
                }
                List<object> friendZomonIds = null;
                if (results.ContainsKey("friend_zomon_ids"))
                {
					friendZomonIds = results["friend_zomon_ids"] as List<object>;
                }
				// All four arrays must match the friends count. For example, three friends need
				// three dungeon ids, three names and three creature ids; otherwise no friend is
				// assigned at all.
				if (friendDungeons == null || friendDungeons.Count != friends.Count || friendNames == null || friendNames.Count != friends.Count || friendZomonIds == null || friendZomonIds.Count != friends.Count)
				{
					Debug.LogError("Invalid message received: friend array sizes do not match");
				}
				else
				{
					for (int i = 0; i < friends.Count; i++)
					{
						Dungeon dungeon;
						// JSON numbers arrive as boxed longs, so they are unboxed to long before
						// being narrowed to int. A friend whose dungeon is not in the lookup is
						// logged and skipped.
						if (dungeonById.TryGetValue((int)((long)friendDungeons[i]), out dungeon))
						{
                            dungeon.friendId = (int)((long)friends[i]);
							dungeon.friendName = friendNames[i] as string;
                            dungeon.friendIsACorpse = false;
							dungeon.friendZomonId = (int)((long)friendZomonIds[i]);
							// An unknown creature id is only logged; the friend stays assigned to
							// the dungeon.
							if (!Creature.byId.ContainsKey(dungeon.friendZomonId))
							{
								Debug.LogError("Invalid Zomon Id " + dungeon.friendZomonId + " in friend at dungeon " + dungeon.id + " " + dungeon.name);
							}
						}
						else
						{
                            Debug.LogError("Friend " + friendNames[i] + " is in an unknown dungeon with code " + friendDungeons[i].ToString());
						}
			        }
				}
			}

            // Corpse marking runs only when friend data was present, and after the friends are
            // assigned, so it matches against the new friend ids.
            if (results.ContainsKey("fallen_corpse"))
            {
                int fallenCorpseId = 0;
                // The value is parsed from its text form, and an unparseable value is ignored
                // without a log. Every dungeon whose friend has that id is marked, so one id can
                // mark several dungeons.
                if (Int32.TryParse(results["fallen_corpse"].ToString(), out fallenCorpseId)) {
                    bool foundFallenCorpseAsFriend = false;
                    foreach(Dungeon d in dungeonById.Values) 
                    {
                        if (d.friendId == fallenCorpseId)
                        {
                            d.friendIsACorpse = true;
                            foundFallenCorpseAsFriend = true;
                        }
                    }
                    if (!foundFallenCorpseAsFriend)
                    {
                        Debug.LogError("Fallen corpse " + results["fallen_corpse"].ToString() + " is not a friend on any dungeon!");
                    }
                }
            }
		}

		// The response must contain dungeons, because the indexer is used; a value that is not a
		// dictionary skips the score update.
		Dictionary<string, object> playerDungeons = results["dungeons"] as Dictionary<string, object>;
        if (playerDungeons != null)
		{
		    foreach (string key in playerDungeons.Keys)
		    {
			    // Keys are dungeon ids in string form, and Int32.Parse throws on a non-numeric
			    // key. Dungeons absent from this map keep their previous score.
			    int dungeonId = Int32.Parse(key);
                Dungeon dungeon;
                if (dungeonById.TryGetValue(dungeonId, out dungeon))
                {
				    dungeon.playerScore = (int)((long)playerDungeons[key]);
                }
                else
                {
                    Debug.LogError("Dungeon " + dungeonId + " not found");
                }
			}
        }

        if (results.ContainsKey("background_map_icons"))
        {
            List<object> mapIcons = results["background_map_icons"] as List<object>;
            Zomon.Instance.backgroundMapRoot.GetComponent<Map>().mapIcons = BuildObjects<MapIcon>(mapIcons);
            if (Zomon.Instance.mapModeSpecials)
            {
                Zomon.Instance.backgroundMapRoot.GetComponent<Map>().CreateMapIconContent();
            }
        }
        else
        {
            // Without icons the map gets an empty list, so icons from an earlier response are
            // dropped. Icon content is built only in special map mode.
            Zomon.Instance.backgroundMapRoot.GetComponent<Map>().mapIcons = new List<MapIcon>();
        }

		// The map scroll stays locked unless this request was allowed to move it; see the
		// constructor.
		if (updateMapScrollPosition) {
            Debug.Log("Unlocking map scroll position");
			Map.lockCurrentScrollPosition = false;
		}

        // The event is replaced on every response and cleared to null when absent.
        if (results.ContainsKey("event"))
        {
            Dungeon.Event = BuildObject<EventInfo>(results["event"] as Dictionary<string, object>);
        }
        else
        {
            Dungeon.Event = null;
        }

		// The game is notified before the callback runs, so the callback sees the updated dungeon
		// state.
		Zomon.Instance.DungeonDataReceived();

        if (callback != null)
        {
            callback();
        }
	}
}
