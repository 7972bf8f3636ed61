/*
 * Spawns, positions and retires the particle effects that play a battle skill's visuals, and
 * declares the state enums and health bar struct the battle scene uses. SkillParticle.Start finds
 * a template under skillParticles by fx.image, copies it, and either stretches a RayLineInstances
 * between the first two zomons or places the copy on the first zomon. Update keeps a placed effect
 * on its figure. Stop applies status, halts emission and leaves the object to AutoDestroy, while
 * DestroyVisuals removes it at once. SkillParticleRay instead moves the effect from the first
 * zomon to the second as t grows and stops itself at t >= 1.
 */
using UnityEngine;

public partial class BattleScene : MonoBehaviour
{
	public partial class SkillParticle : SkillPlayer
	{
		public override void Start ()
		{
			Debug.Log ("[Skill] Creating particle " + fx.image + " for skill " + fx);
			Transform instance = null;
			// When the first zomon is the enemy leader in a boss battle, a ready-made "_2x"
			// template is preferred; if none exists, doubleSize is set so the normal template is
			// scaled up further down.
			if (fx.zomons.Length > 0 && fx.zomons [0] == SourceZomon.ENEMY_LEADER && Dungeon.Info.battleIsBoss)
			{
				instance = skillParticles.Find (fx.image + "_2x");
				if (instance == null)
				{
					doubleSize = true;
				}
			}
			if (instance == null)
			{
				instance = skillParticles.Find (fx.image);
			}
			if (instance == null)
			{
				Debug.LogError ("Unable to find particle " + fx.image);
				return;
			}
			skillParticle = Instantiate (instance.gameObject) as GameObject;
			skillParticle.name = "particle " + fx.image + " [Skill " + fx.skillUseId + "]";
			if (skillParticle == null)
			{
				Debug.LogError ("Unable to find particle " + fx.image);
				return;
			}
			// Passing false keeps the template's local position, rotation and scale relative to
			// skillParticles.
			skillParticle.transform.SetParent (skillParticles, false);

			// A ray line spans two figures, so target is cleared and Update will not pin it to one
			// figure; status is applied here at spawn unless dontApplyStatus is set, and
			// statusApplied records that it happened.
			RayLineInstances ray_line = skillParticle.GetComponentInChildren<RayLineInstances> ();
			if (ray_line != null && fx.zomons.Length > 1)
			{
				ray_line.from = GetFigurePosition (fx.zomons [0]);
				ray_line.to = GetFigurePosition (fx.zomons [1]);
				target = SourceZomon.NONE;
				if (!dontApplyStatus)
				{
					ApplyStatus (null, fx.textOverlays, statusAfterSkill); // if source is null then the zomons are from the fx
					statusApplied = true;
				}
			}
			else if (fx.zomons.Length > 0)
			{
				target = fx.zomons [0];
				skillParticle.transform.position = GetFigurePosition (fx.zomons [0]);
			}
			if (target != SourceZomon.NONE)	// then attach the particles to the target figure
			{
				skillParticle.transform.position = GetFigurePosition (target);
			}
			// The true argument includes inactive child systems, so every emitter is enlarged, not
			// only the active ones.
			if (doubleSize)
			{
				skillParticle.transform.localScale *= 2;
				foreach (ParticleSystem ps in skillParticle.GetComponentsInChildren<ParticleSystem>(true))
				{
					ps.startSize *= 2;
				}
			}
			// Activated last, so the effect first appears already positioned and scaled.
			skillParticle.gameObject.SetActive (true);
		}

		public override void Stop ()
		{
			// Start returns before creating skillParticle when no template is found, so there is
			// nothing to stop.
			if (skillParticle == null) return;
			ApplyStatus ();
			// Emission is only switched off, so live particles finish their lifetime; the
			// AutoDestroy added below removes the object one second later unless the template
			// already carries one.
			foreach (ParticleSystem particles in skillParticle.GetComponentsInChildren<ParticleSystem>())
			{
				particles.enableEmission = false;
			}
			if (skillParticle.GetComponent<AutoDestroy> () == null)
			{
				skillParticle.AddComponent<AutoDestroy> ().destroyAfterSeconds = 1;
			}
			base.Stop ();
		}

		public override void DestroyVisuals ()
		{
			if (skillParticle != null)
			{
				Destroy (skillParticle);
			}
		}

		// At moment the logic is very simple
		public override void Update (float t)
		{
			// Re-read every call, so the effect follows its figure if the figure moves.
			if (target != SourceZomon.NONE && skillParticle != null)
			{
				skillParticle.transform.position = GetFigurePosition (target);
			}
		}
	}

	/// <summary>
	/// A skill similar to particles but instead let the skill fly from source to target.
	/// fx.zomons[0] is source, fx.zomons[1] is target, target is set to NONE since a ray does not target a single zomon/figure
	/// </summary>
	public class SkillParticleRay : SkillParticle
	{
		public override void Start ()
		{
			base.Start ();
		}
		public override void Update (float t)
		{
			if (skillParticle == null) return;
			if (skillParticle != null && fx.zomons.Length > 1)
			{
				// Squaring t makes the flight start slowly and speed up; at t = 0.5 the effect is
				// 25% of the way. The rotation maps the player-leader-to-enemy-leader direction
				// onto the source-to-target direction, so a template built to fly toward the enemy
				// leader turns to face any target.
				skillParticle.transform.position = Vector3.Lerp (GetFigurePosition (fx.zomons [0]), GetFigurePosition (fx.zomons [1]), Mathf.Pow (t, 2));
				// By using the vectors of the characters figures to find the flying direction we can make the particle system fly
				// into targets direction.
				skillParticle.transform.rotation = Quaternion.FromToRotation (GetFigurePosition (SourceZomon.ENEMY_LEADER) - GetFigurePosition (SourceZomon.PLAYER_LEADER),
					GetFigurePosition (fx.zomons [1]) - GetFigurePosition (fx.zomons [0]));
			}
			else if (skillParticle != null)
			{
				Debug.LogError ("Invalid FX parameters for particle_ray");
			}
			else
			{
				Debug.LogError ("Particle ray not initialized");
			}
			if (t >= 1)
			{
				Stop ();
			}
		}
	}

	private enum CreatureState
	{
		WAITING,
		ANIMATION,
		ANIMATION_REVERSE,
		DISABLED
	}

	private enum DamageOverlayMode
	{
		DAMAGE,
		HEALING,
		TEXT
	}

	private enum DeathState
	{
		FADE_TO_GRAY,
		WAIT_FOR_DECISION,
		FADE_TO_COLOR,
		WAIT_FOR_BALL,
		FADE_TO_WHITE,
		SCALE_DOWN,
		WAIT_FOR_ESCAPE,
		SCALE_BACK,
		CRUMBLE,
		REVIVAL,
		REVIVED,
		DISABLED
	}

	private enum DiceState
	{
		WAITING,
		FADE_TO_WHITE,
		FADE_OUT,
		DISABLED
	}

	private struct HealthBarStatus
	{
		public float health;
		public float healthBeforeImpact;
		public float charge;
		public float chargeGlow;
		public bool activableSkill;
		public int impactPause;
	}

	private enum RankState
	{
		DISABLED,
		FADE_IN,
		HIGHLIGHT_SEQUENCE,
		LEVEL_SWITCH,
		STAR_GAINED,
		STAR_LOST,
		WAIT_FOR_TAP,
		FADE_OUT,
		FINISHED
	}

	private enum SkillMode
	{
		PLAYER_LEADER_PRESENTATION,
		ENEMY_LEADER_PRESENTATION,
		ALLY_LEADER_PRESENTATION,
		PLAYER_ACTIVE_SKILL,
		ENEMY_ACTIVE_SKILL
	}

	//! order in which skill and skill scripts are executed
	private enum SkillTime
	{
		PLAYER_START_OF_TURN,
		PLAYER_BEFORE_ROLL,
		PLAYER_AFTER_ATTACK,
		ENEMY_START_OF_TURN,
		ENEMY_BEFORE_ROLL,
		ENEMY_AFTER_ATTACK,
		COIN_TOSS
	}

	public enum State
	{
		FADE_IN,							//000
		COIN_TOSS,							// 001
		YOUR_TURN,							// 002
		WAITING_SKILL_DATA,
		SKILL_BOX,							// 004
		SKILL_ACTIVATION,					// 005 skill dice is activated (after activation of skill button or none-activeable skill)
		SKILL_ANIMATION,
		PLAYER_ROLL_BUTTON,					// 007
		PLAYER_WAITING_FOR_DICE,			// 008
		PLAYER_DICE_ROLLING,				// 009
		PLAYER_DICE_DISAPPEARING,			// 010
		PLAYER_ATTACKS,						// 011
		PLAYER_END_OF_TURN_BUTTON,			// 012
		ENEMY_WAITING_FOR_DICE,				// 013
		ENEMY_LEADER_SKILL,					// 014
		ENEMY_DICE_ROLLING,					// 015
		ENEMY_DICE_DISAPPEARING,			// 016
		ENEMY_ATTACKS,						// 017
		ENEMY_SKILLS,						// 018
		YOU_LOSE,							// 019
		YOU_WIN,							// 020
		RANK_ANIMATION,						// 021
		CAPTURE_DIALOG,
		CAPTURE_BALL_THROWN,
		CAPTURE_FAILURE,
		CAPTURE_SUCCESS,
		AFTER_BATTLE,
		DEBUG_ROLLS,						// 027
	}
}
