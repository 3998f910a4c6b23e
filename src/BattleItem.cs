/// <summary>
/// Card and environment item ids, as the server and the CardParams balance rows number them.
/// </summary>
public enum BattleItem {
	UNDEFINED = 0,
	FIREBALL = 1,
	SLINGSHOT = 2,
	SHURIKEN = 3,
	CROSSBOW = 4,
	THROWING_KNIVES = 5,
	ARROW_BLEED = 6,
	EXPLOSION = 7,
	TICKING_BOMB = 8,
	BLIZZARD = 9,
	STORM = 10,
	FIREWALL = 11,
	PRIZM = 12,
	HEAL = 13,
	SHIELD = 14,
	DRAGON_BREATH = 15,
	REFLECTION = 16,
	MACE = 17,
	MIGHT = 18,
	VULNERABILITY = 19,
	TRAP_MAGNET = 20,
	PITFALL_TRAP = 21,
	TOTEM_RAGE_POTION = 22,
	ENVIRONMENT_OVERCLOCKING = 23
}
