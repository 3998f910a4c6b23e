/*
 * Leaderboard data types. LeaderBoardItemData holds one row as plain fields.
 * LeaderBoardItemDescriptionView pairs a row with its sprites and notifies listeners when a new
 * avatar arrives. LeaderBoard groups the views with the player's index.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

public class LeaderBoard
{
    public int playerIndex;
    public List<LeaderBoardItemDescriptionView> items = new List<LeaderBoardItemDescriptionView>();
}

public class LeaderBoardItemData
{	
    public int rating;

    public string nickname;
    public int level;
    public int? face_id;
	public int? skin_id;
    public int position;

    public string country_code = string.Empty;
    public string avatar_url = string.Empty;
    public int player_id;

    public LeaderBoardItemData(){}

    /// <summary>
    /// Copies every field from clone except position, which comes from the argument, so one row can
    /// be reused at another rank.
    /// </summary>
    public LeaderBoardItemData(LeaderBoardItemData clone, int position){  
        rating       = clone.rating;
        nickname     = clone.nickname;
        level        = clone.level;
        face_id       = clone.face_id;
		skin_id       = clone.skin_id;
        this.position = position;
        country_code = clone.country_code;
        avatar_url = clone.avatar_url;
        player_id = clone.player_id;
    }

    public override string ToString()
    {
        return string.Format("rate {0} nickname {1} level {2} position {3} country_code {4} avatar_url {5}", rating, nickname, level, position, country_code, avatar_url);
    }
}

public class LeaderBoardItemDescriptionView
{
    public LeaderBoardItemData data = new LeaderBoardItemData();

    public Sprite avatar;
    public Sprite background;
    public Sprite flag;
    public Sprite face;

    public bool ownerPlayer;
    public bool placeDown;

    /// <summary>
    /// Starts with an empty handler, so calling it with no subscribers does not throw.
    /// </summary>
    public event Action onUpdate = () => {};

    /// <summary>
    /// A loaded avatar takes priority, and face is the fallback.
    /// </summary>
    public Sprite Avatar { get { return avatar ?? face; } }

    /// <summary>
    /// A null sprite is ignored and fires no event; otherwise the avatar is stored, and listeners
    /// are notified only when condition is true.
    /// </summary>
    public void Update(Sprite avatar, bool condition)
    {
        if (avatar == null)
        {
            return;
        }

        this.avatar = avatar;

        if (condition){
            onUpdate();
        }
    }
}
