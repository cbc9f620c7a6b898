// Small working replacement of Seasonality (an optional mod), written from Selnovia's reflective calls.
namespace Seasonality
{
    /// <summary>The current season, moved on every SeasonDays in-game days.</summary>
    public static partial class SeasonTime
    {
        private static int s_since = -1;

        public static Season GetCurrentSeason()
        {
            return SeasonalityPlugin.CurrentSeason != null ? SeasonalityPlugin.CurrentSeason.Value : Season.Summer;
        }

        /// <summary>Once a season has lasted its days, the next one begins.</summary>
        public static void Tick()
        {
            if (EnvMan.instance == null || SeasonalityPlugin.CurrentSeason == null)
            {
                return;
            }
            int day = EnvMan.instance.GetDay();
            if (s_since < 0 || day < s_since)
            {
                s_since = day;
            }
            if (SeasonalityPlugin.SeasonDays.Value > 0 && day - s_since >= SeasonalityPlugin.SeasonDays.Value)
            {
                s_since = day;
                SeasonalityPlugin.CurrentSeason.Value = (Season)(((int)GetCurrentSeason() + 1) % 4);
                SeasonalityPlugin.Log.LogInfo("Seasonality: " + GetCurrentSeason() + " begins");
            }
        }
    }
}
