/*
 * Recolours the scene for the biome the local player stands in. A postfix on EnvMan.SetEnv calls
 * AfterSetEnv, which looks up that biome's palette, eases one shared working palette toward it and
 * tints fog, sun fog, ambient and directional light toward it while keeping their brightness. Tick
 * hands the same eased palette to MythicLights, MythicAmbience and MythicWisps. The working
 * palette is created only by AfterSetEnv, so until SetEnv has run with the look on and a player
 * present, those consumers get null or an off flag.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Each biome has its own fog, ambient/directional light and set of drifting motes, and the look eases between
    // them as you walk. The whole thing rides on the world's own day/night curve (the EnvMan).
    public static class MythicRealm
    {
        public class Palette
        {
            public Color FogDay, FogNight, Ambient, Sun, MoteA, MoteB;
            public float RateDay, RateNight;
            /// <summary>
            /// Entries that do not set Size, Rise or Wander keep these defaults; Meadows, for
            /// example, keeps Size 0.05 to 0.14 and Wander 0.35.
            /// </summary>
            public Vector2 Size = new Vector2(0.05f, 0.14f);
            public float Rise = 0f, Wander = 0.35f;
        }
        /// <summary>
        /// Target falls back to the Meadows entry for any biome missing here, so that entry must
        /// stay or the fallback lookup throws.
        /// </summary>
        public static readonly Dictionary<Heightmap.Biome, Palette> Palettes = new Dictionary<Heightmap.Biome, Palette>
        {
            [Heightmap.Biome.Meadows]    = new Palette { FogDay=C(0.72f,0.60f,0.96f), FogNight=C(0.26f,0.17f,0.46f), Ambient=C(0.82f,0.70f,1.00f), Sun=C(1.00f,0.86f,0.96f), MoteA=C(1.7f,1.35f,0.50f), MoteB=C(1.25f,0.60f,1.70f), RateDay=10, RateNight=32, Rise=0.08f },
            [Heightmap.Biome.BlackForest]= new Palette { FogDay=C(0.62f,0.58f,0.52f), FogNight=C(0.12f,0.11f,0.14f), Ambient=C(1.00f,0.95f,0.88f), Sun=C(1.00f,0.96f,0.88f), MoteA=C(0.45f,1.20f,1.90f), MoteB=C(0.60f,1.60f,1.40f), RateDay=8, RateNight=30, Size=new Vector2(0.12f,0.30f), Wander=0.6f },
            [Heightmap.Biome.Swamp]      = new Palette { FogDay=C(0.34f,0.66f,0.40f), FogNight=C(0.07f,0.22f,0.12f), Ambient=C(0.60f,0.95f,0.62f), Sun=C(0.90f,1.00f,0.80f), MoteA=C(0.6f,1.9f,0.7f), MoteB=C(0.4f,1.4f,1.2f), RateDay=8, RateNight=30, Size=new Vector2(0.14f,0.32f), Wander=0.7f },
            [Heightmap.Biome.Mountain]   = new Palette { FogDay=C(0.76f,0.86f,1.00f), FogNight=C(0.20f,0.25f,0.46f), Ambient=C(0.82f,0.90f,1.05f), Sun=C(0.95f,0.97f,1.05f), MoteA=C(1.5f,1.7f,2.1f), MoteB=C(1.1f,1.4f,2.2f), RateDay=18, RateNight=26, Size=new Vector2(0.03f,0.08f), Rise=-0.15f },
            [Heightmap.Biome.Plains]     = new Palette { FogDay=C(1.00f,0.80f,0.66f), FogNight=C(0.34f,0.20f,0.26f), Ambient=C(1.05f,0.90f,0.80f), Sun=C(1.05f,0.88f,0.76f), MoteA=C(1.8f,1.3f,0.5f), MoteB=C(1.7f,0.9f,0.7f), RateDay=24, RateNight=14, Size=new Vector2(0.03f,0.07f), Rise=0.05f },
            [Heightmap.Biome.Mistlands]  = new Palette { FogDay=C(0.60f,0.45f,0.92f), FogNight=C(0.20f,0.10f,0.36f), Ambient=C(0.86f,0.70f,1.10f), Sun=C(0.95f,0.80f,1.05f), MoteA=C(1.4f,0.6f,2.1f), MoteB=C(0.7f,1.0f,2.1f), RateDay=18, RateNight=42, Size=new Vector2(0.08f,0.22f), Wander=0.5f },
            [Heightmap.Biome.AshLands]   = new Palette { FogDay=C(1.00f,0.45f,0.62f), FogNight=C(0.34f,0.10f,0.25f), Ambient=C(1.05f,0.70f,0.85f), Sun=C(1.05f,0.75f,0.86f), MoteA=C(2.1f,0.8f,1.7f), MoteB=C(2.2f,1.1f,0.4f), RateDay=24, RateNight=38, Size=new Vector2(0.03f,0.09f), Rise=0.60f, Wander=0.5f },
            [Heightmap.Biome.DeepNorth]  = new Palette { FogDay=C(0.70f,0.95f,1.00f), FogNight=C(0.15f,0.30f,0.40f), Ambient=C(0.80f,1.00f,1.05f), Sun=C(0.92f,1.00f,1.05f), MoteA=C(0.8f,1.8f,2.1f), MoteB=C(1.4f,1.6f,2.2f), RateDay=16, RateNight=30, Size=new Vector2(0.03f,0.08f), Rise=-0.12f },
            [Heightmap.Biome.Ocean]      = new Palette { FogDay=C(0.40f,0.62f,0.86f), FogNight=C(0.08f,0.15f,0.30f), Ambient=C(0.70f,0.88f,1.02f), Sun=C(0.92f,0.98f,1.04f), MoteA=C(0.5f,1.6f,2.0f), MoteB=C(0.4f,1.9f,1.4f), RateDay=3, RateNight=18, Wander=0.3f },
        };
        /// <summary>
        /// With no config entry bound, the look counts as on.
        /// </summary>
        public static bool On => Plugin.MythicLook == null || Plugin.MythicLook.Value;
        /// <summary>
        /// Defaults to 1 and is clamped to 0..1, so a configured 1.5 acts as 1.
        /// </summary>
        private static float Strength => Plugin.MythicStrength == null ? 1f : Mathf.Clamp01(Plugin.MythicStrength.Value);

        private static Color C(float r, float g, float b) { return new Color(r, g, b, 1f); }

        private static Palette Target()
        {
            // The position falls back from the player to the main camera, then to the world
            // origin.
            Vector3 p = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : (Camera.main != null ? Camera.main.transform.position : Vector3.zero);
            var b = WorldGenerator.instance == null ? Heightmap.Biome.Meadows : WorldGenerator.instance.GetBiome(p);
            // Recorded even when the biome has no palette, for the periodic log line in Tick.
            s_biome = b;
            Palette pal; if (!Palettes.TryGetValue(b, out pal)) pal = Palettes[Heightmap.Biome.Meadows];
            return pal;
        }

        // The palette currently shown, eased toward the one of the biome we are in.
        private static Palette s_cur;
        /// <summary>
        /// Eases every field at once by the same factor k, so the whole look moves together.
        /// </summary>
        private static void Blend(float dt)
        {
            var want = Target();
            // The first call snaps to a copy rather than easing from nothing; copying keeps the
            // lerps below from overwriting the shared table entry.
            if (s_cur == null) { s_cur = Copy(want); return; }
            // Frame-rate independent: one 1 s step gives k ≈ 0.45, and two 0.5 s steps each leave
            // 0.741 of the gap, which is 0.549 overall, the same as one 1 s step.
            float k = 1f - Mathf.Exp(-dt * 0.6f);
            s_cur.FogDay = Color.Lerp(s_cur.FogDay, want.FogDay, k);
            s_cur.FogNight = Color.Lerp(s_cur.FogNight, want.FogNight, k);
            s_cur.Ambient = Color.Lerp(s_cur.Ambient, want.Ambient, k);
            s_cur.Sun = Color.Lerp(s_cur.Sun, want.Sun, k);
            s_cur.MoteA = Color.Lerp(s_cur.MoteA, want.MoteA, k);
            s_cur.MoteB = Color.Lerp(s_cur.MoteB, want.MoteB, k);
            s_cur.RateDay = Mathf.Lerp(s_cur.RateDay, want.RateDay, k);
            s_cur.RateNight = Mathf.Lerp(s_cur.RateNight, want.RateNight, k);
            s_cur.Size = Vector2.Lerp(s_cur.Size, want.Size, k);
            s_cur.Rise = Mathf.Lerp(s_cur.Rise, want.Rise, k);
            s_cur.Wander = Mathf.Lerp(s_cur.Wander, want.Wander, k);
        }
        /// <summary>
        /// Every Palette field must be listed here and in Blend, or s_cur keeps that field's
        /// default.
        /// </summary>
        private static Palette Copy(Palette p)
        {
            return new Palette { FogDay=p.FogDay, FogNight=p.FogNight, Ambient=p.Ambient, Sun=p.Sun, MoteA=p.MoteA, MoteB=p.MoteB, RateDay=p.RateDay, RateNight=p.RateNight, Size=p.Size, Rise=p.Rise, Wander=p.Wander };
        }

        // Tint a colour towards the target but keep its brightness, so the areas stay as lit as the engine made them.
        private static float Lum(Color c) { return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b; }
        /// <summary>
        /// Example: orig grey 0.5, tint pure red, amount 0.7 gives a red of about 1.80 and green
        /// and blue of 0.15, whose luminance is still 0.5.
        /// </summary>
        private static Color Tint(Color orig, Color tint, float amount)
        {
            // The floor avoids dividing by zero when the tint is black.
            float l = Lum(orig), lt = Mathf.Max(0.0001f, Lum(tint));
            Color c = tint * (l / lt); c.a = orig.a;
            return Color.Lerp(orig, c, amount);
        }

        internal static void AfterSetEnv(EnvMan env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
        {
            // Returning before Blend pauses the easing, so it resumes from the last shown palette.
            if (!On || Player.m_localPlayer == null) { return; }
            Blend(dt);
            float s = Strength;
            // Dawn and dusk count as half a day.
            float day01 = Mathf.Clamp01(dayInt + 0.5f * (morningInt + eveningInt));
            // With dayInt 0 and morningInt 1, day01 is 0.5, halfway between night and day fog.
            Color fog = Color.Lerp(s_cur.FogNight, s_cur.FogDay, day01);
            RenderSettings.fogColor = Tint(RenderSettings.fogColor, fog, 0.70f * s);
            // The sun fog uses the fog colour pulled 40% toward the sun tint.
            env.m_sunFogColor = Tint(env.m_sunFogColor, Color.Lerp(fog, s_cur.Sun, 0.40f), 0.60f * s);
            RenderSettings.ambientLight = Tint(RenderSettings.ambientLight, s_cur.Ambient, 0.50f * s);
            // The directional light may be absent, so it is only tinted when set.
            if (env.m_dirLight != null) env.m_dirLight.color = Tint(env.m_dirLight.color, s_cur.Sun, 0.35f * s);
        }

        /// <summary>
        /// This and s_nextWispErr are Time.time deadlines that throttle logging.
        /// </summary>
        private static float s_nextBiomeLog;
        private static Heightmap.Biome s_biome = Heightmap.Biome.None;

        private static float s_nextWispErr;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Lights also need their own config switch, an outdoor player and an eased palette to
            // exist.
            bool on = On && (Plugin.MythicLights == null || Plugin.MythicLights.Value) && p != null && !p.InInterior() && s_cur != null;
            bool night = EnvMan.IsNight();
            MythicLights.Tick(on, s_cur, Strength, night);
            // Ambience ignores the lights switch and interiors and gets null only when the look is
            // off or there is no player.
            MythicAmbience.Tick(On && p != null ? s_cur : null);
            // Wisp errors are swallowed and logged at most once per 30 s, so Tick still reaches
            // the biome log.
            try { MythicWisps.Tick(s_cur, night); }
            catch (Exception e) { if (Time.time > s_nextWispErr) { s_nextWispErr = Time.time + 30f; Plugin.Log.LogWarning("mythic wisps: " + e); } }
            // Logged at most once every 120 s, and only while the lights are active.
            if (on && Time.time > s_nextBiomeLog) { s_nextBiomeLog = Time.time + 120f; Plugin.Log.LogInfo(string.Format("mythic realm: {0}, {1}", s_biome, night ? "night" : "day")); }
        }

    }

    // Run after the world's own look is applied, so the tint wins.
    [HarmonyPatch(typeof(EnvMan), "SetEnv")]
    public static class MythicRealmSky
    {
        /// <summary>
        /// Priority.Last puts this after other postfixes, so the tint is applied on top of their
        /// changes.
        /// </summary>
        [HarmonyPostfix][HarmonyPriority(Priority.Last)]
        private static void Postfix(EnvMan __instance, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
        {
            // Exceptions are swallowed; one is logged only when it happens on a frame whose count
            // is a multiple of 900.
            try { MythicRealm.AfterSetEnv(__instance, dayInt, nightInt, morningInt, eveningInt, dt); }
            catch (Exception e) { if (Time.frameCount % 900 == 0) Plugin.Log.LogWarning("mythic realm: " + e.Message); }
        }
    }
}
