/*
 * Static values that persist across scene loads. One scene leaves battle, chest, tutorial and
 * login results here for the next scene to read. Nothing here resets them.
 */
using System.Collections.Generic;

public static class SceneBridge 
{
    public static bool ReturnedFromBattle { get; set; }
    public static int BattleWinCount { get; set; }
    public static int ArenaCoinsReward { get; set; }
    public static bool AutoRelogin { get; set; }

    public static bool ReturnedFromTrainingCamp { get; set; }

    public static List<int> FinishedTutorialSteps = new List<int>();
    public static int RecievedChestType { get; set; }
    public static int RecievedChestSlot { get; set; }
    public static Scene PreviousScene { get; set; }
}
