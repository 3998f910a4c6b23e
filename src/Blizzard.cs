/*
 * Plays the shard particle system, or shakes the battle camera with the configured quake kind.
 */
using UnityEngine;

public class Blizzard : MonoBehaviour
{
	public ParticleSystem shardsPs;
	public Quake quakeOnAnimationEvent;

	private void EmitShards()
	{
		shardsPs.Play();
	}

	private void Quake()
	{
		SingletonMonoBehaviour<BattleCamera>.Instance.Quake(quakeOnAnimationEvent);
	}
}
