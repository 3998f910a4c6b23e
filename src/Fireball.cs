/*
 * A PlainBullet with no changes, flying straight to its target.
 */
using UnityEngine;

public class Fireball : PlainBullet
{
}
