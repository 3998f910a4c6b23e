/*
 * Reports level 1. Apply uses the given level and enables 8x antialiasing for any level other than
 * 0, with 30 fps, vsync off and one-bone skinning.
 */
using UnityEngine;

public class QualityStandalone : IQuality
{
    public int GetLevel { get
        {
            return 1;
        }
    }

    public void Apply(int level)
    {
        Application.targetFrameRate = 30;
        QualitySettings.blendWeights = BlendWeights.OneBone;
        QualitySettings.vSyncCount = 0;
        QualitySettings.antiAliasing = level == 0 ? 0 : 8;
		QualitySettings.SetQualityLevel(level);
    }
}
