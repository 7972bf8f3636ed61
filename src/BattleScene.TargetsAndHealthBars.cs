/*
 * Handles target selection, health and skill bar display, per-frame evasion and death, revival and
 * capture animations, and lookups from SourceZomon values to figures, stats and creatures for the
 * battle scene. Targeting shares targetEnemy with the attack wave arrays creatureTarget and
 * creatureAttackPosition, which SelectTarget rewrites mid-attack. The Animate methods are
 * single-frame steps meant to be called repeatedly: they mutate the record passed in and report
 * completion through their return value. Team stats are read from and written back to Dungeon.Info
 * through the GetFigureStats and SetFigureStats slot mapping, where index 0 is the leader, 1 to 3
 * are minions and 4 is the player helper.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class BattleScene : MonoBehaviour
{
/// <summary>
/// Turns a source into an enemy figure slot. Player sources and NONE clear the target. Selecting
/// the enemy that is already targeted toggles it off. The crosshair follows the selection.
/// </summary>
private void SelectTarget(SourceZomon source)
{
var figureIndex = SourceZomonIndexer.FigureIndex(source);

if (SourceZomonIndexer.IsPlayer(source))
{
Debug.LogError("Invalid zomon " + source + " to select as a player target");
figureIndex = -1;
}

if (source == SourceZomon.NONE)
{
figureIndex = -1;
}

// Deselect previous target, if any
if (targetEnemy != -1)
{
enemyFigures[targetEnemy].transform.Find("Canvas/Crosshair").gameObject.SetActive(false);
if (figureIndex == targetEnemy)
{
figureIndex = -1;
}
}

targetEnemy = figureIndex;

if (targetEnemy != -1)
{
enemyFigures[targetEnemy].transform.Find("Canvas/Crosshair").gameObject.SetActive(true);
}

// Allow redirect of attacks of player figures already pointing
if (state == State.PLAYER_ATTACKS && targetEnemy != -1)
{
for (var i = 0; i < 5; i++)
{
// Only attackers still waiting, or early enough in their animation (before
// LAST_FRAME_FOR_TARGET_CHANGE), are redirected.
if ((creatureState[i] == CreatureState.WAITING) ||
(creatureState[i] == CreatureState.ANIMATION && creatureFrameCount[i] < LAST_FRAME_FOR_TARGET_CHANGE))
{
// GetTargetPosition writes creatureTarget[i] again through its out parameter. With the new target
// alive, it returns targetEnemy along with that enemy's position.
creatureTarget[i] = targetEnemy;
creatureAttackPosition[i] = GetTargetPosition(true, i, out creatureTarget[i]);
}
}
}
}

/// <summary>
/// Picks the enemy figure nearest to a screen position. Missing figures are skipped, and so are
/// dead ones unless a revival is pending. The strict comparison keeps the first-found figure on
/// ties. Finding none clears the target through NONE.
/// </summary>
private void SelectClosestTarget(Vector2 position)
{
// No target on boss fight
if (Dungeon.Info.battleIsBoss) return;

var found = false;
var bestIndex = -1;
var bestDistance = 0.0f;

var enemyTeamStats = Dungeon.Info.enemyTeam.Creatures;

for (var i = 0; i < 5; i++)
{
if (enemyFigures[i] == null) continue;
if (enemyTeamStats[i] == null) continue;
if (enemyTeamStats[i].currentHealth == 0 &&
!IsFigurePendingARevival(false, i)) continue;

var screenPosition = (Vector2) mainCamera.WorldToScreenPoint(enemyFigures[i].transform.position);
var distance = (position - screenPosition).magnitude;

if (!found || bestDistance > distance)
{
found = true;
bestIndex = i;
bestDistance = distance;
}
}

// Adding 5 turns the enemy figure slot into the SourceZomon value that SelectTarget maps back to
// the same slot.
SelectTarget(bestIndex == -1 ? SourceZomon.NONE : (SourceZomon) (bestIndex + 5));
}

/// <summary>
/// Enemy figures use the server's target list, and -1 yields Vector3.zero. Player figures keep the
/// selected enemy while it is alive or awaiting revival. Otherwise they take the best living
/// candidate. Candidates exclude pending revivals. With none left, index is -1 and the position is
/// zero.
/// </summary>
private Vector3 GetTargetPosition(bool player, int figureIndex, out int index)
{
// Shortcut for enemy vs player scenarios
if (!player)
{
index = Dungeon.Info.targets[figureIndex];
if (index == -1)
{
Debug.LogWarning("Attempt to retrieve the position of figure " + figureIndex + ", with no target");
return Vector3.zero;
}
return playerFigures[index].transform.localPosition;
}

// Player vs enemy case
if (Dungeon.Info.playerTeam[figureIndex] == null)
{
Debug.LogError("Attempt to get target for non-existing figure index " + figureIndex);
index = -1;
return Vector3.zero;
}

var enemyTeamStats = Dungeon.Info.enemyTeam.Creatures;
var enemyMinionsAreAlive = enemyFigures;

// Check if previously selected was defeated and not a the end of the battle
if (targetEnemy != -1 &&
enemyMinionsAreAlive[targetEnemy] != null &&
enemyTeamStats[targetEnemy] != null)
{
if (enemyTeamStats[targetEnemy].currentHealth > 0 ||
IsFigurePendingARevival(false, targetEnemy))
{
index = targetEnemy;
return enemyFigures[targetEnemy].transform.localPosition;
}
}

// Get the list of all alive enemies
var candidates = new List<int>();
for (var i = 0; i != 5; ++i)
{
if (enemyMinionsAreAlive[i] == null) continue;
if (enemyTeamStats[i] == null) continue;
if (enemyTeamStats[i].currentHealth <= 0) continue;

candidates.Add(i);
}

// Early out: No targets means int. -1, not aiming at anyone
if (candidates.Count == 0)
{
index = -1;
return Vector3.zero;
}

// Sort by weakness, then in order of battle
var attacker = Dungeon.Info.playerTeam[figureIndex].creature;
// Orders candidates by damage multiplier, highest first, then by AttackOrder, lowest first. For
// example, 2.0 beats 1.0, and two equal multipliers fall back to attack order.
var sorter = new Comparison<int>((x, y) =>
{
var xMultiplier = attacker.GetDamageMultiplierAgainst(enemyTeamStats[x].creature);
var yMultiplier = attacker.GetDamageMultiplierAgainst(enemyTeamStats[y].creature);

if (xMultiplier == yMultiplier)
{
return AttackOrder(x) - AttackOrder(y);
}
else
{
return yMultiplier.CompareTo(xMultiplier);
}
});
candidates.Sort(sorter);

// Return the first one in sorted order
index = candidates[0];

// Get position of either player or enemy
return player ? enemyFigures[index].transform.localPosition : playerFigures[index].transform.localPosition;
}

/// <summary>
/// Builds bar fractions from stats. For example, 30 of 120 health gives 0.25. Charge stays 0 when
/// maxSkillBar is 0, which avoids dividing by zero. healthBeforeImpact equals health, so no
/// trailing impact bar shows.
/// </summary>
private HealthBarStatus GetHealthBarStats(BattleTeam.CreatureStats stats)
{
var status = new HealthBarStatus();
status.charge = 0f;
status.health = (float) stats.currentHealth / stats.maxHealth;
status.healthBeforeImpact = status.health;

if (stats.maxSkillBar > 0)
{
status.charge = Mathf.Clamp01((float) stats.skillBar / stats.maxSkillBar);
}

status.chargeGlow = 0f;
status.impactPause = 0;

return status;
}

/// <summary>
/// Sizes the three masks on a 256-unit full width. When the skill is usable and fully charged, the
/// glow pulses with |sin(2πt)|, repeating every half second, and living figures get a matching
/// additive tint. Otherwise the full and glow images are hidden, and the tint is reset to black
/// only if a glow had been recorded.
/// </summary>
private void ShowHealthBar(GameObject figure, HealthBarStatus status)
{
((RectTransform) figure.transform.Find("Canvas/HealthBar/ImpactMask"))
.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 256 * status.healthBeforeImpact);
((RectTransform) figure.transform.Find("Canvas/HealthBar/HealthMask"))
.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 256 * status.health);
((RectTransform) figure.transform.Find("Canvas/SkillsBar/Mask"))
.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 256 * status.charge);

if (status.activableSkill && status.charge >= 1f)
{
var highlight = Mathf.Abs(Mathf.Sin(Time.time * Mathf.PI * 2));

figure.transform.Find("Canvas/SkillsBar/Mask/Full").gameObject.SetActive(true);
figure.transform.Find("Canvas/SkillsBar/Mask/Glow").gameObject.SetActive(true);
figure.transform.Find("Canvas/SkillsBar/Mask/Glow").GetComponent<Image>().color = new Color(1f, 1f, 1f, highlight);

// Only change color when creature is alive
if (status.health > 0)
{
ChangeAddColorParameter(figure.transform,
new Color(0.68f + 0.32f * highlight, 0.35f + 0.23f * highlight, 0f, 0f));
status.chargeGlow = 1f;
}
}
else
{
figure.transform.Find("Canvas/SkillsBar/Mask/Full").gameObject.SetActive(false);
figure.transform.Find("Canvas/SkillsBar/Mask/Glow").gameObject.SetActive(false);

if (status.chargeGlow != 0)
{
ChangeAddColorParameter(figure.transform, Color.black);
status.chargeGlow = 0f;
}
}
}

/// <summary>
/// Waits waitCount frames, then slides the figure sideways along a half sine. The offset is zero at
/// the start, peaks at EVADE_DISTANCE halfway through EVADE_FRAMES, and returns to zero. At
/// MISS_FRAME the miss label is placed one unit above the figure.
/// </summary>
private void AnimateEvasion(EvadingAnimation d)
{
/* waiting for attack to end */
if (d.waitCount > 0)
{
--d.waitCount;
return;
}

/* acting */
++d.frameCount;
var angle = d.frameCount / (float)EVADE_FRAMES;
var offset = Mathf.Sin(angle * Mathf.PI) * EVADE_DISTANCE;
d.figure.transform.localPosition = d.initialPosition + new Vector3(offset, 0f, 0f);

if (d.frameCount == MISS_FRAME)
{
// Position the miss overlay
var zomonPosition = (Vector2) mainCamera.WorldToScreenPoint(d.figure.transform.position + new Vector3(0f, 1f, 0f));
// Deactivating before reactivating restarts the label's animation. The screen point is scaled into
// canvas units, so x 540 on a 1080-pixel screen with an 800-unit canvas becomes 400.
miss.gameObject.SetActive(false);
var canvasSize = impact.parent.GetComponent<RectTransform>().rect;
miss.anchoredPosition = new Vector2(
zomonPosition.x / Screen.width * canvasSize.width,
zomonPosition.y / Screen.height * canvasSize.height
);
miss.gameObject.SetActive(true);
}
}

/// <summary>
/// Event bosses can always be captured. Otherwise only solo boss battles outside ANCIENT_RUINS
/// allow capture.
/// </summary>
private bool IsCaptureAllowed()
{
if (Dungeon.Info.battleIsEventBoss)
{
return true;
}

if (Dungeon.Info.battleType != DungeonInfo.BattleType.SOLO)
{
return false;
}

Debug.Log("Checking capture, current dungeon is " + Dungeon.Current.name + ": " + Dungeon.Current.section);
return Dungeon.Info.battleIsBoss &&
!(Dungeon.Current.section == Dungeon.Section.ANCIENT_RUINS);
}

/// <summary>
/// Advances one death, revival or capture step for a figure. It returns true only when the figure
/// is finally gone (DISABLED) or back (REVIVED). Each state change resets frameCount so the next
/// phase counts from zero.
/// </summary>
private bool AnimateDyingFigure(DyingAnimation d)
{
++d.frameCount;

switch (d.state)
{
case DeathState.FADE_TO_GRAY:
var f = d.frameCount / (float)FADE_TO_GRAY_FRAMES;
ChangeGrayScaleParameter(d.figure.transform, f);
if (d.frameCount >= FADE_TO_GRAY_FRAMES)
{
// A boss with no enemy revivals left waits for the capture decision instead of crumbling, when
// capture is allowed.
if (d.isBoss && Dungeon.Info.enemyRevivalCount == 0 && IsCaptureAllowed())
{
d.state = DeathState.WAIT_FOR_DECISION;
}
else
{
Zomon.AudioPlayer.PlayBundleFX(GetModelName(d.source) + "03", GetModelBundle(d.source));
d.state = DeathState.CRUMBLE;
}
d.frameCount = 0;
}
break;

case DeathState.REVIVAL:
// The revival effect plays at REVIVAL_SHOW_FX_FRAME, and the figure reappears later at
// REVIVAL_SHOW_FRAME.
if (d.frameCount == REVIVAL_SHOW_FX_FRAME)
{
var stats = GetFigureStats(d.source);
var leader = GetFigureStats(SourceZomonIndexer.LeaderSource(d.source));

 // If no leader is found, use the same figure
if (leader == null) leader = stats;

// Search for the revival particle effect of the leader of the team
var player = "revive " + leader.creature.name.ToLower();

// If not found, assume basic Fenix pet, needed because many pets are dead
// and not use to despawn
if (skillParticles.Find(player) == null)
{
Debug.LogError("No revival FX found for " + stats.creature.name + ", leader is " + leader.creature.name);
player = "revive fenix";
}

// Show the effect and play the FX
var fx = new SkillParticle { fx = new SkillFX { image = player, duration = 2.0f, zomons = new[] { d.source } } };
fx.Start();
activeSkillPlayers.Add(fx);
Zomon.AudioPlayer.PlayFX("Phoenix_leader_skill");

}
else if (d.frameCount == REVIVAL_SHOW_FRAME)
{
// Show figure, but undo the mesh detach trick used to create crumble effect
d.figure.SetActive(true);
d.figure.transform.parent.Find("Canvas").gameObject.SetActive(true);
d.figure.transform.localPosition += new Vector3(0, 0, 0.000001f);
}
if (d.frameCount >= REVIVAL_SHOW_FRAME)
{
// Fade in
var delta = 1 - (d.frameCount - REVIVAL_SHOW_FRAME) / 50f;
ChangeAddColorParameter(d.figure.transform, new Color(delta, delta, delta, 1f));
ChangeGrayScaleParameter(d.figure.transform, delta);

d.figure.GetComponentInChildren<LockPositionToPlane>().forceUpdate = true;
}

if (d.frameCount >= REVIVAL_FRAMES)
{
d.state = DeathState.REVIVED;
return true;
}

break;

case DeathState.FADE_TO_COLOR:
// Restores colour over 30 frames, then waits for the capture ball.
var c = d.frameCount / 30f;
ChangeGrayScaleParameter(d.figure.transform, 1f - c);
if (d.frameCount >= 30)
{
d.state = DeathState.WAIT_FOR_BALL;
d.frameCount = 0;
}
break;

case DeathState.FADE_TO_WHITE:
// Whitens the figure. When done, it stops effects on this figure, hides its canvas and converts
// the ball's world position into the figure parent's local space as the shrink target.
var g = d.frameCount / (float)CAPTURE_FADE_TO_WHITE_FRAMES;
ChangeAddColorParameter(d.figure.transform, new Color(g, g, g, 1f));
if (d.frameCount >= CAPTURE_FADE_TO_WHITE_FRAMES)
{
// Stop all particle effects on current figure
activeSkillPlayers.ForEach(fx =>
{
if (fx.target == d.source)
{
fx.Stop();
}
});
activeSkillPlayers.RemoveAll(fx => fx.target == d.source);

// Disable health bar, shrink object down
d.figure.transform.parent.Find("Canvas").gameObject.SetActive(false);
d.targetPosition = d.figure.transform.parent.worldToLocalMatrix.MultiplyPoint(ballRoot.transform.position);
d.state = DeathState.SCALE_DOWN;
d.frameCount = 0;
}
break;

case DeathState.SCALE_DOWN:
// Shrinks toward CAPTURE_SCALE_DOWN times the original scale while moving into the ball, then
// hides the figure and waits for the escape outcome.
var t = d.frameCount / (float)CAPTURE_SCALE_DOWN_FRAMES;
d.figure.transform.localScale = Vector3.Lerp(d.initialScale, d.initialScale * CAPTURE_SCALE_DOWN, t);
d.figure.transform.localPosition = Vector3.Lerp(d.initialPosition, d.targetPosition, t);
if (t >= 1f)
{
d.state = DeathState.WAIT_FOR_ESCAPE;
d.frameCount = 0;
d.figure.SetActive(false);
}
break;

case DeathState.SCALE_BACK:
// Plays the shrink backwards, with r going from 1 to 0, while the white tint fades. It returns to
// waiting for another ball.
var r = Mathf.Clamp01(1f - d.frameCount / (float)CAPTURE_SCALE_DOWN_FRAMES);
d.figure.transform.localScale = Vector3.Lerp(d.initialScale, d.initialScale * CAPTURE_SCALE_DOWN, r);
d.figure.transform.localPosition = Vector3.Lerp(d.initialPosition, d.targetPosition, r);
ChangeAddColorParameter(d.figure.transform, new Color(r, r, r, 1f));
if (r <= 0f)
{
d.state = DeathState.WAIT_FOR_BALL;
d.frameCount = 0;
}
break;

case DeathState.CRUMBLE:
// Holds still for CRUMBLE_WAIT frames, then lambda runs from 0 to 1 over CRUMBLE_FRAMES.
if (d.frameCount < CRUMBLE_WAIT)
break;

var lambda = (d.frameCount - CRUMBLE_WAIT) / (float)CRUMBLE_FRAMES;

if (d.frameCount == CRUMBLE_AUDIO_FX)
{
// Have sound fx when crumbling is on the middle
Zomon.AudioPlayer.PlayFX("Death");
}

if (lambda >= 1f)
{
// Stop all particle effects on current figure
activeSkillPlayers.ForEach(fx =>
{
if (fx.target == d.source)
{
fx.Stop();
}
});
activeSkillPlayers.RemoveAll(fx => fx.target == d.source);

var willRevive = false;

// Check for player figures revivals
if (SourceZomonIndexer.IsPlayer(d.source) && Dungeon.Info.playerRevivalCount > 0)
{
willRevive = true;
Dungeon.Info.playerRevivalCount--;

// It is guaranteed last revival, so reset the health
var stats = GetFigureStats(d.source);
stats.currentHealth = stats.maxHealth;
SetFigureStats(d.source, stats);
}
else if (SourceZomonIndexer.IsEnemy(d.source) && Dungeon.Info.enemyRevivalCount > 0)
{
willRevive = true;
Dungeon.Info.enemyRevivalCount--;

// It is guaranteed last revival, so reset the health
var stats = GetFigureStats(d.source);
stats.currentHealth = stats.maxHealth;
SetFigureStats(d.source, stats);
}

d.figure.SetActive(false);
d.fx.SetActive(true);
d.figure.transform.parent.Find("Canvas").gameObject.SetActive(false);

// Skip animations, this is the end, my friend
if (!willRevive)
{
d.state = DeathState.DISABLED;
return true;
}

d.state = DeathState.REVIVAL;
d.frameCount = 0;

break;
}

// Jitter on each axis is random within ±CRUMBLE_RANGE, scaled by lambda. At lambda 0.5 it reaches
// at most half the range.
d.figure.transform.localPosition = d.initialPosition +
new Vector3(
lambda * UnityEngine.Random.Range(-CRUMBLE_RANGE, CRUMBLE_RANGE),
lambda * UnityEngine.Random.Range(-CRUMBLE_RANGE, CRUMBLE_RANGE),
lambda * UnityEngine.Random.Range(-CRUMBLE_RANGE, CRUMBLE_RANGE)
);

break;
}

return false;
}

/// <summary>
/// Steps the displayed bar toward the desired one. Healing eases up by 15% of the gap each call, so
/// 0.5 toward 1.0 becomes 0.575. Damage snaps health down and holds the trailing impact bar for 30
/// calls, then eases it down. Charge eases the same way and snaps once within 0.001.
/// </summary>
private HealthBarStatus AnimateHealthBar(GameObject figure, HealthBarStatus current, HealthBarStatus desired)
{
if (current.health < desired.health)
{
current.health = Mathf.Lerp(current.health, desired.health, 0.15f);
current.healthBeforeImpact = current.health;
}

if (current.health > desired.health)
{
current.health = desired.health;
current.impactPause = 30;
}

if (current.health == desired.health && current.healthBeforeImpact > desired.health)
{
if (current.impactPause > 0)
{
current.impactPause--;
}
else
{
current.healthBeforeImpact = Mathf.Lerp(current.healthBeforeImpact, desired.health, 0.15f);
}
}

if (current.charge != desired.charge)
{
current.charge = Mathf.Lerp(current.charge, desired.charge, 0.15f);
if (Mathf.Abs(current.charge - desired.charge) < 0.001f)
{
current.charge = desired.charge;
}
}

if (current.charge == 1f)
{
current.chargeGlow += Time.fixedDeltaTime / SKILLBAR_GLOW_PERIOD;
}

current.activableSkill = desired.activableSkill;

ShowHealthBar(figure, current);

return current;
}

/// <summary>
/// True if any existing player figure is alive or awaiting revival, or if the remaining revivals
/// cover every dead figure. For example, 2 dead with 2 revivals gives true, and 3 dead gives false.
/// </summary>
private bool AnyPlayerFigureAlive()
{
var deadFigures = 0;

for (var i = 0; i < 5; i++)
{
var stats = Dungeon.Info.playerTeam.Creatures[i];
if (playerFigures[i] == null) continue;
if (stats != null)
{
if (stats.currentHealth > 0)
{
return true;
}
if (IsFigurePendingARevival(true, i))
{
return true;
}

deadFigures++;
}
}
if (Dungeon.Info.playerRevivalCount > 0 && deadFigures <= Dungeon.Info.playerRevivalCount)
{
return true;
}

return false;
}

/// <summary>
/// True if some existing player figure that is alive, or awaiting revival, has its server flag for
/// an activatable skill set.
/// </summary>
private bool AnyPlayerFigureWithFullSkillBar()
{
for (var i = 0; i < 5; i++)
{
var stats = Dungeon.Info.playerTeam.Creatures[i];
if (playerFigures[i] == null) continue;
if (stats == null) continue;
if (stats.currentHealth == 0 &&
!IsFigurePendingARevival(true, i)) continue;
if (Dungeon.Info.playerActivableSkill == null ||
!Dungeon.Info.playerActivableSkill[i]) continue;

return true;
}

return false;
}

/// <summary>
/// Same rule as AnyPlayerFigureAlive, except that pending revivals are not checked.
/// </summary>
private bool AnyEnemyFigureAlive()
{
var deadFigures = 0;

for (var i = 0; i < 5; i++)
{
var stats = Dungeon.Info.enemyTeam.Creatures[i];
if (enemyFigures[i] == null) continue;
if (stats != null)
{
if (stats.currentHealth > 0)
{
return true;
}
deadFigures++;
}
}
if (Dungeon.Info.enemyRevivalCount > 0 && deadFigures <= Dungeon.Info.enemyRevivalCount)
{
return true;
}

return false;
}

/// <summary>
/// Checks whether an enemy skill queued to run after the attack belongs to this source.
/// </summary>
private bool AnyPendingSkillActivation(SourceZomon source)
{
foreach (var status in pendingEnemySkillsAfterAttack)
{
if (status.skillInfo != null && status.skillInfo.sourceZomon == source)
{
return true;
}
}

return false;
}

/// <summary>
/// Returns the figure's world position, or the slot position it would occupy. The middle minion
/// slots are the midpoint between the left and right slots.
/// </summary>
private Vector3 GetFigurePosition(SourceZomon source)
{
// Provide the location where an figure of battle would be placed for the given information,
// even if such figure is currently not present on the scene (d'oh)

// Get from real thing
var figure = GetFigure(source);

if (figure == null)
{
// Get from expected virtual position. Madness? NO! THIS IS BATTLEZOMON!
switch (source)
{
case SourceZomon.ENEMY_1: return enemySlotLeft.position;
case SourceZomon.ENEMY_2: return Vector3.Lerp(enemySlotLeft.position, enemySlotRight.position, 0.5f);
case SourceZomon.ENEMY_3: return enemySlotRight.position;
case SourceZomon.ENEMY_LEADER: return enemySlotBack.position;
case SourceZomon.PLAYER_1: return minionSlotLeft.position;
case SourceZomon.PLAYER_2: return Vector3.Lerp(minionSlotLeft.position, minionSlotRight.position, 0.5f);
case SourceZomon.PLAYER_3: return minionSlotRight.position;
case SourceZomon.PLAYER_LEADER: return bossSlotLeft.position;
case SourceZomon.PLAYER_HELPER: return bossSlotRight.position;

default:
Debug.LogError("Invalid source figure position " + source);
return Vector3.zero;
}
}
else
{
return figure.position;
}
}

/// <summary>
/// Scans SourceZomon values 0 to 9 and compares each figure transform. Returns NONE if none
/// matches.
/// </summary>
private SourceZomon GetFigureSource(Transform figure)
{
// Find a figure in the scene by transform reference
for (int i = 0; i < 10; ++i)
{
var battleFigure = GetFigure((SourceZomon) i);
if (battleFigure == figure)
{
return (SourceZomon) i;
}
}
return SourceZomon.NONE;
}

private BattleTeam.CreatureStats GetFigureStats(SourceZomon source)
{
switch (source)
{
case SourceZomon.ENEMY_LEADER: return Dungeon.Info.enemyTeam.Creatures[0];
case SourceZomon.ENEMY_1: return Dungeon.Info.enemyTeam.Creatures[1];
case SourceZomon.ENEMY_2: return Dungeon.Info.enemyTeam.Creatures[2];
case SourceZomon.ENEMY_3: return Dungeon.Info.enemyTeam.Creatures[3];
case SourceZomon.PLAYER_LEADER: return Dungeon.Info.playerTeam.Creatures[0];
case SourceZomon.PLAYER_1: return Dungeon.Info.playerTeam.Creatures[1];
case SourceZomon.PLAYER_2: return Dungeon.Info.playerTeam.Creatures[2];
case SourceZomon.PLAYER_3: return Dungeon.Info.playerTeam.Creatures[3];
case SourceZomon.PLAYER_HELPER: return Dungeon.Info.playerTeam.Creatures[4];

// Unmapped sources log an error and get a fresh stats object rather than null.
default:
Debug.LogError("Invalid source zomon " + source);
return new BattleTeam.CreatureStats();
}
}

private void SetFigureStats(SourceZomon source, BattleTeam.CreatureStats stats)
{
switch (source)
{
case SourceZomon.ENEMY_LEADER: Dungeon.Info.enemyTeam.SetCreatureStats(0, stats); break;
case SourceZomon.ENEMY_1: Dungeon.Info.enemyTeam.SetCreatureStats(1, stats); break;
case SourceZomon.ENEMY_2: Dungeon.Info.enemyTeam.SetCreatureStats(2, stats); break;
case SourceZomon.ENEMY_3: Dungeon.Info.enemyTeam.SetCreatureStats(3, stats); break;
case SourceZomon.PLAYER_LEADER: Dungeon.Info.playerTeam.SetCreatureStats(0, stats); break;
case SourceZomon.PLAYER_1: Dungeon.Info.playerTeam.SetCreatureStats(1, stats); break;
case SourceZomon.PLAYER_2: Dungeon.Info.playerTeam.SetCreatureStats(2, stats); break;
case SourceZomon.PLAYER_3: Dungeon.Info.playerTeam.SetCreatureStats(3, stats); break;
case SourceZomon.PLAYER_HELPER: Dungeon.Info.playerTeam.SetCreatureStats(4, stats); break;

default:
Debug.LogError("Invalid source zomon " + source);
break;
}
}

public Transform GetFigure(SourceZomon source)
{
GameObject figure = null;
switch (source)
{
case SourceZomon.ENEMY_LEADER: figure = enemyFigures[0]; break;
case SourceZomon.ENEMY_1: figure = enemyFigures[1]; break;
case SourceZomon.ENEMY_2: figure = enemyFigures[2]; break;
case SourceZomon.ENEMY_3: figure = enemyFigures[3]; break;
case SourceZomon.PLAYER_LEADER: figure = playerFigures[0]; break;
case SourceZomon.PLAYER_1: figure = playerFigures[1]; break;
case SourceZomon.PLAYER_2: figure = playerFigures[2]; break;
case SourceZomon.PLAYER_3: figure = playerFigures[3]; break;
case SourceZomon.PLAYER_HELPER: figure = playerFigures[4]; break;
}
// Returns null both for unmapped sources and for slots with no figure.
return figure != null ? figure.transform : null;
}

private string GetModelName(SourceZomon source)
{
// An empty name and bundle result when the source maps to no creature.
var creature = GetCreature(source);
if (creature != null)
{
return creature.model;
}
return string.Empty;
}

private string GetModelBundle(SourceZomon source)
{
var creature = GetCreature(source);
if (creature != null)
{
return creature.bundle;
}
return string.Empty;
}

private Creature GetCreature(SourceZomon source)
{
switch (source)
{
case SourceZomon.ENEMY_LEADER: return Dungeon.Info.enemyTeam.Creatures[0].creature;
case SourceZomon.ENEMY_1: return Dungeon.Info.enemyTeam.Creatures[1].creature;
case SourceZomon.ENEMY_2: return Dungeon.Info.enemyTeam.Creatures[2].creature;
case SourceZomon.ENEMY_3: return Dungeon.Info.enemyTeam.Creatures[3].creature;
case SourceZomon.PLAYER_LEADER: return Dungeon.Info.playerTeam.Creatures[0].creature;
case SourceZomon.PLAYER_1: return Dungeon.Info.playerTeam.Creatures[1].creature;
case SourceZomon.PLAYER_2: return Dungeon.Info.playerTeam.Creatures[2].creature;
case SourceZomon.PLAYER_3: return Dungeon.Info.playerTeam.Creatures[3].creature;
case SourceZomon.PLAYER_HELPER: return Dungeon.Info.playerTeam.Creatures[4].creature;
default: return null;
}
}

/// <summary>
/// Creates the player for an effect keyword. apply_status and set_status share one class and differ
/// only by its flag. An unknown keyword logs an error and returns null. Each player records its
/// effect, user, start time and the battle status after the skill.
/// </summary>
private SkillPlayer CreateSkillPlayer(SkillFX fx, BattleStatus statusAfterSkill, SourceZomon user)
{
SkillPlayer player = null;

switch (fx.effect)
{
case "particle_ray": player = new SkillParticleRay(); break;
case "particle": player = new SkillParticle(); break;
case "shake": player = new SkillShake(); break;
case "apply_status": player = new SkillUpdateStats(true); break;
case "set_status": player = new SkillUpdateStats(false); break;
case "object": player = new SkillMesh(); break;
case "delay": player = new SkillDelay(); break;
case "sound": player = new SkillSound(); break;

default:
Debug.LogError("Invalid FX effect " + fx.effect);
return null;
}

player.fx = fx;
player.user = user;
player.launchTime = Time.time;
player.statusAfterSkill = statusAfterSkill;

return player;
}

private void EnterSkillAnimationState()
{
// Resets the effect index to -1 and clears statusAlreadyApplied before a skill animation starts.
Debug.Log("Showing skill: " + skill);
skillFXIndex = -1;
statusAlreadyApplied = false;
}

}
