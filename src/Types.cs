/*
 * Declares shared enums and click-handler delegate types; each enum ends with Count, whose default
 * value equals the number of entries before it.
 */
namespace PigsCantFly
{
    public enum Sounds
    {
        BadLanding,
        Boost,
        Chime,
        Click,
        Flap,
        Glide,        
        GameOver,
        Hit,
        MagnetLoop,
        NewHighscore,
        NoMoney,
        Oink,
        PerfectSlide,
        Pop,
        Squee,
        TimeWarning,
        TripleChime,
        Upgrade,
        /// <summary>
        /// Count is 18 here; new sounds go above it to keep that true.
        /// </summary>
        Count,
    }

    /// <summary>
    /// Handlers receive the TextButton that was clicked.
    /// </summary>
    public delegate void TextButtonClicked(TextButton item);

    public enum UnlockableTypes
    {
        firstBoost,
        secondBoost,
        thirdBoost,
        firstGlide,
        secondGlide,
        thirdGlide,
        firstMagnet,
        secondMagnet,
        thirdMagnet,
        /// <summary>
        /// Count is 9 here, three tiers each for boost, glide and magnet.
        /// </summary>
        Count,
    }

    public delegate void UpgradeButtonClicked(UpgradeButton item);
}
