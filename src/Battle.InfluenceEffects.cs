/*
 * Plays the animation and sound for one influence epicenter of a battle and applies its
 * server-described targets when the animation reaches them. OnInfluenceEpicenter branches on the
 * influence id, and for several ids on the battle step. It then spawns a pooled bullet or effect,
 * or starts a coroutine. The JSON objects in jTargets go to HandleTarget or HandleTargets at one
 * of four points: at once, when a bullet's onRichTarget fires, when an effect raises a named spec
 * event, or wave by wave in Firewall and ShowingEffectsInScope. Each target's "token" string
 * indexes the shared persons collection to find the person to animate.
 */
using Audio;
using cakeslice;
using Facebook.Unity;
using Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stores;
using Stores.Api;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UI;
using UnityEngine;

public partial class Battle : SingletonMonoBehaviour <Battle>
{
	/// <summary>
	/// Each branch matches one influence id. An id that no branch matches does nothing, and so does
	/// a step that a multi-step branch does not list. Targets are applied only from inside the
	/// branch.
	/// </summary>
	private void OnInfluenceEpicenter (InfluenceEpicenter influenceEpicenter)
	{
		if (influenceEpicenter.influence.id == BattleItem.FIREBALL)
		{
			Camera cam = BattleCamera.Instance.GetComponent <Camera>();
			float width = cam.orthographicSize * cam.aspect;

			// width is half the visible width, because orthographicSize is half the view height.
			// The fireball starts above the top edge, at the left edge for the player's own
			// influence and at the right edge for the opponent's. For example, size 5 and aspect
			// 1.6 give width 8, so the player's fireball starts at camera position plus (-8, 6,
			// 0).
			Vector3 from = cam.transform.position + new Vector3((influenceEpicenter.influence.token == playerToken) ? -width : width, cam.orthographicSize * 1.2f, 0);
			Vector3 to = influenceEpicenter.cell.transform.position;

			Bullet bullet = BulletPool.Instance.GetBullet("Fireball", from, to, influenceEpicenter, field.columnsTransform);
			RegisterBullet(bullet, () =>
			{
				AudioService.Instance.Play("fireball_hit");
			});
		}
		else if (influenceEpicenter.influence.id == BattleItem.TICKING_BOMB)
		{
			// In this step the big explosion plays over the influence person and every target is
			// applied at once.
			if (influenceEpicenter.influence.step == BattleStep.APPLY_DEBUFF_EFFECTS)
			{
				var effect = RapidEffectPool.Instance.GetEffect("TimeBomb_Big", influenceEpicenter.influence.person.GetCenterPosition(), field.otherObjectsTransform);
				Debug.Log("TimeBomb_Big");
				influenceEpicenter.influence.person.PutEffectOver(effect);

				AudioService.Instance.Play("time_bomb_explotion");

				HandleTargets(influenceEpicenter.jTargets, influenceEpicenter);
			}
			else if (influenceEpicenter.influence.step == BattleStep.ACTIVATE_DEBUFF_CELL)
			{
				// For each target with health_changes, a small explosion plays at the cell and the
				// target is applied immediately. For each other target, a bomb is thrown from the
				// influence owner's person to the cell, and that target is applied only when the
				// bomb arrives.
				foreach (JObject jTarget in influenceEpicenter.jTargets)
				{
					if (jTarget["health_changes"] != null)
					{
						Debug.Log("TimeBomb_Small");
						var effect = RapidEffectPool.Instance.GetEffect("TimeBomb_Small", influenceEpicenter.cell.transform.position, field.otherObjectsTransform);
						influenceEpicenter.influence.person.PutEffectOver(effect);
						AudioService.Instance.Play("time_bomb_explotion");

						HandleTarget(jTarget, influenceEpicenter);
					}
					else
					{
						// The start point comes from looking up the influence token in persons,
						// not from influence.person.
						Vector3 from = persons[influenceEpicenter.influence.token].GetCenterPosition();
						Vector3 to = influenceEpicenter.cell.transform.position;

						Bullet bullet = BulletPool.Instance.GetBullet("BombBullet", from, to, influenceEpicenter, null);
						AudioService.Instance.Play("ticking_bomb_added");
						// This handler handles only the current target, and one bullet is thrown
						// per target without health_changes.
						bullet.onRichTarget += delegate (object bulletData)
						{
							InfluenceEpicenter ies = (InfluenceEpicenter)bulletData;

							HandleTarget(jTarget, ies);

							AudioService.Instance.Play("ticking_bomb_land");
						};
					}
				}
			}
		}
		else if (influenceEpicenter.influence.id == BattleItem.VULNERABILITY)
		{
			Vector3 from = persons[influenceEpicenter.influence.token].GetCenterPosition();
			Vector3 to = influenceEpicenter.cell.transform.position;

			Bullet bullet = BulletPool.Instance.GetBullet("Curse", from, to, influenceEpicenter, null);
			RegisterBullet(bullet, () =>
			{
				AudioService.Instance.Play("vulnerability_targeted");
			});
			// Using += adds this handler alongside any already attached to the bullet. On arrival
			// it puts a UseVulnerability effect over each target person.
			bullet.onRichTarget += delegate (object bulletData)
			{
				InfluenceEpicenter ies = (InfluenceEpicenter)bulletData;

				foreach (JObject jTarget_ in ies.jTargets)
				{
					string token_ = (jTarget_["token"]).Value<string>();

					RapidEffect re_ = RapidEffectPool.Instance.GetEffect("UseVulnerability", persons[token_].GetCenterPosition(), field.otherObjectsTransform);
					persons[token_].PutEffectOver(re_);
				}
			};
		}
		else if (influenceEpicenter.influence.id == BattleItem.EXPLOSION)
		{
			// The explosion and blizzard animations run as coroutines because they wait between
			// cells and rings.
			StartCoroutine(CarpetBombing(influenceEpicenter));
		}
		else if (influenceEpicenter.influence.id == BattleItem.BLIZZARD)
		{
			StartCoroutine(BlizzardBombing(influenceEpicenter));
		}
		else if (influenceEpicenter.influence.id == BattleItem.REFLECTION)
		{
			// The effect is placed over every target first, and then all targets are applied in
			// the same frame without waiting on the effect.
			foreach (JObject jTarget in influenceEpicenter.jTargets)
			{
				string token = (jTarget["token"]).Value<string>();

				RapidEffect re = RapidEffectPool.Instance.GetEffect("Reflection", persons[token].GetCenterPosition(), field.otherObjectsTransform);
				persons[token].PutEffectOver(re);
			}
			HandleTargets(influenceEpicenter.jTargets, influenceEpicenter);
		}
		else if (influenceEpicenter.influence.id == BattleItem.STORM)
		{
			LightingAttack(influenceEpicenter);
		}
		else if (influenceEpicenter.influence.id == BattleItem.DRAGON_BREATH)
		{
			DragonBreath(influenceEpicenter);
		}
		else if (influenceEpicenter.influence.id == BattleItem.SHIELD)
		{
			foreach (JObject jTarget in influenceEpicenter.jTargets)
			{
				string token = (jTarget["token"]).Value<string>();

				RapidEffect re = RapidEffectPool.Instance.GetEffect("UseShieldWithRunes", persons[token].GetCenterPosition(), field.otherObjectsTransform);
				persons[token].PutEffectOver(re);
			}
			HandleTargets(influenceEpicenter.jTargets, influenceEpicenter);
		}
		else if (influenceEpicenter.influence.id == BattleItem.HEAL)
		{
			foreach (JObject jTarget in influenceEpicenter.jTargets)
			{
				string token = (jTarget["token"]).Value<string>();

				RapidEffect re = RapidEffectPool.Instance.GetEffect("Healing", persons[token].GetCenterPosition(), field.otherObjectsTransform);
				persons[token].PutEffectOver(re);
				// Each target is applied at its own effect's "BecomeHealed" event. The jTarget is
				// passed as event data, so each callback receives the target its effect belongs
				// to.
				re.FollowSpecEvent("BecomeHealed", jTarget, delegate (RapidEffect re_, object data)
				{
					JObject jTarget_ = (JObject)data;
					HandleTarget(jTarget_, influenceEpicenter);
				});
			}
		}
		else if (influenceEpicenter.influence.id == BattleItem.SLINGSHOT)
		{
			RapidEffect re = RapidEffectPool.Instance.GetEffect("Slingshot", influenceEpicenter.influence.person.GetCenterPosition(), field.otherObjectsTransform);
			influenceEpicenter.influence.person.PutEffectOver(re);
			Vector3 from = re.transform.position;
			Vector3 to = influenceEpicenter.cell.transform.position;

			// Copying the effect's own z into lookAt keeps the direction inside the x-y plane, so
			// the effect only turns toward the cell on screen.
			Vector3 lookAt = to;
			lookAt.z = re.transform.position.z;
			re.transform.LookAt(lookAt, Vector3.up);
			// The bullet is fired only at the effect's "ShotMoment" event. It uses the from and to
			// positions captured when the effect was placed.
			re.FollowSpecEvent("ShotMoment", influenceEpicenter, delegate (RapidEffect re_, object data)
			{
				InfluenceEpicenter ies = (InfluenceEpicenter)data;
				Bullet bullet = BulletPool.Instance.GetBullet("Slingshot", from, to, ies, field.columnsTransform);

				RegisterBullet(bullet, null);
			});
		}
		else if (influenceEpicenter.influence.id == BattleItem.SHURIKEN)
		{
			InfluenceEpicenter newInfluenceEpicenter = influenceEpicenter;
			foreach (JObject jTarget in newInfluenceEpicenter.jTargets)
			{
				string token = (jTarget["token"]).Value<string>();
				
				Vector3 from = influenceEpicenter.influence.person.GetCenterPosition();
				Vector3 to = persons[token].GetCenterPosition();

				// One Shuriken bullet flies from the influence person to each target, and each
				// carries the same epicenter data.
				Bullet bullet = BulletPool.Instance.GetBullet("Shuriken", from, to, newInfluenceEpicenter, field.columnsTransform);
				RegisterBullet(bullet, null);
			}
		}
		else if (influenceEpicenter.influence.id == BattleItem.ARROW_BLEED)
		{
			// The first step fires the arrow and registers its bullet. The later
			// APPLY_REMAINED_WDOTS step applies targets with no animation.
			if (influenceEpicenter.influence.step == BattleStep.ACTIVATE_AND_INITIALLY_APPLY_WDOTS)
			{
				RapidEffect re = RapidEffectPool.Instance.GetEffect("Arrow", influenceEpicenter.influence.person.GetCenterPosition(), field.otherObjectsTransform);
				influenceEpicenter.influence.person.PutEffectOver(re);

				Vector3 from = re.transform.position;
				Vector3 to = influenceEpicenter.cell.transform.position;

				Vector3 lookAt = to;
				lookAt.z = re.transform.position.z;
				re.transform.LookAt(lookAt, Vector3.up);

				re.FollowSpecEvent("ShotMoment", influenceEpicenter, delegate (RapidEffect re_, object data)
				{
					InfluenceEpicenter ies = (InfluenceEpicenter)data;
					Bullet bullet = BulletPool.Instance.GetBullet("Arrow", from, to, ies, field.columnsTransform);

					// lookAt is the local captured above. Its z is reset to the bullet's depth so
					// the bullet also turns only in the x-y plane.
					lookAt.z = bullet.transform.position.z;
					bullet.transform.LookAt(lookAt, Vector3.up);

					RegisterBullet(bullet, null);
				});

				AudioService.Instance.Play("jagged_arrow");
			}
			else if (influenceEpicenter.influence.step == BattleStep.APPLY_REMAINED_WDOTS)
			{
				HandleTargets(influenceEpicenter.jTargets, influenceEpicenter);
			}
		}
		else if (influenceEpicenter.influence.id == BattleItem.CROSSBOW)
		{
			// This step applies the targets at once, with the same sound the mace uses.
			if (influenceEpicenter.influence.step == BattleStep.ACTIVATE_BUFF_CELL)
			{
				AudioService.Instance.Play("mace_take");

				HandleTargets(influenceEpicenter.jTargets, influenceEpicenter);
			}
			if (influenceEpicenter.influence.step == BattleStep.APPLY_BUFF_EFFECTS_AGAINST_ENEMIES)
			{
				// Each enemy target gets its own crossbow effect over the influence person and its
				// own bolt, fired at that effect's "ShotMoment".
				foreach (JObject jTarget in influenceEpicenter.jTargets)
				{
					string token = (jTarget["token"]).Value<string>();

					RapidEffect re = RapidEffectPool.Instance.GetEffect("Crossbow", influenceEpicenter.influence.person.GetCenterPosition(), field.otherObjectsTransform);
					influenceEpicenter.influence.person.PutEffectOver(re);
					
					Vector3 from = re.transform.position;
					// Building new vectors from only x and y sets z to zero, so the bolt travels
					// in the z = 0 plane.
					from = new Vector3(from.x, from.y);
					Vector3 to = persons[token].GetCenterPosition();
					to = new Vector3(to.x, to.y);

					Vector3 lookAt = to;
					lookAt.z = re.transform.position.z;
					re.transform.LookAt(lookAt, Vector3.up);

					re.FollowSpecEvent("ShotMoment", influenceEpicenter, delegate (RapidEffect re_, object data)
					{
						InfluenceEpicenter ies = (InfluenceEpicenter)data;
						Bullet bullet = BulletPool.Instance.GetBullet("Bolt", from, to, ies, field.columnsTransform);
						
						lookAt.z = bullet.transform.position.z;
						bullet.transform.LookAt(lookAt, Vector3.up);

						RegisterBullet(bullet, null);
					});

					AudioService.Instance.Play("jagged_arrow");
				}
			}
		}
		else if (influenceEpicenter.influence.id == BattleItem.THROWING_KNIVES)
		{
			if (influenceEpicenter.influence.step == BattleStep.ACTIVATE_AND_APPLY_WEAPON_CELL)
			{
				InfluenceEpicenter newInfluenceEpicenter = influenceEpicenter;
				Vector3 from = influenceEpicenter.influence.person.GetCenterPosition();

				Vector3 to;
				// If a person stands on the cell, the knife aims at that person's centre.
				// Otherwise the aim point is pushed five times as far along the same line: from
				// (0,0) and a cell at (2,1), to becomes (10,5), so the knife flies past the empty
				// cell.
				if (influenceEpicenter.cell.GetAttachedPersonsCount() > 0)
				{
					to = influenceEpicenter.cell.GetAttachedPerson(0).GetCenterPosition();
				}
				else
				{
					to = influenceEpicenter.cell.transform.position;
					Vector3 v = to - from;
					to = from + 5f * v;
				}

				Bullet bullet = BulletPool.Instance.GetBullet("Knife", from, to, newInfluenceEpicenter, field.otherObjectsTransform);

				Vector3 lookAt = to;
				
				lookAt.z = bullet.transform.position.z;
				bullet.transform.LookAt(lookAt, Vector3.up);

				// Plain assignment replaces any earlier handler, so arrival only applies this
				// epicenter's targets.
				bullet.onRichTarget = delegate (object bulletData)
				{
					InfluenceEpicenter ies = (InfluenceEpicenter)bulletData;
					HandleTargets(ies.jTargets, ies);
				};
			}
		}
		else if (influenceEpicenter.influence.id == BattleItem.TRAP_MAGNET)
		{
			if (influenceEpicenter.influence.step == BattleStep.ACTIVATE_DEBUFF_CELL)
			{
				InfluenceEpicenter newInfluenceEpicenter = influenceEpicenter;
				// The magnet aims at the cell centre unless a person stands on the cell, in which
				// case it aims at that person.
				Vector3 to = influenceEpicenter.cell.transform.position;

				if (influenceEpicenter.cell.GetAttachedPersonsCount() > 0)
				{
					to = influenceEpicenter.cell.GetAttachedPerson(0).GetCenterPosition();
				}

				Bullet bullet = BulletPool.Instance.GetBullet("Magnet", influenceEpicenter.influence.person.GetCenterPosition(), to, newInfluenceEpicenter, field.otherObjectsTransform);

				bullet.onRichTarget = delegate (object bulletData)
				{
					InfluenceEpicenter ies = (InfluenceEpicenter)bulletData;
					HandleTargets(ies.jTargets, ies);
				};
			}
			else if (influenceEpicenter.influence.step == BattleStep.APPLY_DEBUFF_EFFECTS)
			{
				RapidEffect re = RapidEffectPool.Instance.GetEffect("MagnetBlow", influenceEpicenter.influence.person.GetCenterPosition(), field.otherObjectsTransform);
				// The item attached to the cell at the epicenter coordinates is destroyed. A
				// TrapBullet then flies from that cell back to the influence person.
				Cell onInfluenceCell = field.GetCell(influenceEpicenter.coords.x, influenceEpicenter.coords.y);
				Destroy(onInfluenceCell.AttachedItem.gameObject);

				Bullet bullet = BulletPool.Instance.GetBullet("TrapBullet", onInfluenceCell.transform.position, influenceEpicenter.influence.person.GetCenterPosition(), influenceEpicenter, field.otherObjectsTransform);
				bullet.onRichTarget = delegate (object bulletData)
				{
					InfluenceEpicenter ies = (InfluenceEpicenter)bulletData;

					// On arrival a Trap effect plays at the influence person. At its
					// "DamageMoment" the effect is placed under every target before the targets
					// are applied.
					RapidEffect re_ = RapidEffectPool.Instance.GetEffect("Trap", influenceEpicenter.influence.person.GetCenterPosition(), field.otherObjectsTransform);
					AudioService.Instance.Play("trap");
					re_.FollowSpecEvent("DamageMoment", influenceEpicenter, delegate (RapidEffect re__, object effectData)
					{
						InfluenceEpicenter ies_ = (InfluenceEpicenter)effectData;
						foreach (JObject jTarget in ies_.jTargets)
						{
							string token = (jTarget["token"]).Value<string>();
							persons[token].PutEffectUnderneath(re__);
						}
						// HandleTargets runs once after the loop, so each target is applied once.
						HandleTargets(ies_.jTargets, ies_);
					});
				};
			}
		}
		else if (influenceEpicenter.influence.id == BattleItem.FIREWALL)
		{
			StartCoroutine(Firewall(influenceEpicenter));
		}
		else if (influenceEpicenter.influence.id == BattleItem.PRIZM)
		{
			// Targets are applied at the Prizm effect's "DamageMoment", not when the effect is
			// placed.
			RapidEffect re = RapidEffectPool.Instance.GetEffect("Prizm", influenceEpicenter.influence.person.GetCenterPosition(), field.otherObjectsTransform);
			influenceEpicenter.influence.person.PutEffectOver(re);
			re.FollowSpecEvent("DamageMoment", influenceEpicenter, delegate (RapidEffect re_, object data)
			{
				InfluenceEpicenter ies = (InfluenceEpicenter)data;

				HandleTargets(ies.jTargets, ies);
			});
		}
		else if (influenceEpicenter.influence.id == BattleItem.MIGHT)
		{
			foreach (JObject jTarget in influenceEpicenter.jTargets)
			{
				string token = (jTarget["token"]).Value<string>();

				RapidEffect re_ = RapidEffectPool.Instance.GetEffect("Blessing", persons[token].GetCenterPosition(), field.otherObjectsTransform);
				persons[token].PutEffectOver(re_);
			}

			HandleTargets(influenceEpicenter.jTargets, influenceEpicenter);
		}
		else if (influenceEpicenter.influence.id == BattleItem.PITFALL_TRAP)
		{
			// The trap opens at the epicenter cell. Its effect is put underneath each target at
			// "DamageMoment", and then all targets are applied.
			RapidEffect re = RapidEffectPool.Instance.GetEffect("Trap", influenceEpicenter.cell.transform.position, field.otherObjectsTransform);
			re.FollowSpecEvent("DamageMoment", influenceEpicenter, delegate (RapidEffect re_, object data)
			{
				InfluenceEpicenter ies = (InfluenceEpicenter)data;
				foreach (JObject jTarget in ies.jTargets)
				{
					string token = (jTarget["token"]).Value<string>();
					persons[token].PutEffectUnderneath(re_);
				}
				HandleTargets(ies.jTargets, ies);
			});
		}
		else if (influenceEpicenter.influence.id == BattleItem.MACE)
		{
			if (influenceEpicenter.influence.step == BattleStep.ACTIVATE_BUFF_CELL)
			{
				// Only tutorial battles record which side took the mace, using playerToken to tell
				// the player's person from the enemy's.
				if (battleType == BattleType.Tutorial)
				{
					if (influenceEpicenter.influence.person.token == playerToken)
						playerUsedMace = true;
					else
						enemyUsedMace = true;
				}

				AudioService.Instance.Play("mace_take");

				HandleTargets(influenceEpicenter.jTargets, influenceEpicenter);
			}
			else if (influenceEpicenter.influence.step == BattleStep.APPLY_BUFF_EFFECTS_AGAINST_ENEMIES)
			{
				RapidEffect re = RapidEffectPool.Instance.GetEffect("Club", influenceEpicenter.influence.person.GetCenterPosition(), field.otherObjectsTransform);
				influenceEpicenter.influence.person.PutEffectOver(re);

				AudioService.Instance.Play("mace");

				// The Club effect plays over the attacker, and the targets are applied at its
				// "DamageMoment".
				re.FollowSpecEvent("DamageMoment", influenceEpicenter, delegate (RapidEffect re_, object data)
				{
					InfluenceEpicenter ies = (InfluenceEpicenter)data;
					HandleTargets(ies.jTargets, influenceEpicenter);
				});
			}
		}
	}

	/// <summary>
	/// Burns outward from the epicenter row in waves across at least three columns. Each wave
	/// covers the rows at equal distance above and below the epicenter. Persons on each wave's
	/// cells are matched to targets by token and applied, and then the coroutine waits
	/// timeBetweenFirewallLines.
	/// </summary>
	private IEnumerator Firewall (InfluenceEpicenter influenceEpicenter)
	{
		int scope = (influenceEpicenter.jEpicenter["scope"]).Value <int >();
		JArray jColumns = (JArray)influenceEpicenter.jEpicenter["columns"];
		List <int > cols = jColumns.ToObject <List <int > >();

		// Widens the column list to at least three. If column 0 is present and -1 is not, -1 is
		// prepended; otherwise one past the largest column is appended. For example, [0] becomes
		// [-1,0] and then [-1,0,1], while [3] becomes [3,4,5]. An empty list never matches the
		// first branch, and Max on an empty list throws.
		while (cols.Count < 3)
		{
			if (cols.Contains(0) && !cols.Contains(-1))
			{
				cols.Insert(0, -1);
			}
			else
			{
				cols.Add(cols.Max() + 1);
			}
		}

		List <List <Cell >> waveEdges = new List <List <Cell >>();

		int fieldHeight = field.Height;
		// Offset 0 adds the epicenter row only once, because the downY guard skips it. With
		// epicenter y = 2 and height 5, the waves are rows {2}, {1,3}, {0,4}, {}, {}. Rows off the
		// field are left out, but their empty waves still wait.
		for (int yOffset = 0; yOffset < fieldHeight; ++yOffset)
		{
			int upY = influenceEpicenter.coords.y - yOffset;
			int downY = influenceEpicenter.coords.y + yOffset;

			List <Cell> twoLineCells = new List <Cell>();

			if (upY >= 0)
			{
				foreach (var col in cols)
				{
					twoLineCells.Add(field.GetCell(col, upY));
				}
			}

			if ((yOffset != 0 ) && (downY < fieldHeight))
			{
				foreach (var col in cols)
				{
					twoLineCells.Add(field.GetCell(col, downY));
				}
			}

			// The caster's own cell is removed, so no firewall effect lands on the caster.
			twoLineCells.RemoveAll(delegate(Cell c)
			{
				return c == influenceEpicenter.influence.personCell;
			});

			// Distinct drops repeated cells, so each cell gets only one effect per wave.
			twoLineCells = twoLineCells.Distinct().ToList();
			waveEdges.Add(twoLineCells);
		}

		foreach (var twoLineCells in waveEdges)
		{
			foreach (var cell in twoLineCells)
			{
				RapidEffect firewallEffect = RapidEffectPool.Instance.GetEffect("Firewall", cell.transform.position, field.otherObjectsTransform);

				if (cell.GetAttachedPersonsCount() > 0)
				{
					var attachedPerson = cell.GetAttachedPerson(0);
					attachedPerson.PutEffectOver(firewallEffect);
					bool situationOk = false;
					// Only targets whose token matches the person on this cell are applied here. A
					// person with no matching target gets the effect and a log line only.
					foreach (JObject jTarget in influenceEpicenter.jTargets)
					{
						var tk = (jTarget["token"]).Value<string>();
						if (tk == attachedPerson.token)
						{
							HandleTarget(jTarget, influenceEpicenter);
							situationOk = true;
						}
					}

					if (!situationOk)
					{
						Debug.Log("Bad situation in Firewall! =(");
					}
				}
			}

			yield return new WaitForSeconds(timeBetweenFirewallLines);
		}

	}

	/// <summary>
	/// Effect and sound names are indexed by scope minus the ring number, so ring indices run from
	/// 0 to scope - 1. With three entries in each list, scope must lie between 0 and 3.
	/// </summary>
	private IEnumerator BlizzardBombing(InfluenceEpicenter influenceEpicenter)
	{
		List<string> effectsNames = new List<string>{ "BlizzardBig", "BlizzardSmall", "BlizzardSmall" };
		List<string> soundNames = new List<string> { "explosion_2nd_radius", "explosion_1st_radius", "explosion_1st_radius" };
		yield return StartCoroutine(ShowingEffectsInScope(influenceEpicenter, effectsNames, soundNames, 
			timeBetweenIceExplosions, timeBetweenIceWaves));
	}

	/// <summary>
	/// Plays rings 1 through scope around the epicenter cell. Each ring gets one sound, then one
	/// effect per cell in shuffled order, with a wait after every cell and after every ring. A
	/// scope of 0 builds no rings and plays nothing. Targets are applied when their person's cell
	/// is reached.
	/// </summary>
	private IEnumerator ShowingEffectsInScope(InfluenceEpicenter influenceEpicenter, List<string> effectsNames, 
		List<string> soundNames, float timeBetweenEffects, float timeBetweenWaves)
	{
		int scope = (influenceEpicenter.jEpicenter["scope"]).Value<int>();

		List<List<Cell>> radiuses = new List <List <Cell>>();

		for (int sc = 1; sc <= scope; ++sc)
		{
			PointXY point = field.GetXY(influenceEpicenter.cell);
			List<Cell> cells = field.GetCellsAtRadius(point.x, point.y, sc);
			// Shuffling makes the cells within one ring go off in random order, while the rings
			// themselves stay in order from inner to outer.
			Utils.RandomListShuffle(cells);
			radiuses.Add(cells);
		}

		for (int i = 0; i < radiuses.Count; ++i)
		{
			int currentScope = i + 1;
			// The outermost ring uses index 0. For carpet bombing with scope 3, rings 1, 2 and 3
			// use indices 2, 1 and 0, which give Middle, Middle and Small.
			AudioService.Instance.Play(soundNames[scope - currentScope]);
			foreach (var cell in radiuses[i])
			{
				var effectName = effectsNames[scope - currentScope];
				RapidEffect explosionEffect = RapidEffectPool.Instance.GetEffect(effectName, cell.transform.position, field.otherObjectsTransform);
				Debug.Log("Cell x = " + field.GetXY(cell).x + ", y = " + field.GetXY(cell).y + ", effect_name = " + effectName);
				if (cell.GetAttachedPersonsCount() > 0)
				{
					var attachedPerson = cell.GetAttachedPerson(0);
					attachedPerson.PutEffectOver(explosionEffect);
					bool situationOk = false;
					foreach (JObject jTarget in influenceEpicenter.jTargets)
					{
						var tk = (jTarget["token"]).Value<string>();
						if (tk == attachedPerson.token)
						{
							HandleTarget(jTarget, influenceEpicenter);
							situationOk = true;
						}
					}

					if (!situationOk)
					{
						Debug.Log("Bad situation in CarpetBombing! =(");
					}
				}

				// The wait runs after every cell, including cells with no person, so a wider ring
				// takes longer to finish.
				yield return new WaitForSeconds(timeBetweenEffects);
			}

			yield return new WaitForSeconds(timeBetweenWaves);
		}
	}

	private IEnumerator CarpetBombing(InfluenceEpicenter influenceEpicenter)
	{
		List<string> effectsNames = new List<string> { "CarpetBombing_Small", "CarpetBombing_Middle", "CarpetBombing_Middle" };
		List<string> soundNames = new List<string> { "explosion_2nd_radius", "explosion_1st_radius", "explosion_1st_radius" };
		yield return StartCoroutine(ShowingEffectsInScope(influenceEpicenter, effectsNames, soundNames,
			timeBetweenExplosions, timeBetweenWavesExplosions));
	}

	/// <summary>
	/// Places a lightning cloud at horizontal position 0, at the top of the camera view. The
	/// epicenter is stored as the cloud's data and passed back to both callbacks. The targets are
	/// applied only in the onRay callback.
	/// </summary>
	private void LightingAttack(InfluenceEpicenter influenceEpicenter)
	{
		Camera cam = BattleCamera.Instance.GetComponent<Camera>();
		float top = cam.transform.position.y + cam.orthographicSize;
		RapidEffect lightningCloudEffect = RapidEffectPool.Instance.GetEffect("LightningCloud", new Vector3(0, top, 0), field.otherObjectsTransform);

		LightningCloud lcloud = lightningCloudEffect.GetComponent<LightningCloud>();
		lcloud.data = influenceEpicenter;

		lcloud.onFlashInClouds = delegate (object data, LightningCloud lcloud_)
		{
			InfluenceEpicenter ies = (InfluenceEpicenter)data;
			// The flash keeps the cloud's height and depth but moves to the target cell's x, so it
			// appears directly above the cell.
			Vector3 lindingPos = lcloud_.transform.position;
			lindingPos.x = ies.cell.transform.position.x;
			RapidEffect lightningCloudFlashEffect = RapidEffectPool.Instance.GetEffect("LightningCloudFlash", lindingPos, field.otherObjectsTransform);
		};

		lcloud.onRay = delegate (object data)
		{
			InfluenceEpicenter ies = (InfluenceEpicenter)data;
			RapidEffect lightingRayEffect = RapidEffectPool.Instance.GetEffect("LightingRay", ies.cell.transform.position, field.otherObjectsTransform);
			// The ray is put over the person on the cell if there is one. All targets are then
			// applied at once, whether or not a person stands there.
			if (ies.cell.GetAttachedPersonsCount() > 0)
			{
				var attachedPerson = ies.cell.GetAttachedPerson(0);
				attachedPerson.PutEffectOver(lightingRayEffect);
			}
			HandleTargets(ies.jTargets, ies);
		};
	}

}
