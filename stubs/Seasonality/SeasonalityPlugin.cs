// Small working replacement of Seasonality (an optional mod), written from Selnovia's reflective calls.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Seasonality
{
    public enum Season
    {
        Spring,
        Summer,
        Fall,
        Winter
    }

    /// <summary>The plug-in: the season setting, the timer that moves it on, and the foliage textures that follow it.</summary>
    [BepInPlugin("RustyMods.Seasonality", "Seasonality", "3.0.0")]
    public partial class SeasonalityPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<Season> CurrentSeason;
        public static ConfigEntry<int> SeasonDays;
        public static ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Seasonality");

        public void Awake()
        {
            Log = Logger;
            CurrentSeason = Config.Bind("1 - General", "Season", Season.Summer, "The season now; the timer moves it on.");
            SeasonDays = Config.Bind("1 - General", "Season Length (days)", 5, "In-game days a season lasts (0 = it only changes by hand).");
        }

        public void Update()
        {
            SeasonTime.Tick();
            TextureReplacer.Tick();
        }
    }
}
