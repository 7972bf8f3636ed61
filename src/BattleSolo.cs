/*
 * Requests a dungeon battle against the creature on a board block. It first checks the block
 * against the current board and the boss flags, then encodes any claimed prizes. The main
 * constructor stores itself as lastBattle. The recharge constructor copies its block, flags, enemy
 * index and parameter dictionary, so it must follow a main request. On success the enemy is marked
 * as started on the board, the common data is parsed, and Dungeon.Info records the block and boss
 * flags before the dungeon battle begins.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

public class BattleSolo : BattleMessage {
  private DungeonBoard.Block block;
  private bool isBoss;
  private bool isSemiBoss;
  private int enemyIndex;
  
  public BattleSolo (DungeonBoard.Block block, Creature creature, bool isBoss = false, IEnumerable<Prize> prizes = null) { 
    this.block = block;
    this.isBoss = isBoss;
    this.isSemiBoss = false;
    
    Board board = Dungeon.Boards [Dungeon.Info.currentBoard];
    
    // Check status and reserve spot
    enemyIndex = block.creatureIndex;
    // An out-of-range index returns before name, parameters and lastBattle are set.
    if (enemyIndex >= board.Creatures.Count || enemyIndex < 0) {
      Debug.LogError ("Attempt to battle a creature that is not in the current board (board " + Dungeon.Info.currentBoard + ")");
      return;
    }
    // A mismatch is only logged; the request goes on with the flag as passed in.
    if (isBoss != (block.creatureIndex == Dungeon.Boards [Dungeon.Info.currentBoard].bossZomonIndex)) {
      Debug.LogError ("Unexpected battle boss status (" + isBoss + "), asking for creature index " + enemyIndex + ", boss is " + Dungeon.Boards [Dungeon.Info.currentBoard].bossZomonIndex);
    }
    // Boss fights always send a claim list, empty if none was given, while common fights never
    // send one.
    if (isBoss && prizes == null) { 
      Debug.LogError ("Attempt to battle the dungeon boss without sending a prize claim list");
      prizes = new List<Prize> ();
    } else if (!isBoss && prizes != null) {
      Debug.LogError ("Attempt send a prize list to a common fight. Creature has id " + creature.id + ", boss should be " + Dungeon.Info.bossZomonId);
      prizes = null;
    }
    
    // Check wether it's a sub-boss
    if (creature.id == Dungeon.Info.semiBossZomonId) { 
      Debug.Log ("Fighting Dungeon sub-boss " + creature.name);
      this.isBoss = true;
      isSemiBoss = true;
    }
    
    // Build request message
    name = "battle_solo";
    parameters["dungeon"] = Dungeon.Info.dungeonId;
    parameters["board_number"] = Dungeon.Info.currentBoard;
    parameters["enemy_number"] = enemyIndex;
    parameters["level"] = Dungeon.Info.level;
    blockGUI = true;
    
    if (prizes != null) {
      // Prizes are grouped by their string form and sent as name:count pairs joined by commas. For
      // example, prizes rendering as A, B, A give "A:2,B:1", with pair order following the
      // dictionary's enumeration.
      List<string> serres = new List<Prize> (prizes).ConvertAll<string> (prop => prop.ToString ());
      
      // Collect in groups of the same name
      Dictionary<string, int> repeated = new Dictionary<string, int> ();
      foreach (string str in serres) {
        if (repeated.ContainsKey (str)) {
          repeated [str]++;
        } else {
          repeated [str] = 1;
        }
      }
      
      // Convert to the proper notation
      List<string> converted = new List<string> ();
      foreach (KeyValuePair<string, int> pair in repeated) {
        converted.Add (pair.Key + ":" + pair.Value);
      }
      
      parameters["claimed_items"] = string.Join (",", converted.ToArray ());
    }
  
    lastBattle = this;
  }
  
	public BattleSolo (bool rechargeHealth) {
    name = lastBattle.name;
    block = lastBattle.block;
    isBoss = lastBattle.isBoss;
    isSemiBoss = lastBattle.isSemiBoss;
    enemyIndex = lastBattle.enemyIndex;
    // This reuses the previous request's dictionary itself, so the changes below apply to that
    // shared instance.
    parameters = lastBattle.parameters;
    
    parameters["recharge_health"] = rechargeHealth;
    
    if (rechargeHealth) {
      // With a recharge, enemy_number and claimed_items are sent as null. The copied enemyIndex is
      // still used by Success to mark the board entry.
      parameters["enemy_number"] = null;
      parameters["claimed_items"] = null;
      Zomon.BattleScene.restartingBattle = true;
    }
  }
  
  new static BattleSolo lastBattle = null;
  
  // Logic
  private void ProcessBattleStatus (Dictionary<string,object> results) {
    if (!results.ContainsKey ("player_team")) {
      Debug.LogError ("Invalid battle: player team not received");
      Zomon.Instance.ConnectionError ("Internal error starting the battle");
      return;
    }
    if (!results.ContainsKey ("enemy_team")) {
      Debug.LogError ("Invalid battle: enemy team not received");
      Zomon.Instance.ConnectionError ("Internal error starting the battle");
      return;
    }
  }

  protected override void Success (Dictionary<string, object> results, WWW query) {
    Board board = Dungeon.Boards [Dungeon.Info.currentBoard];
    // Marked before the response is checked, so even a response that fails the check leaves the
    // enemy flagged as started.
    board.enemyBattleStarted [enemyIndex] = true;
   
    if (!CheckRequiredParameters (results)) return;
    ParseCommonBattleData (results);
    
    Dungeon.Info.battleBlock = block;
    Dungeon.Info.battleIsBoss = isBoss;
    Dungeon.Info.battleIsSemiBoss = isSemiBoss;
    Dungeon.Info.battlePrize = null;
    
    Dungeon.Info.battleType = DungeonInfo.BattleType.SOLO;

    CheckPlayerWinConditions (results);
    
    Zomon.Instance.DungeonBattleStarted ();
  }
}
