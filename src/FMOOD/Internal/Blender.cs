using UnityEngine;

namespace FMOOD.Internal
{
    /// <summary>
    /// Linear crossfade across a range: fadeIn runs from 0 at min to 1 at max, fadeOut is its
    /// complement. Outside the range both hold their end values; an empty range switches at max.
    /// </summary>
    public class Blender
    {
        public void Blend(float parameter, Range range, out float fadeOut, out float fadeIn)
        {
            if (range.max > range.min)
                fadeIn = Mathf.Clamp01((parameter - range.min) / (range.max - range.min));
            else
                fadeIn = parameter >= range.max ? 1.0f : 0.0f;
            fadeOut = 1.0f - fadeIn;
        }
    }
}
