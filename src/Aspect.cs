namespace Selnovia
{
    /// <summary>A creature's element; the numbers are saved (cb_aspect), so keep them.</summary>
    public enum Aspect
    {
        None = 0,
        Fire = 1,
        Frost = 2,
        Water = 3,
        Electric = 4,
        Poison = 5,
        Dark = 6,
        Nature = 7,
        Stone = 8,
        Beast = 9,
        Arcane = 10,
    }
}
