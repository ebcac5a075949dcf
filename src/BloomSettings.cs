/*
 * The values that BloomComponent reads for each pass: how bright a pixel must be to glow, how
 * wide the blur is, and how strong and saturated the glow and the original scene are when they
 * are combined.
 */
namespace PigsCantFly
{
    public class BloomSettings
    {
        /// <summary>
        /// Pixels brighter than this (0 to 1) are kept by the extract pass.
        /// </summary>
        public readonly float BloomThreshold;

        /// <summary>
        /// Width of the gaussian blur, in texels of the half-size targets.
        /// </summary>
        public readonly float BlurAmount;

        public readonly float BloomIntensity;
        public readonly float BaseIntensity;
        public readonly float BloomSaturation;
        public readonly float BaseSaturation;

        public BloomSettings(float bloomThreshold, float blurAmount, float bloomIntensity, float baseIntensity,
            float bloomSaturation, float baseSaturation)
        {
            BloomThreshold = bloomThreshold;
            BlurAmount = blurAmount;
            BloomIntensity = bloomIntensity;
            BaseIntensity = baseIntensity;
            BloomSaturation = bloomSaturation;
            BaseSaturation = baseSaturation;
        }

        public static BloomSettings[] PresetSettings =
        {
            new BloomSettings(0.25f, 4, 1.25f, 1, 1, 1),
        };
    }
}
