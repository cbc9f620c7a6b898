namespace Selnovia
{
    /// <summary>A creature's inborn trait; the numbers are saved (cb_traits), Mighty is the rare one.</summary>
    public enum Trait
    {
        /// <summary>
        /// These numbers are saved, so a value must never be renumbered or reused.
        /// </summary>
        Swift = 1,
        Sturdy = 2,
        Ferocious = 3,
        Vigorous = 4,
        QuickLearner = 5,
        Loyal = 6,
        GlassCannon = 7,
        Regenerating = 8,
        Attuned = 9,
        Mighty = 10,
    }
}
