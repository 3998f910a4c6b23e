/*
 * Serializable record of one owned card (id, level, copy count, place and new flag), whose rarity
 * the constructor looks up from Balance by id.
 */
using System;
using UnityEngine;

[Serializable]
public struct CardState
{
    public bool isNew;
    public int id;
    public CardPlace place;
    public int level;
    public int count;
    public CardRarity rarity;
    public CardState(int id, int level, int count, CardPlace place, bool isNew)
    {
        this.isNew = isNew;
        this.id = id;
        this.level = level;
        this.count = count;
        this.place = place;
        this.rarity = SingletonMonoBehaviour<Balance>.Instance.GetCardRarity(id);
        // A card whose id Balance reports as Undefined is stored as Common.
        if (rarity == CardRarity.Undefined)
            this.rarity = CardRarity.Common;
    }
}
