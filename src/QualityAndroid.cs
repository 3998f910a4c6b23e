/*
 * Reports level 1 on devices with more than 512 MB of system memory and 0 otherwise. Apply caps
 * the frame rate at 30, turns off vsync and antialiasing, and uses one-bone skinning before
 * switching to the given level.
 */
using System;
using UnityEngine;
using Object = System.Object;

public class QualityAndroid : IQuality
{
    public int GetLevel
    {
        get
        {
            if (SystemInfo.systemMemorySize > 512)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }

    public void Apply(int level)
    {
        Application.targetFrameRate = 30;
        QualitySettings.vSyncCount = 0;
        QualitySettings.blendWeights = BlendWeights.OneBone;
        QualitySettings.antiAliasing = 0;
		QualitySettings.SetQualityLevel(level);
    }
}
