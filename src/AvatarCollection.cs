/*
 * Loads avatar sprites from Resources and caches them by a key built from face id, gender and
 * color. Get builds the key; on a cache miss it builds a resource path, loads the sprite and
 * stores the result. PlayerFace reads the player's face and skin ids on each access and calls Get
 * again only when either id changes or no sprite is held.
 */
using UnityEngine;
using System.Collections.Generic;

public static class AvatarCollection
{
    /// <summary>
    /// Keyed by optional "red" prefix, then "m" or "f", then the face id or "default"; for example
    /// id 5, gender 2, red gives "redf5". A failed load is stored as null too, so later calls
    /// return null without retrying.
    /// </summary>
    private static Dictionary<string, Sprite> avatars = new Dictionary<string, Sprite>(20);

    public static Sprite PlayerFace
    {
        get
        {
            int? id = Player.Instance.state.selfInfo.faceId;
            int? skin = Player.Instance.state.selfInfo.skinId;

            // A null playerFace also forces a new Get call.
            if (id != playerfaceId || skin != playerGenderId || playerFace == null)
            {
                playerfaceId = id;
                playerGenderId = skin;
                playerFace = Get(playerfaceId, playerGenderId);
            }

            return playerFace;
        }
    }

    static Sprite playerFace;
    static int? playerfaceId = null;
    static int? playerGenderId = null;

    public static Sprite Get(int? id, int? gender, bool red = false, bool defaultAvatar = false)
    {

        // A missing id always falls back to the default key.
        defaultAvatar |= !id.HasValue;

        string key = defaultAvatar ? "default" : id.Value.ToString();
        if (gender.HasValue){
            // Gender 1 maps to "m" and every other value to "f"; a null gender is treated as "m".
            key = (gender.Value == 1 ? "m" : "f") + key;
        } else {
            key = "m" + key;
        }

        if (red) {
            key = "red" + key;
        }

        if (!avatars.ContainsKey (key)) 
        {
            // With no id, the face id comes from Balance's default face.
            int avatarId = id.HasValue ? id.Value : SingletonMonoBehaviour<Balance>.Instance.GetDefaultFaceId ();
            int gen = gender.HasValue ? gender.Value : 1;
            string genString = gen == 1 ? "m" : "f";
            string resourcePath = red ? string.Format ("Avatars/AvatarRed_{0}_{1}", genString, avatarId) : string.Format ("Avatars/AvatarBlue_{0}_{1}", genString, avatarId);
            Sprite avatar = Resources.Load<Sprite> (resourcePath);

            avatars.Add (key, avatar);

            return avatar;
        } 
        else
        {
            return avatars [key];
        }
    }

}
