/*
 * Always reports and applies level 1, ignoring the level argument, with 30 fps, vsync off and
 * one-bone skinning.
 */
using UnityEngine;

public class QualityDefault : IQuality
{
    public int GetLevel { get { return 1; } }

    public void Apply(int level)
    {
        Application.targetFrameRate = 30;
        QualitySettings.blendWeights = BlendWeights.OneBone;
        QualitySettings.vSyncCount = 0;
		QualitySettings.SetQualityLevel(1);
    }
}
