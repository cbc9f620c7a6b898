/*
 * Entry point of the Selnovia BepInEx plugin, which the Unity scene runs as a component. Awake
 * binds every setting into the public static config fields that the rest of the mod reads, then
 * ServerSync marks most of them as server-controlled. It then hooks item, effect and setup
 * registrations onto Jotunn's vanilla-prefab event, registers console commands, applies all
 * Harmony patches and installs the license component. Once loaded, Update and OnGUI call each
 * gameplay and HUD system once per frame or GUI event, in a fixed order. Instance, Log and the
 * config fields are the state shared with the other classes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// BepInDependency makes BepInEx load Jotunn before this plugin, so Jotunn's managers and
    /// events exist when Awake runs. NetworkCompatibility is Jotunn's connection check: with
    /// EveryoneMustHaveMod and Minor strictness, a server and client can only connect if both have
    /// the mod and their versions match in major and minor number.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the BepInEx plugin id, which also names this plugin's config file, and as the
        /// Harmony instance id at the end of Awake. Changing it starts a fresh config file and
        /// gives the patches a different owner id.
        /// </summary>
        public const string Guid = "valbevo.selnovia";
        public const string Name = "Selnovia";
        /// <summary>
        /// Under the Minor strictness above, a bump from 0.1.0 to 0.1.1 still lets peers connect,
        /// but 0.2.0 does not connect with 0.1.x.
        /// </summary>
        public const string Version = "0.1.0";

        /// <summary>
        /// Set at the start of Awake, so it stays null for any caller that runs before this
        /// component has woken.
        /// </summary>
        public static Plugin Instance;
        /// <summary>
        /// Assigned from BepInEx's per-plugin Logger in Awake. ServerSync and RegisterEffectsOnce
        /// write through it, so it must be set before either one runs.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// Each of these fields is bound once in Awake and never reassigned afterwards. Readers
        /// should read .Value at the moment of use, because the value can change at runtime through
        /// a config file reload, a config manager, or Jotunn server sync. Before Awake every field
        /// is null.
        /// </summary>
        public static ConfigEntry<float> CaptureChanceFullHealth, CaptureChanceNearDeath;
        public static ConfigEntry<float> AlphaChance, BreedMinutes;
        public static ConfigEntry<bool> EyeDebug, AlwaysCapture, AllowBosses;
        public static ConfigEntry<float> SecondsToFullHeal;
        public static ConfigEntry<bool> RespawnEnabled, RingsEnabled;
        public static ConfigEntry<float> WorldRadius, WorldScale, WorldScaleLocations, WorldScaleAshlands, RingWidth, RingStars;
        public static ConfigEntry<float> RingHealth, RingDamage, RingAlpha;
        public static ConfigEntry<float> RespawnDays, ShinyChance, NaturalChance, ElementShare, TintStrength, GlowStrength;
        public static ConfigEntry<bool> SpecialsEnabled;
        public static ConfigEntry<float> SpecialCooldown, SpecialDamage;
        public static ConfigEntry<float> XpMultiplier;
        public static ConfigEntry<float> FeedCooldown;
        /// <summary>
        /// FeedKey, NameKey, RecallKey, RideKey and CommandKey are on ServerSync's exempt list, so
        /// each player keeps their own bindings even on a server.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> FeedKey, NameKey;
        public static ConfigEntry<bool> Auras, CombosEnabled, HitEffects, MealMeads, ProtectionEnabled, ProtectOffline, ProtectChests;
        public static ConfigEntry<float> WardBuffer;
        public static ConfigEntry<int> MaxWards;
        public static ConfigEntry<bool> PersonalBosses, AnnounceSummons;
        public static ConfigEntry<bool> RavenHud, ChatWindow, RoundMinimap, EquipSlots;
        public static ConfigEntry<bool> ModdedLootDrops, LogLootDrops, MythicLook, MythicLights, MythicWispBehaviour, LogWisps, SkyIslandTest, SkyIslandMonsters;
        public static ConfigEntry<bool> MythicNightGlow, MythicFalling, MythicSky, MythicMist, MythicSpirits, MythicSounds;
        public static ConfigEntry<float> WispReviveDays;
        public static ConfigEntry<bool> NavyEnabled;
        public static ConfigEntry<float> GraveOpenDays, MarketDays;
        public static ConfigEntry<int> MarketFee, MarketMaxListings;
        public static ConfigEntry<int> NavyMaxNearby;
        public static ConfigEntry<float> NavyMinMinutes, NavyMaxMinutes, NavyQuietChance, NavyPatrolChance, NavyPatrolRespawnMinutes;
        public static ConfigEntry<float> GrassDistance;
        public static ConfigEntry<float> HudScale, MythicStrength;
        public static ConfigEntry<float> MythicGrassViolet, MythicGrassPatchSize, MythicSoundVolume, BossCreditRadius, MonstrumSpawnRate, MeadowsYellowMushrooms;
        public static ConfigEntry<int> MealCap, MealsPerDay, MealMinKeep;
        public static ConfigEntry<float> MealReserve;
        public static ConfigEntry<float> CompanionHealth;
        public static ConfigEntry<float> CompanionDamage, CompanionDamageTaken, KnockoutRecoverySeconds;
        public static ConfigEntry<int> MaxActiveCompanions;
        public static ConfigEntry<KeyboardShortcut> RecallKey;
        public static ConfigEntry<float> RecallRange;
        public static ConfigEntry<KeyboardShortcut> RideKey, CommandKey;
        public static ConfigEntry<float> WorkRadius, BondRange, TownRadius, ForageRadius, GuardRadius, FishRadius;
        public static ConfigEntry<int> KeepCoal, WoodReserve, StackSize;
        public static ConfigEntry<float> OffscreenTripSeconds, ExpeditionSeconds, ExpeditionDistance, CookShare, FeedEverySeconds, WorkerOutput;

        /// <summary>
        /// The order inside Awake matters. The statics are set first, then every setting is bound,
        /// then ServerSync runs over the full set. Only after that are prefab hooks, commands,
        /// Harmony patches and the license installed, and the license-dependent loot hooks are
        /// added last.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Config.Bind returns the entry already stored in the config file under this section
            // and key, and uses the default only when the entry is missing. Renaming a section or
            // key therefore orphans the saved value. Entries bound with a plain string description
            // carry no AcceptableValueRange, so ranges written in their text, such as 0-1, are not
            // applied. A stored 1.5 here is read as 1.5.
            CaptureChanceFullHealth = Config.Bind("Capture", "ChanceAtFullHealth", 0.25f,
                "Capture chance at full health with a core matching the creature's tier (0-1). Each tier the core is above the creature raises it: 50%, 70%, then 90%; a core one tier too weak halves it.");
            CaptureChanceNearDeath = Config.Bind("Capture", "ChanceNearDeath", 0.9f, "Capture chance when the creature is almost dead (0-1).");
            // The Debug section is neither exempt nor in Visuals, so in multiplayer these switches
            // are also marked to follow the server.
            EyeDebug = Config.Bind("Debug", "EyeGlowPictures", false, "Write a picture of each new creature's eye glow to BepInEx/selnovia_debug (slow; for fixing eyes only).");
            AlwaysCapture = Config.Bind("Debug", "AlwaysCapture", false, "Every throw captures. For testing.");
            AllowBosses = Config.Bind("Capture", "AllowBosses", false, "Allow bosses to be captured.");
            SecondsToFullHeal = Config.Bind("Companions", "SecondsToFullHeal", 60f,
                "Seconds for a creature resting in a Soul Core in your inventory to heal from 0 to full health.");

            // This entry and GlowStrength sit in the Aspects section, but their key names are on
            // ServerSync's exempt list. TintStrength and GlowStrength stay per-player, while the
            // other Aspects entries follow the server.
            ShinyChance = Config.Bind("Aspects", "ShinyChance", 0.03f,
                "Chance a creature spawns with a rare aspect its species and biome never normally have (0-1).");
            NaturalChance = Config.Bind("Aspects", "NaturalChance", 0.7f,
                "Chance a creature has its species' natural aspect; the rest roll from the biome's common aspects.");
            ElementShare = Config.Bind("Aspects", "ElementShare", 1.0f,
                "Share of an aspected creature's physical damage converted into its element (0-1).");
            TintStrength = Config.Bind("Aspects", "TintStrength", 0.5f,
                "How strongly a creature's body is tinted toward its aspect color (0 = off, 1 = strong).");
            GlowStrength = Config.Bind("Aspects", "GlowStrength", 0.04f,
                "Emissive glow in the aspect color (0 = off). Shinies glow twice as much, in gold.");
            SpecialsEnabled = Config.Bind("Specials", "Enabled", true,
                "Creatures and companions use their aspect's special attack in combat.");
            SpecialCooldown = Config.Bind("Specials", "Cooldown", 12f,
                "Average seconds between a creature's specials (randomised +-25%).");
            SpecialDamage = Config.Bind("Specials", "DamageMultiplier", 1f,
                "Special damage relative to 1.3x the creature's normal attack.");
            XpMultiplier = Config.Bind("Companions", "XpMultiplier", 1f, "Multiplier on companion XP from kills.");
            FeedCooldown = Config.Bind("Companions", "FeedCooldownSeconds", 60f, "Seconds before a companion can be fed again.");
            FeedKey = Config.Bind("Companions", "FeedKey", new KeyboardShortcut(KeyCode.G),
                "Look at your companion and press this to feed it.");
            NameKey = Config.Bind("Companions", "NameKey", new KeyboardShortcut(KeyCode.N),
                "Look at your companion and press this to name it.");
            CombosEnabled = Config.Bind("Combos", "Enabled", true,
                "Conduct (lightning on Wet), Shatter (blunt on Frost), Combust (fire on Poison/Nature), Thermal Shock (frost on Burning).");
            CompanionHealth = Config.Bind("Companions", "HealthMultiplier", 2f,
                "Max health of a bound companion compared to its wild form (before level bonuses).");
            CompanionDamage = Config.Bind("Companions", "DamageMultiplier", 1.3f,
                "Damage of a bound companion compared to its wild form (before level/friendship bonuses).");
            CompanionDamageTaken = Config.Bind("Companions", "DamageTakenMultiplier", 0.75f,
                "Damage a companion takes (0.75 = 25% less).");
            KnockoutRecoverySeconds = Config.Bind("Companions", "KnockoutRecoverySeconds", 120f,
                "Seconds for a knocked-out companion to recover from 0 to full inside its core.");
            // This is bound without a range, so nothing here stops 0 or a negative count from
            // being stored.
            MaxActiveCompanions = Config.Bind("Companions", "MaxActive", 1,
                "How many companions a player can have out of their cores at once.");
            RecallKey = Config.Bind("Companions", "RecallKey", new KeyboardShortcut(KeyCode.R),
                "Press to pull your companion back into its own core (no empty core needed).");
            RecallRange = Config.Bind("Companions", "RecallRange", 60f, "How far away (m) a companion can be recalled from.");
            RideKey = Config.Bind("Companions", "RideKey", new KeyboardShortcut(KeyCode.F),
                "Look at your big, swimming or flying companion and press this to ride it (again to get off).");
            // This runs on every start after binding. Any saved shortcut whose main key is T, with
            // or without modifiers, is overwritten with plain F. Setting Value also raises
            // SettingChanged and goes through BepInEx's normal save-on-set handling, so T cannot
            // be kept as the ride key.
            if (RideKey.Value.MainKey == KeyCode.T) RideKey.Value = new KeyboardShortcut(KeyCode.F);
            CommandKey = Config.Bind("Companions", "CommandKey", new KeyboardShortcut(KeyCode.V),
                "Hold for the command wheel, move the mouse toward a command, release.");
            WorkRadius = Config.Bind("Companions", "WorkRadius", 15f,
                "How far (m) a working companion reaches around where it was told to work.");
            ExpeditionDistance = Config.Bind("Companions", "ExpeditionDistance", 250f,
                "A worker with nothing left to do in range sets off on an expedition this far (m) from base, off-screen, and comes back with a haul from there.");
            // ServerSync skips every entry in the Visuals section, so Auras, HUD, minimap, chat
            // and Mythic Realm settings stay with each player rather than the server.
            Auras = Config.Bind("Visuals", "Auras", true,
                "Creatures wear their aspect's particle aura and glow. Turn off for more frames in crowded places (takes effect for creatures that load afterwards).");
            RavenHud = Config.Bind("Visuals", "RavenHud", true,
                "The carved stone HUD: health and stamina globes with ravens, hotbar, food and companion bar along the bottom. Off = the normal Valheim HUD.");
            // Passing an AcceptableValueRange makes BepInEx clamp the stored value on load and on
            // every set. For example, a file holding 5 for this entry is read as 2, and -1 is read
            // as 0.
            MeadowsYellowMushrooms = Config.Bind("World", "MeadowsYellowMushrooms", 1f,
                new ConfigDescription("Glowing yellow mushrooms growing in the Meadows alongside the red ones, as a share of the red ones (0 = none). Only ground generated after it's set (a new world, or unexplored areas).",
                    new AcceptableValueRange<float>(0f, 2f)));
            MonstrumSpawnRate = Config.Bind("Compatibility", "MonstrumSpawnRate", 5f,
                new ConfigDescription("How much more often Monstrum's monsters spawn (their spawn chance is multiplied; from 2x one more of each can be around at once). 1 = Monstrum's own rates. Bosses at altars aren't affected.",
                    new AcceptableValueRange<float>(0f, 10f)));
            SkyIslandTest = Config.Bind("World", "SkyIslandTest", true,
                "Prototype: one floating Meadows island high over the spawn (local only, not saved, not on the map). 'selnovia skyisland' takes you up.");
            SkyIslandMonsters = Config.Bind("World", "SkyIslandMonsters", true,
                "Tough monsters on the sky islands: any kind, 2-3 stars, two aspects, extra traits, often Alphas.");
            LogWisps = Config.Bind("Debug", "LogWisps", true,
                "Write what every wisp does to the log (spawns, goals and why, moods, trust, bonds, guides, releases) plus a summary every 15 s. Toggle in game with 'selnovia wisp log'.");
            LogLootDrops = Config.Bind("Debug", "LogLootDrops", true,
                "Write every Epic Loot magic drop to the log (item, rarity, effects, which mod, and the creature it came from).");
            ModdedLootDrops = Config.Bind("Compatibility", "EpicLootModdedDrops", false,
                "Selnovia adds Warfare, MagicPlugin and AdventureBackpacks gear to Epic Loot's tiered drops itself. Leave off while Epic Loot's own \"Auto Add Equipment\" is on (it does the same job); turn on only if that's disabled.");
            EquipSlots = Config.Bind("Equipment", "Slots", true,
                "Worn armour (helmet, chest, legs, cape, utility, trinket) sits in the Character panel instead of the bag. Turning it off moves worn gear back into the bag where there's room.");
            // The "next start" settings in this section are only described as such in their text.
            // Nothing in this class watches for them changing.
            RoundMinimap = Config.Bind("Visuals", "RoundMinimap", true,
                "A round corner minimap with a stone ring. Takes effect on the next start.");
            MythicLook = Config.Bind("Visuals", "MythicLook", true,
                "The Mythic Realm look: each biome's sky, fog and light shifted toward a bold magic palette (only on your screen; nothing about the game changes).");
            MythicStrength = Config.Bind("Visuals", "MythicStrength", 1f,
                new ConfigDescription("How strong the Mythic Realm look is (0 = off, 1 = bold).", new AcceptableValueRange<float>(0f, 1f)));
            MythicGrassViolet = Config.Bind("Visuals", "MythicGrassViolet", 0.45f,
                new ConfigDescription("How much of the Meadows grass grows violet, in drifting patches among the green (0 = all green, 1 = all violet). Next start.",
                    new AcceptableValueRange<float>(0f, 1f)));
            MythicGrassPatchSize = Config.Bind("Visuals", "MythicGrassPatchSize", 30f,
                new ConfigDescription("Roughly how wide (metres) the green and violet grass patches are. Next start.",
                    new AcceptableValueRange<float>(4f, 200f)));
            // GrassDistance is clamped to 40-120 by its range, so the game's own 40 is the lowest
            // value allowed.
            GrassDistance = Config.Bind("Visuals", "GrassDistance", 60f,
                new ConfigDescription("How far from you grass is drawn, in metres (the game's own is 40). Further means fewer bare-looking fields in the distance, but more for the graphics card to draw (about distance squared). Next start.",
                    new AcceptableValueRange<float>(40f, 120f)));
            MythicNightGlow = Config.Bind("Visuals", "MythicNightGlow", true, "Leaves and plants glow faintly in their magic colour after dark.");
            MythicFalling = Config.Bind("Visuals", "MythicFalling", true, "Near trees: spring petals, summer glowing seeds, autumn leaves, winter frost sparkle drifting down.");
            MythicSky = Config.Bind("Visuals", "MythicSky", true, "The odd shooting star at night.");
            MythicMist = Config.Bind("Visuals", "MythicMist", true, "Glowing mist pooling around you at dawn and dusk.");
            MythicSpirits = Config.Bind("Visuals", "MythicSpirits", true,
                "Now and then at dusk or night a glowing spirit deer or wolf walks past and fades if you come close (visual only).");
            MythicSounds = Config.Bind("Visuals", "MythicSounds", true, "Soft chimes at night and a hum around spirit creatures.");
            MythicSoundVolume = Config.Bind("Visuals", "MythicSoundVolume", 0.5f,
                new ConfigDescription("Volume of the Mythic Realm sounds.", new AcceptableValueRange<float>(0f, 1f)));
            MythicLights = Config.Bind("Visuals", "MythicLights", true,
                "Floating magic lights around you outdoors (motes, wisps, pollen, embers), per biome, livelier at night.");
            MythicWispBehaviour = Config.Bind("Visuals", "MythicWispBehaviour", true,
                "Wisps with a mind of their own: curious about you, fires, companions, animals and old stones, shy of fighting, playful, sleepy at dawn. Some guide you to places; stay still near a curious one and it may bond with you (saved with the character; 'selnovia wisp release' lets it go).");
            ChatWindow = Config.Bind("Visuals", "ChatWindow", true,
                "The tabbed chat window (Local, Server, Guild, Whisper, System) with a member list. Takes effect on the next start.");
            HudScale = Config.Bind("Visuals", "HudScale", 0.85f,
                new ConfigDescription("Size of the stone HUD.", new AcceptableValueRange<float>(0.5f, 1.5f)));
            HitEffects = Config.Bind("Visuals", "HitEffects", true,
                "Show a small aspect effect where a creature's attack lands (embers, frost, sparks...).");
            WorkerOutput = Config.Bind("Companions", "WorkerOutput", 1f,
                "How much workers gather: their working pace at the base and the size of expedition hauls (1 = default, 0.5 = half, 2 = double).");
            FeedEverySeconds = Config.Bind("Companions", "FeedEverySeconds", 1800f,
                "Town workers want a meal from the base chests this often (1800 = about one in-game day). Fed: +10% (favourite food +15%); a day without: -15%; two: -40% and no expeditions.");
            ProtectionEnabled = Config.Bind("Protection", "Enabled", true,
                "Anti-grief (no PvP): nobody can damage what another player built or tamed unless a ward lets them in; covered ground can't be used without access.");
            ProtectOffline = Config.Bind("Protection", "OfflineProtection", true,
                "While a ward's owner and everyone it permits are offline, nothing can damage that base (not even monsters).");
            ProtectChests = Config.Bind("Protection", "ProtectChests", true,
                "Other players' chests can't be opened anywhere unless a ward lets you in.");
            WardBuffer = Config.Bind("Protection", "WardBuffer", 10f,
                "No building or digging within this many metres outside someone else's ward or town.");
            MaxWards = Config.Bind("Protection", "MaxWards", 8,
                "Most wards each player may have (0 = no limit).");
            PersonalBosses = Config.Bind("Progression", "PersonalBosses", true,
                "Each player has their own boss progress: a kill counts for everyone nearby who was in the fight. Spawns follow the least progressed player in the area, raids and traders follow each player.");
            BossCreditRadius = Config.Bind("Progression", "CreditRadius", 50f,
                "How close (meters) to the boss you must be when it dies to get credit. You must also have hit it or been hit by it.");
            AnnounceSummons = Config.Bind("Progression", "AnnounceSummons", true,
                "Tell everyone when someone summons a boss.");
            MealReserve = Config.Bind("Companions", "MealReserve", 0.5f,
                "Fire cooks never use an ingredient below this share of what's in the chests (0.5 = always leave half for you).");
            MealMinKeep = Config.Bind("Companions", "MealMinKeep", 5,
                "...and always leave at least this many of each ingredient.");
            MealCap = Config.Bind("Companions", "MealCap", 10,
                "Fire cooks stop making a dish (or mead) once the chests hold this many of it.");
            MealsPerDay = Config.Bind("Companions", "MealsPerDay", 6,
                "Most meals (and mead bases) each Fire cook makes per in-game day.");
            MealMeads = Config.Bind("Companions", "MealMeads", true,
                "Fire cooks also brew: mead bases at the ketill, the fermenters filled, tapped and the mead stored.");
            CookShare = Config.Bind("Companions", "CookShare", 0.5f,
                "Fire workers cook raw food until this share of it is cooked (0.5 = half cooked, half left raw for recipes; 1 = cook it all).");
            ExpeditionSeconds = Config.Bind("Companions", "ExpeditionSeconds", 600f,
                "How long an expedition keeps a worker away (600 = a third of an in-game day; distant biomes take up to about twice as long).");
            OffscreenTripSeconds = Config.Bind("Companions", "OffscreenTripSeconds", 90f,
                "A worker that goes out of the loaded area mid-trip finishes its trip off-screen and comes home after this many seconds.");
            KeepCoal = Config.Bind("Companions", "KeepCoal", 100,
                "Electric workers feed the charcoal kiln until the base chests hold this much coal.");
            WoodReserve = Config.Bind("Companions", "WoodReserve", 50,
                "Electric workers never let the kiln take the base chests' wood below this.");
            FishRadius = Config.Bind("Companions", "FishRadius", 200f,
                "How far (m) from their base Water workers walk to find water to fish in.");
            ForageRadius = Config.Bind("Companions", "ForageRadius", 90f,
                "How far (m) mining and wood-cutting workers range out from their base looking for rocks and trees. Areas far from players are frozen, so keep it under ~100.");
            GuardRadius = Config.Bind("Companions", "GuardRadius", 30f,
                "How far (m) from their base guarding workers (Beast) go after enemies.");
            TownRadius = Config.Bind("Companions", "TownRadius", 35f,
                "How far (m) Town Shrine workers reach around their shrine.");
            BondRange = Config.Bind("Companions", "BondRange", 40f,
                "How close (m) your companion must be to give you its aspect's bond buff.");
            AlphaChance = Config.Bind("Aspects", "AlphaChance", 0.01f,
                "Chance a wild creature spawns as an Alpha: bigger, much stronger, 2-3 traits, double loot, hard to catch (0-1).");
            BreedMinutes = Config.Bind("Breeding", "Minutes", 30f,
                "Real-time minutes (world time) for a Soul Shrine with two cores to produce an offspring core. 30 = about one in-game day.");

            // A single ConfigurationManagerAttributes instance is shared by the tags of every
            // entry bound with it below. Jotunn treats IsAdminOnly as the marker for settings that
            // the server pushes to clients and only admins may change. These entries are therefore
            // server-controlled even if ServerSync later returns early.
            var forServer = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // The range keeps the value between 0 and 10000. In this entry's text, 0 stands for
            // leaving the game's own stack sizes.
            StackSize = Config.Bind("General", "StackSize", 500, new ConfigDescription(
                "Every item that already stacks can hold at least this many per stack (stone, wood, ore, food, ammo...). 0 = the game's own stack sizes.",
                new AcceptableValueRange<int>(0, 10000), forServer));
            // StackSizes.Apply runs again whenever the value changes at runtime, for example from
            // a config reload or a value synced from the server. It also stays subscribed to the
            // prefab event further down, so the current value is applied in both situations.
            StackSize.SettingChanged += (_, __) => StackSizes.Apply();
            RespawnEnabled = Config.Bind("World Respawn", "Enabled", true, new ConfigDescription(
                "Ore, rocks, trees, ruins, wild pickables, dungeon chests and dungeon monsters come back over time. Player bases are never touched.",
                null, forServer));
            RingsEnabled = Config.Bind("Danger Rings", "Enabled", true,
                new ConfigDescription("Wild creatures get stronger the further they are from the world's center.", null, forServer));
            // This is clamped to 1-1.55 by its range, with 1 as the lower bound. It is also read
            // by its full name in Update, where the class Selnovia.WorldScale has to be written
            // out because this field has the same name.
            WorldScale = Config.Bind("World Size", "WorldScale", 1.0f, new ConfigDescription(
                "Makes NEW worlds bigger: 1.5 = one and a half times as wide (15 km radius), every biome that much bigger. The most is 1.55: past that the game's object grid runs out and the far south and north slow to a crawl. Existing worlds always keep their size. Set it on the server before creating the world.",
                new AcceptableValueRange<float>(1f, 1.55f), forServer));
            WorldScaleLocations = Config.Bind("World Size", "LocationMultiplier", 0f, new ConfigDescription(
                "How many more dungeons, altars and other locations a bigger world gets. 0 = automatic (scale squared, so the same density).",
                new AcceptableValueRange<float>(0f, 16f), forServer));
            WorldScaleAshlands = Config.Bind("World Size", "AshlandsLocationMultiplier", 2f, new ConfigDescription(
                "Like LocationMultiplier, for Ashlands locations only (ruins, fortresses, lava leviathans...). Lower = fewer ruins and less rubble there. 0 = same as everywhere else.",
                new AcceptableValueRange<float>(0f, 16f), forServer));
            // 0 is a valid stored value here. By this entry's description it means the radius is
            // found automatically rather than taken as a literal 0 m.
            WorldRadius = Config.Bind("Danger Rings", "WorldRadius", 0f,
                new ConfigDescription("The world's radius in meters. 0 = automatic (10000, or read from Expand World Size if it is installed).",
                    new AcceptableValueRange<float>(0f, 100000f), forServer));
            RingWidth = Config.Bind("Danger Rings", "RingWidth", 1250f,
                new ConfigDescription("Width of each ring in meters for the normal 10000 m world (stretched automatically on a bigger world, see WorldRadius).",
                    new AcceptableValueRange<float>(250f, 5000f), forServer));
            RingStars = Config.Bind("Danger Rings", "StarsPerRing", 0.5f,
                new ConfigDescription("Extra star levels per ring (0.5 = one more star every two rings).", new AcceptableValueRange<float>(0f, 3f), forServer));
            RingHealth = Config.Bind("Danger Rings", "HealthPerRing", 0.1f,
                new ConfigDescription("Extra health per ring (0.10 = +10% per ring), on top of star levels.", new AcceptableValueRange<float>(0f, 2f), forServer));
            RingDamage = Config.Bind("Danger Rings", "DamagePerRing", 0.07f,
                new ConfigDescription("Extra damage per ring (0.07 = +7% per ring), on top of star levels.", new AcceptableValueRange<float>(0f, 2f), forServer));
            RingAlpha = Config.Bind("Danger Rings", "AlphaChancePerRing", 0.25f,
                new ConfigDescription("Alpha chance grows by this much per ring (0.25 = +25% of the base chance per ring).",
                    new AcceptableValueRange<float>(0f, 5f), forServer));
            RespawnDays = Config.Bind("World Respawn", "Days", 3f,
                new ConfigDescription("In-game days before something mined, chopped, picked or looted comes back.",
                    new AcceptableValueRange<float>(0.1f, 100f), forServer));
            WispReviveDays = Config.Bind("Wisps", "ReviveCooldownDays", 1f,
                new ConfigDescription("A Wisp Soul in the Wisp slot saves its owner from a killing blow (1 health, 3 s of protection), then rests this many in-game days (Guardian souls: half). 0 = off.",
                    new AcceptableValueRange<float>(0f, 10f), forServer));
            MarketFee = Config.Bind("Market", "FeePercent", 5,
                new ConfigDescription("Share of coins earned (sales and filled orders) the market keeps.", new AcceptableValueRange<int>(0, 50), forServer));
            MarketMaxListings = Config.Bind("Market", "MaxListings", 10, new ConfigDescription(
                "Most listings (and most wanted orders) one player can have up at once.", new AcceptableValueRange<int>(1, 100), forServer));
            MarketDays = Config.Bind("Market", "ListingDays", 7f,
                new ConfigDescription("Real days before a listing or order expires (items and coins go back to the owner's Collect box).",
                    new AcceptableValueRange<float>(0.5f, 60f), forServer));
            GraveOpenDays = Config.Bind("Graves", "OpenAfterDays", 7f,
                new ConfigDescription("A grave can only be opened by the Viking who died there (and admins) until it has lain this many real days; then anyone may. 0 = never opens to others.",
                    new AcceptableValueRange<float>(0f, 365f), forServer));
            NavyEnabled = Config.Bind("Navy", "Enabled", true,
                new ConfigDescription("Skeleton-crewed Karves and Longships roam the Ocean, patrolling between and around islands and attacking ships at sea (never players on land).",
                    null, forServer));
            // The range allows 0 to 6 ships at once. At 0 the setting text describes no ships
            // around a player.
            NavyMaxNearby = Config.Bind("Navy", "MaxNearby", 2,
                new ConfigDescription("Most enemy ships around a sailing player at once.", new AcceptableValueRange<int>(0, 6), forServer));
            NavyMinMinutes = Config.Bind("Navy", "MinMinutes", 6f, new ConfigDescription(
                "Shortest wait (real minutes) between enemy ships appearing around a player sailing the Ocean.", new AcceptableValueRange<float>(0.5f, 120f), forServer));
            NavyMaxMinutes = Config.Bind("Navy", "MaxMinutes", 10f, new ConfigDescription(
                "Longest normal wait (real minutes); each wait is a random time between MinMinutes and this.",
                new AcceptableValueRange<float>(0.5f, 180f), forServer));
            NavyPatrolChance = Config.Bind("Navy", "PatrolChance", 0.3f, new ConfigDescription(
                "Ships already out at sea, like creatures in the world: the ocean is split into 600 m squares and each deep-water square has this chance of a skeleton ship patrolling it, met as you sail near. 0 = none.", new AcceptableValueRange<float>(0f, 1f), forServer));
            NavyPatrolRespawnMinutes = Config.Bind("Navy", "PatrolRespawnMinutes", 30f, new ConfigDescription(
                "Real minutes before a square whose patrol ship was sunk gets a new one.", new AcceptableValueRange<float>(1f, 600f), forServer));
            NavyQuietChance = Config.Bind("Navy", "QuietChance", 0.25f, new ConfigDescription(
                "Chance a wait rolls an extra quiet spell on top (another 5-15 minutes of calm seas). 0 = never.",
                new AcceptableValueRange<float>(0f, 1f), forServer));
            // ServerSync walks over the entries that exist in Config at the moment it is called.
            // It must stay after the last Bind, because any setting bound later would not be
            // marked as server-side.
            ServerSync();

            // Jotunn raises OnVanillaPrefabsAvailable once the game's own prefabs are loaded and
            // can be cloned, and it can raise it again later. Handlers run in the order they are
            // subscribed here. All of them except RegisterEffectsOnce stay subscribed and run on
            // every raise.
            PrefabManager.OnVanillaPrefabsAvailable += SoulCoreItems.Register;
            PrefabManager.OnVanillaPrefabsAvailable += WispSoul.Register;
            PrefabManager.OnVanillaPrefabsAvailable += SkyIsland.RegisterChest;
            PrefabManager.OnVanillaPrefabsAvailable += SkyIsland.RegisterKey;
            PrefabManager.OnVanillaPrefabsAvailable += ShipGuns.RegisterBolt;
            PrefabManager.OnVanillaPrefabsAvailable += GraveHaunt.Register;
            PrefabManager.OnVanillaPrefabsAvailable += MarketStoneSetup.Register;
            PrefabManager.OnVanillaPrefabsAvailable += DyeVatSetup.Register;
            // This handler removes itself the first time it runs, so the registrations inside it
            // happen only once per session.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterEffectsOnce;
            PrefabManager.OnVanillaPrefabsAvailable += StackSizes.Apply;
            // The two command registrations run straight away in Awake rather than waiting for the
            // prefab event.
            CoreCommands.Register();
            GuildChatCommand.Register();
            // PatchAll applies every Harmony patch class in this assembly. The instance id is the
            // plugin Guid, and the same Harmony object is then handed to License.Install.
            var harmony = new Harmony(Guid);
            harmony.PatchAll();
            License.Install(gameObject, harmony);
            // License.Active is read only once, right after Install. The two loot hooks are added
            // only if it is true at that moment, and nothing in this class adds them later.
            if (License.Active)
            {
                PrefabManager.OnVanillaPrefabsAvailable += LootLog.Hook;
                PrefabManager.OnVanillaPrefabsAvailable += EpicLootCompat.AddMissingCreatureTables;
            }
            Log.LogInfo(Name + " " + Version + " loaded");
        }

        /// <summary>Marks every setting, except personal keys and visuals, as coming from the server in multiplayer.</summary>
        private void ServerSync()
        {
            // Aimed at one person or one machine: never synced over a server.
            var exempt = new System.Collections.Generic.HashSet<string>
                { "FeedKey", "NameKey", "RecallKey", "RideKey", "CommandKey", "TintStrength", "GlowStrength", "HitEffects" };
            // ConfigEntryBase.Description has only a getter, so the new description is written
            // through the auto-property's private backing field, which is looked up by name with
            // reflection.
            var descriptionField = typeof(BepInEx.Configuration.ConfigEntryBase).GetField("<Description>k__BackingField",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // If the backing field is not found, nothing extra is marked. Only the entries that
            // were already bound with forServer follow the server.
            if (descriptionField == null)
            {
                Log.LogWarning("config: can't mark settings as server-side");
                return;
            }
            // Counts only the entries newly marked in this pass. Entries skipped as exempt, as
            // Visuals, or as already admin-only are not counted.
            int synced = 0;
            // Iterating Config yields each bound entry keyed by its section and key, and it covers
            // the settings of this plugin's config file only.
            foreach (var pair in Config)
            {
                var entry = pair.Value;
                // The exempt set matches by key name alone, in any section. A key with one of
                // these names would be exempt wherever it appears, while shared names like Enabled
                // are not on the list.
                if (exempt.Contains(pair.Key.Key)) continue;
                // Visuals is matched by exact section name, so a section spelled differently would
                // still be synced.
                if (pair.Key.Section == "Visuals") continue;
                // A null Tags array is treated as empty, so entries bound with a plain string
                // description still get their admin-only marker.
                var tags = entry.Description.Tags as object[] ?? new object[0];
                bool already = false;
                foreach (var tag in tags)
                    if (tag is ConfigurationManagerAttributes attrs && attrs.IsAdminOnly) already = true;
                if (already) continue; // restarts and reloads don't stack duplicate copies
                // Any existing tags are copied into the new array and kept, and the admin-only
                // marker is added after them.
                var newTags = new System.Collections.Generic.List<object>(tags) { new ConfigurationManagerAttributes { IsAdminOnly = true } };
                // A whole new ConfigDescription is built rather than the old one being edited. It
                // keeps the same description text and acceptable-value range, so clamping set up
                // at Bind time still applies.
                descriptionField.SetValue(entry, new ConfigDescription(
                    entry.Description.Description, entry.Description.AcceptableValues, newTags.ToArray()));
                synced++;
            }
            Log.LogInfo($"config: {synced} more settings now come from the server in multiplayer");
        }

        /// <summary>The vanilla prefabs the crafts copy from only exist after the game loaded them.</summary>
        private static void RegisterEffectsOnce()
        {
            // The handler unsubscribes before any registration runs, so a registration that throws
            // here is not retried on a later raise of the event. Removing a handler while the
            // event is being raised does not stop the other handlers in that raise from running,
            // because the delegate list is fixed when the raise begins.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterEffectsOnce;
            // Each registration has its own try/catch, so one that throws is logged with its full
            // exception and the ones after it still run.
            try { CoreEffects.Register(); } catch (System.Exception e) { Log.LogError("CoreEffects: " + e); }
            try { ThunderStag.Register(); } catch (System.Exception e) { Log.LogError("ThunderStag: " + e); }
            try { DragonQueen.Register(); } catch (System.Exception e) { Log.LogError("DragonQueen: " + e); }
            try { Bonds.Register(); } catch (System.Exception e) { Log.LogError("Bonds: " + e); }
            try { GuildBanner.Register(); } catch (System.Exception e) { Log.LogError("GuildBanner: " + e); }
            try { TownShrineSetup.Register(); } catch (System.Exception e) { Log.LogError("TownShrine: " + e); }
            try { BossForms.Register(); } catch (System.Exception e) { Log.LogError("BossForms: " + e); }
            try { SoulShrineSetup.Register(); } catch (System.Exception e) { Log.LogError("SoulShrine: " + e); }
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once for each IMGUI event such as layout
        /// and repaint. The code called from here runs on every one of those calls.
        /// </summary>
        private void OnGUI()
        {
            // IMGUI draws in call order, so anything the command wheel draws in the next call
            // appears above the catch indicator.
            CatchIndicator.OnGUI();
            CompanionCommands.OnGUI();
        }

        /// <summary>
        /// Unity calls this once per rendered frame while the component is enabled, and each system
        /// below is ticked one after another in the listed order.
        /// </summary>
        private void Update()
        {
            // With this fixed order, a system further down sees what an earlier one changed in the
            // same frame, while an earlier one only sees later changes on the next frame. Moving
            // calls around can shift effects by one frame.
            Companions.Tick();
            Progression.HandleInput();
            CoreMount.HandleInput();
            CatchIndicator.Tick();
            MapRings.Tick();
            CompanionCommands.Tick();
            BaseWork.Tick();
            OffscreenTrips.Tick();
            Destinations.Track();
            Guilds.Tick();
            MarketPanel.Update();
            // The class is written with its namespace because, inside Plugin, the bare name
            // WorldScale refers to the static config field. Tick is called before Stats on every
            // frame.
            Selnovia.WorldScale.Tick();
            Selnovia.WorldScale.Stats();
            WorldScaleWater.Tick();
            BossProgress.Tick();
            Equipment.Tick();
            // SkyIsland.Tick is the only call here wrapped in a try/catch, and only the
            // exception's message is logged, without its stack trace. An exception from any other
            // call leaves Update at that point, so the ticks after it are skipped for that frame,
            // and Unity calls Update again on the next frame.
            try { SkyIsland.Tick(); } catch (System.Exception e) { Log.LogWarning("sky island: " + e.Message); }
            MythicRealm.Tick();
            Bonds.Tick();
            GhostCloak.Tick();
            Rings.Tick();
            // WorldRespawn.Tick is called last, so in each frame it runs after every other system
            // listed above it.
            WorldRespawn.Tick();
        }
    }
}
