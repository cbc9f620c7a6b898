namespace Selnovia
{
    /// <summary>A chat channel; the first values match the game's talker types cast by ChatWindowPlayerLine.</summary>
    public enum Chan
    {
        /// <summary>
        /// Renumbering or reordering these breaks the cast to the game's talker types.
        /// </summary>
        Local = 0,
        Server = 1,
        Guild = 2,
        Whisper = 3,
        System = 4,
    }
}
