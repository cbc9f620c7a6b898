/*
 * Gives the sky islands their themes, ambient particles, arrival banner and treasure chests. The
 * static constructor fills the name tables, the six hand-made themes and the eight fixed islands.
 * AssignThemes calls ResolveThemes, which matches the hand-made themes to real prefabs through
 * Find. It then deals each non-cluster island either a shuffled hand-made theme or a random one
 * from RollTheme, which draws on the pools built once by Pools. Feel and WhereAmI read each
 * island's Theme, so themes must be assigned first. RegisterChest builds three chest prefabs and
 * removes itself from PrefabManager.OnVanillaPrefabsAvailable after one run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Selnovia
{
    // Island themes, ambient effects, the "you are here" banner and the sky chests, in three sizes.
    public static partial class SkyIsland
    {
        /// <summary>
        /// Hand-made themes in a fixed order; AssignThemes shuffles a copy of this list, and
        /// ResolveThemes fills their prefab lists in place.
        /// </summary>
        private static readonly List<SkyBiome> s_themes;
        /// <summary>
        /// Lower-case fragments that disqualify a prefab in both Find and Pools. They are matched
        /// with Contains, so a fragment excludes any name holding those letters anywhere, not only
        /// as a separate word.
        /// </summary>
        private static readonly string[] s_badParts;
        /// <summary>
        /// Set before ResolveThemes starts its loop, so pattern matching runs at most once per
        /// process.
        /// </summary>
        private static bool s_themesResolved;
        /// <summary>
        /// Pools fills all five s_all lists together; a non-null s_allTrees is the marker that they
        /// are built.
        /// </summary>
        private static List<GameObject> s_allTrees;
        private static List<GameObject> s_allBushes;
        private static List<GameObject> s_allRocks;
        private static List<GameObject> s_allSmall;
        private static List<GameObject> s_allMush;
        /// <summary>
        /// RollTheme joins one adjective and one noun into a rolled theme's name.
        /// </summary>
        private static readonly string[] s_adj;
        private static readonly string[] s_noun;
        /// <summary>
        /// RollTheme draws both its ground biome and its grass biomes from this list.
        /// </summary>
        private static readonly Heightmap.Biome[] s_grassBiomes;
        /// <summary>
        /// The empty first entry means no ambient effect: Feel returns early for it, unless
        /// RollTheme's mushroom-forest style swaps it for fireflies.
        /// </summary>
        private static readonly string[] s_fxKinds;
        /// <summary>
        /// Built on the first Feel call and then shared by every island's particle material.
        /// </summary>
        private static Texture2D s_fxTex;
        /// <summary>
        /// The island the local player stood on at the last WhereAmI call, or null; HereName reads
        /// it.
        /// </summary>
        private static Island s_here;
        /// <summary>
        /// Time.time of the last banner; WhereAmI shows a new one only after 20 seconds.
        /// </summary>
        private static float s_bannerAt;

        /// <summary>
        /// Base prefab name; RegisterChest adds "_Mid" and "_Far" copies under this name plus the
        /// suffix.
        /// </summary>
        public const string ChestPrefab = "CB_SkyChest";

        // Sky chests copy the vanilla treasure chest and replace its loot table outright.
        // Three to six kinds per chest; the _Mid and _Far copies scale the stacks up and add one or two more kinds.
        private static readonly (string, int, int, float)[] s_chestLoot = new[]
        {
            ("CB_Mistcap", 1, 3, 8f),
            ("MushroomSickSurtling", 3, 8, 10f),
            ("DvergrCrystalBlue", 3, 7, 7.5f),
            ("SpringCap_red", 3, 6, 6f),
            ("SpringCap_yellow", 3, 6, 6f),
            ("SpringCap_blue", 3, 6, 6f),
            ("SilverNecklace", 1, 1, 5f),
            ("MushroomJotunPuffs", 2, 5, 3f),
        };

        private const int Home = -1;
        private static Dictionary<int, int> s_parent;
        private static Dictionary<int, List<int>> s_links;
        private static GameObject s_gateLook;
        /// <summary>
        /// ChestKey uses an island's index in this list for the fixed islands, so reordering it
        /// changes their chest keys.
        /// </summary>
        private static readonly List<Island> s_islands = new List<Island>();
        private static bool s_built;
        private static float s_next;
        private static float s_nextSync;
        private static float s_nextGrass;
        private static float s_nextMonsters;
        private static float s_nextLeash;
        private static readonly int ZIsland;
        private static readonly Dictionary<ZDOID, float> s_strayingSince = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Mixed into the deck shuffle, every island's theme seed and the fixed islands' chest
        /// keys, so a new value re-deals themes and gives those chests new keys.
        /// </summary>
        private static int s_seedShift;
        private static readonly Dictionary<Material, Material> s_copies = new Dictionary<Material, Material>();
        private static string s_season;
        private static ZNetScene s_sceneFor;
        private static Material s_soil;
        private static readonly Dictionary<Heightmap.Biome, string[]> s_cliffFlora;
        private static Material s_ivyMat;
        private static Material s_darkRock;
        private static Texture s_grassTex;
        private static readonly Dictionary<Heightmap.Biome, Material> s_topMats = new Dictionary<Heightmap.Biome, Material>();
        private static Texture2D s_dirtTex;
        private static Texture2D s_rockTex;
        private static bool s_lookedTerrain;
        private static readonly Dictionary<Heightmap.Biome, Material> s_dirtMats = new Dictionary<Heightmap.Biome, Material>();
        private static Material s_rimMat;
        private static Material s_rootMat;
        private static List<GameObject> s_rootPrefabs;
        private static readonly Dictionary<string, Material> s_themeTops = new Dictionary<string, Material>();
        private static Material s_rock;
        private static readonly Dictionary<Heightmap.Biome, (string[], string[], string[], string[])> s_flora;
        private static readonly HashSet<string> s_snowLogged = new HashSet<string>();
        private static readonly MaterialPropertyBlock s_mpb = new MaterialPropertyBlock();
        private static List<GameObject> s_monsterPool;
        private static readonly string[] s_homeKinds;
        private const string AdminKey = "cb_adminisle";
        private static string s_adminBuiltFor;

        public const string KeyPrefab = "CB_SkyKey";
        private const string KeyUntil = "cb_key_until";

        private static float s_nextKeyCheck;
        private static float s_intruderSince;
        private static float s_lastWarn;

        private static List<Cluster> s_clusters;
        private static int s_worldSeed;
        private static float s_nextStream;
        private const float StreamIn = 700f;
        private const float StreamOut = 900f;
        private const float FarIn = 2600f;
        private const float FarOut = 3000f;
        public const int TargetClusters = 35;
        private static GameObject s_shrineLook;
        private static GameObject s_homeShrine;

        // The data above, from the game's own prefab names, and the islands over the spawn: seven home islands, then the Admin Island.
        static SkyIsland()
        {
            // Computed once here, because a static readonly field can only be set in its
            // declaration or the static constructor.
            ZIsland = "cb_skyisland".GetStableHashCode();
            s_badParts = new[] { "stub", "log", "sapling", "frac", "broken", "destruction", "dead", "ragdoll", "ghost", "spawner", "vfx", "sfx", "dummy" };
            s_adj = new[] { "Drifting", "Silent", "Golden", "Misty", "Hollow", "Windswept", "Verdant", "Whispering", "Amber", "Silver", "Lonely", "Sunlit", "Mossy", "Dreaming", "Forgotten", "Wandering" };
            s_noun = new[] { "Isle", "Reach", "Perch", "Crag", "Haven", "Bluff", "Rest", "Spire", "Garden", "Shelf", "Cradle", "Knoll", "Grove", "Refuge" };
            s_grassBiomes = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.DeepNorth };
            // RollTheme picks uniformly from these six entries, so about one roll in six starts
            // with no effect. It turns "snow" into "motes" on themes that are not snowy.
            s_fxKinds = new[] { "", "motes", "embers", "fireflies", "snow", "pollen" };
            s_homeKinds = new[] { "greyling", "greydwarf", "neck", "boar", "skeleton", "deer" };
            s_cliffFlora = new Dictionary<Heightmap.Biome, string[]>
            {
                [Heightmap.Biome.Meadows] = new[] { "Bush01", "Bush02_en", "RaspberryBush" },
                [Heightmap.Biome.BlackForest] = new[] { "Bush01", "BlueberryBush", "shrub_2" },
                [Heightmap.Biome.Plains] = new[] { "Bush02_en", "shrub_2_heath", "CloudberryBush" },
                [Heightmap.Biome.Swamp] = new[] { "shrub_2", "Bush02_en" },
                [Heightmap.Biome.Mistlands] = new[] { "shrub_2" },
            };
            // trees, bushes, rocks, small pieces
            s_flora = new Dictionary<Heightmap.Biome, (string[], string[], string[], string[])>
            {
                [Heightmap.Biome.Meadows] = (new[] { "Beech1", "Beech_small1", "Oak1", "Birch1" }, new[] { "Bush01", "Bush02_en", "RaspberryBush" },
                    new[] { "rock4_forest", "Rock_3" }, new[] { "Pickable_Mushroom", "Pickable_Dandelion", "Pickable_Flint" }),
                [Heightmap.Biome.BlackForest] = (new[] { "FirTree", "Pinetree_01", "FirTree_small" }, new[] { "Bush01", "BlueberryBush", "shrub_2" },
                    new[] { "rock4_forest", "Rock_7" }, new[] { "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Thistle" }),
                [Heightmap.Biome.Plains] = (new[] { "Birch1", "Birch2", "Oak1" }, new[] { "Bush02_en", "shrub_2_heath", "CloudberryBush" },
                    new[] { "rock4_coast", "rock4_heath" }, new[] { "Pickable_Barley_Wild", "Pickable_Flax_Wild", "Pickable_Dandelion" }),
                [Heightmap.Biome.Mountain] = (new[] { "FirTree", "FirTree_small" }, new[] { "Bush01_heath" },
                    new[] { "rock1_mountain", "rock3_mountain", "Rock_7" }, new[] { "Pickable_Stone" }),
                [Heightmap.Biome.Swamp] = (new[] { "SwampTree1", "SwampTree2" }, new[] { "shrub_2" },
                    new[] { "rock4_forest" }, new[] { "Pickable_Mushroom", "Pickable_Thistle" }),
                [Heightmap.Biome.Mistlands] = (new[] { "YggaShoot1", "YggaShoot2", "YggaShoot_small1" }, new[] { "shrub_2" },
                    new[] { "rock_mistlands1", "Rock_7" }, new[] { "Pickable_Mushroom_Magecap", "Pickable_Mushroom_JotunPuffs" }),
            };
            // Find lower-cases prefab names but not patterns, so every pattern here must be lower
            // case. A '+' splits a pattern into words that must all appear. Any field a theme
            // leaves unset keeps SkyBiome's default.
            s_themes = new List<SkyBiome>
            {
                new SkyBiome { Name = "Beechwood Rise", Trees = new[] { "beech", "oak" }, Bushes = new[] { "raspberry", "bush01" },
                    Rocks = new[] { "rock4+forest", "rock_3" }, Small = new[] { "pickable+dandelion", "pickable+mushroom" },
                    Cliff = new[] { "bush01", "bush02" }, Rim = new[] { "raspberry", "bush02" }, Monsters = new[] { "boar", "neck", "greyling" },
                    Fx = "pollen", FxColor = new Color(1f, 0.9f, 0.5f) },
                new SkyBiome { Name = "Firwood Hollow", Ground = Heightmap.Biome.BlackForest, Grass = Heightmap.Biome.BlackForest, GrassAmount = 0.8f,
                    Tint = new Color(0.85f, 0.95f, 0.85f), Trees = new[] { "firtree", "pinetree" }, Bushes = new[] { "blueberry", "shrub_2" },
                    Rocks = new[] { "rock4+forest", "rock_7" }, Small = new[] { "pickable+thistle", "pickable+mushroom" },
                    Cliff = new[] { "shrub_2" }, Rim = new[] { "blueberry" }, Monsters = new[] { "greydwarf", "skeleton" },
                    Fx = "fireflies", FxColor = new Color(0.7f, 1f, 0.5f), TreeArea = 140f },
                new SkyBiome { Name = "Golden Steppe", Ground = Heightmap.Biome.Plains, Grass = Heightmap.Biome.Plains,
                    Tint = new Color(1f, 0.95f, 0.8f), Trees = new[] { "birch" }, Bushes = new[] { "cloudberry", "bush+heath", "shrub+heath" },
                    Rocks = new[] { "rock4+coast", "rock4+heath" }, Small = new[] { "barley+wild", "flax+wild" },
                    Cliff = new[] { "shrub+heath" }, Rim = new[] { "cloudberry" }, Monsters = new[] { "lox", "goblin" },
                    Fx = "motes", FxColor = new Color(1f, 0.85f, 0.6f), TreeArea = 700f },
                new SkyBiome { Name = "Frostcrown", Ground = Heightmap.Biome.Mountain, Grass = Heightmap.Biome.Mountain, GrassAmount = 0.5f,
                    Tint = new Color(0.9f, 0.95f, 1f), RockTop = true, AlwaysSnow = true, Trees = new[] { "firtree" },
                    Rocks = new[] { "rock1+mountain", "rock3+mountain" }, Small = new[] { "pickable+stone" }, Monsters = new[] { "wolf", "drake", "fenring" },
                    Fx = "snow", TreeArea = 500f, RockArea = 200f },
                new SkyBiome { Name = "Mirewood", Ground = Heightmap.Biome.Swamp, Grass = Heightmap.Biome.Swamp, GrassAmount = 0.7f,
                    Tint = new Color(0.8f, 0.85f, 0.7f), GiantMushrooms = 5f, Trees = new[] { "swamptree" }, Bushes = new[] { "shrub_2" },
                    Rocks = new[] { "rock4+forest" }, Small = new[] { "pickable+mushroom" }, Cliff = new[] { "shrub_2" },
                    Monsters = new[] { "draugr", "blob", "surtling" }, Fx = "fireflies", FxColor = new Color(0.6f, 1f, 0.7f), Ygg = 0.8f },
                new SkyBiome { Name = "Mistveil Shelf", Ground = Heightmap.Biome.Mistlands, Grass = Heightmap.Biome.Mistlands,
                    Tint = new Color(0.9f, 0.85f, 1f), GiantMushrooms = 3f, Trees = new[] { "yggashoot" }, Bushes = new[] { "shrub_2" },
                    Rocks = new[] { "rock+mistlands" }, Small = new[] { "magecap", "jotunpuffs" },
                    Monsters = new[] { "seeker", "tick", "gjall" }, Fx = "motes", FxColor = new Color(0.75f, 0.6f, 1f) },
            };
            // the home islands: the first right over the spawn, the others around it
            s_islands.Add(new Island { Name = "Home", Shape = Shape.Blob, Biome = Heightmap.Biome.Meadows, Size = 120f, Offset = Vector2.zero, Height = 120f, Seed = 11 });
            // Seed feeds this island's own Random in AssignThemes, so changing it changes the
            // theme and name the island gets.
            s_islands.Add(new Island { Name = "Home 2", Shape = Shape.Long, Biome = Heightmap.Biome.Meadows, Size = 95f, Offset = new Vector2(230f, 90f), Height = 95f, Seed = 23 });
            s_islands.Add(new Island { Name = "Home 3", Shape = Shape.Twin, Biome = Heightmap.Biome.Meadows, Size = 90f, Offset = new Vector2(-150f, 220f), Height = 140f, Seed = 37 });
            s_islands.Add(new Island { Name = "Home 4", Shape = Shape.Mesa, Biome = Heightmap.Biome.Meadows, Size = 100f, Offset = new Vector2(-260f, -110f), Height = 80f, Seed = 41 });
            s_islands.Add(new Island { Name = "Home 5", Shape = Shape.Blob, Biome = Heightmap.Biome.Meadows, Size = 80f, Offset = new Vector2(60f, -280f), Height = 160f, Seed = 59 });
            s_islands.Add(new Island { Name = "Home 6", Shape = Shape.Shard, Biome = Heightmap.Biome.Meadows, Size = 55f, Offset = new Vector2(330f, -170f), Height = 185f, Seed = 67 });
            s_islands.Add(new Island { Name = "Home 7", Shape = Shape.Mesa, Biome = Heightmap.Biome.Meadows, Size = 70f, Offset = new Vector2(-40f, 390f), Height = 110f, Seed = 83 });
            // the Admin Island: built where an admin puts it (AdminIsland), #8 in the list
            s_islands.Add(new Island { Name = "Admin Island", Admin = true, Shape = Shape.Blob, Biome = Heightmap.Biome.Meadows, Size = 100f, Seed = 101 });
        }

        /// <summary>
        /// Collects the prefabs whose lower-cased name contains every '+'-separated word of at
        /// least one pattern. It skips null prefabs, characters, items, pieces unless allowed,
        /// prefabs with no MeshRenderer or LODGroup in any child (inactive ones included), and
        /// names holding a bad fragment. Results follow ZNetScene's prefab order, and each prefab
        /// appears at most once. For example, "rock4+forest" matches "rock4_forest", and
        /// "pickable+mushroom" also matches "Pickable_Mushroom_yellow". ZNetScene.instance must
        /// exist.
        /// </summary>
        private static List<GameObject> Find(string[] patterns, bool allowPieces)
        {
            var found = new List<GameObject>();
            // No patterns means no matches, and the prefab scan is skipped entirely.
            if (patterns.Length == 0)
                return found;

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null)
                    continue;
                if (!allowPieces && prefab.GetComponent<Piece>() != null)
                    continue;
                // Passing true makes the search include inactive children, so prefabs whose
                // visible parts start inactive still count.
                if (prefab.GetComponentInChildren<MeshRenderer>(true) == null && prefab.GetComponentInChildren<LODGroup>(true) == null)
                    continue;

                string name = prefab.name.ToLowerInvariant();
                bool bad = false;
                foreach (string part in s_badParts)
                {
                    if (name.Contains(part))
                    {
                        bad = true;
                        break;
                    }
                }
                if (bad)
                    continue;

                foreach (string pattern in patterns)
                {
                    bool all = true;
                    // A pattern without '+' becomes a single word, so it works as a plain
                    // substring test.
                    foreach (string word in pattern.Split('+'))
                    {
                        if (!name.Contains(word))
                        {
                            all = false;
                            break;
                        }
                    }
                    if (all)
                    {
                        found.Add(prefab);
                        // Stops at the first matching pattern so a prefab that matches two
                        // patterns is not added twice.
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Fills each hand-made theme's prefab lists once by matching its patterns. Trees and rocks
        /// honour the theme's AllowPieces flag, while bushes, small plants, cliff and rim flora
        /// never accept pieces. Giant-mushroom prefabs are searched only when GiantMushrooms is
        /// positive; otherwise the list is left empty rather than null, so later Count checks do
        /// not fail.
        /// </summary>
        private static void ResolveThemes()
        {
            string Names(List<GameObject> list) =>
                list.Count == 0 ? "-" : string.Join(" ", list.ConvertAll(p => p.name));

            if (s_themesResolved)
                return;
            s_themesResolved = true;

            foreach (SkyBiome biome in s_themes)
            {
                biome.TreePrefabs = Find(biome.Trees, biome.AllowPieces);
                biome.BushPrefabs = Find(biome.Bushes, false);
                biome.RockPrefabs = Find(biome.Rocks, biome.AllowPieces);
                biome.SmallPrefabs = Find(biome.Small, false);
                biome.CliffPrefabs = Find(biome.Cliff, false);
                biome.RimPrefabs = Find(biome.Rim, false);
                biome.Mush = biome.GiantMushrooms > 0f ? Find(new[] { "pickable+mushroom" }, false) : new List<GameObject>();
                Plugin.Log.LogInfo("sky biome '" + biome.Name + "': trees " + Names(biome.TreePrefabs) + " | bushes " + Names(biome.BushPrefabs) +
                                   " | rocks " + Names(biome.RockPrefabs) + " | small " + Names(biome.SmallPrefabs) + " | cliffs " + Names(biome.CliffPrefabs) +
                                   " | rim " + Names(biome.RimPrefabs) + (biome.Mush.Count > 0 ? " | giant mushrooms " + Names(biome.Mush) : ""));
            }
        }

        /// <summary>
        /// The deck order depends only on s_seedShift, and each island's roll depends on its Seed
        /// and s_seedShift, so the same shift always gives the same themes. Islands with a cluster
        /// index are skipped.
        /// </summary>
        private static void AssignThemes()
        {
            ResolveThemes();
            var deck = new List<SkyBiome>(s_themes);
            var shuffle = new System.Random(97 + s_seedShift * 7);
            // Fisher–Yates shuffle: for i from the last index down to 1, swap with j drawn
            // uniformly from 0 to i.
            for (int i = deck.Count - 1; i > 0; i--)
            {
                int j = shuffle.Next(i + 1);
                SkyBiome tmp = deck[i];
                deck[i] = deck[j];
                deck[j] = tmp;
            }

            int dealt = 0;
            for (int i = 0; i < s_islands.Count; i++)
            {
                Island isl = s_islands[i];
                if (isl.ClusterIndex >= 0)
                    continue;
                // For example, Home (Seed 11) with shift 0 seeds this Random with 11·613 + 0 + 5 =
                // 6748.
                var r = new System.Random(isl.Seed * 613 + s_seedShift * 97 + 5);
                // A non-admin island takes the next card with 25% chance while cards remain;
                // otherwise RollTheme uses the same Random. The && order means the Admin Island
                // never calls NextDouble, so its random sequence starts untouched. At most six
                // islands get a hand-made theme.
                isl.Theme = !isl.Admin && r.NextDouble() < 0.25 && dealt < deck.Count ? deck[dealt++] : RollTheme(r);
                isl.Biome = isl.Theme.Ground;
                // Non-admin islands lose their "Home N" names to their theme's name; the Admin
                // Island keeps its own.
                if (!isl.Admin)
                    isl.Name = isl.Theme.Name;
            }
        }

        /// <summary>
        /// Sorts every registered prefab into the tree, bush, rock, small-plant and mushroom pools,
        /// once. It first skips characters, items, pieces, prefabs without a mesh, bad fragments,
        /// "_tw" names and "cb_" names such as this file's CB_SkyChest. Only the first matching
        /// branch applies, so a TreeBase prefab with "bush" in its name counts as a tree.
        /// </summary>
        private static void Pools()
        {
            string Names(List<GameObject> list) => string.Join(" ", list.ConvertAll(p => p.name));

            if (s_allTrees != null)
                return;

            s_allTrees = new List<GameObject>();
            s_allBushes = new List<GameObject>();
            s_allRocks = new List<GameObject>();
            s_allSmall = new List<GameObject>();
            s_allMush = new List<GameObject>();
            // Pickables whose name contains any of these words are dropped. For example,
            // "pickable_flint" contains "flint" and is excluded, while "pickable_dandelion" goes
            // into the small pool.
            string[] notPlants = { "remains", "treasure", "surtling", "obsidian", "crystal", "stone", "flint", "branch", "tar", "meat", "dragonegg", "bone", "item", "egg", "chest", "ore", "scrap", "sap" };

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<Piece>() != null)
                    continue;
                if (prefab.GetComponentInChildren<MeshRenderer>(true) == null && prefab.GetComponentInChildren<LODGroup>(true) == null)
                    continue;

                string name = prefab.name.ToLowerInvariant();
                bool bad = false;
                foreach (string part in s_badParts)
                {
                    if (name.Contains(part))
                    {
                        bad = true;
                        break;
                    }
                }
                if (bad || name.Contains("_tw") || name.StartsWith("cb_"))
                    continue;

                if (prefab.GetComponent<TreeBase>() != null)
                {
                    s_allTrees.Add(prefab);
                }
                else if (prefab.GetComponent<Pickable>() != null)
                {
                    // Mushroom pickables go into both the giant-mushroom pool and the small-plant
                    // pool.
                    if (name.Contains("mushroom"))
                    {
                        s_allMush.Add(prefab);
                        s_allSmall.Add(prefab);
                    }
                    else
                    {
                        bool skip = false;
                        foreach (string word in notPlants)
                        {
                            if (name.Contains(word))
                            {
                                skip = true;
                                break;
                            }
                        }
                        if (!skip)
                            (name.Contains("bush") ? s_allBushes : s_allSmall).Add(prefab);
                    }
                }
                else if (name.Contains("bush") || name.Contains("shrub") || name.Contains("heath") || name.Contains("fern"))
                {
                    s_allBushes.Add(prefab);
                }
                else if (name.StartsWith("rock") || name.Contains("_rock") || name.Contains("boulder"))
                {
                    // Rocks with a MineRock5 component are left out of the pool.
                    if (prefab.GetComponent<MineRock5>() == null && !name.Contains("frac"))
                        s_allRocks.Add(prefab);
                }
            }

            // Sorting by ordinal name makes the pools independent of registration order, so Pick
            // with the same seed picks the same prefabs each run.
            foreach (List<GameObject> pool in new[] { s_allTrees, s_allBushes, s_allRocks, s_allSmall, s_allMush })
                pool.Sort((x, y) => string.CompareOrdinal(x.name, y.name));

            Plugin.Log.LogInfo(string.Format("sky biomes: pools - trees {0}: {1}", s_allTrees.Count, Names(s_allTrees)));
            Plugin.Log.LogInfo(string.Format("sky biomes: pools - bushes {0}: {1} | rocks {2}: {3} | plants {4}: {5}",
                s_allBushes.Count, Names(s_allBushes), s_allRocks.Count, Names(s_allRocks), s_allSmall.Count, Names(s_allSmall)));
        }

        /// <summary>
        /// Wants a count between min and max inclusive, then draws with replacement, keeping only
        /// new prefabs, for up to three times that many tries. It can therefore return fewer than
        /// wanted: from a pool of two with want 3, nine tries still yield at most two. An empty
        /// pool returns at once and consumes no random numbers.
        /// </summary>
        private static List<GameObject> Pick(System.Random r, List<GameObject> from, int min, int max)
        {
            var picked = new List<GameObject>();
            if (from.Count == 0)
                return picked;

            int want = r.Next(min, max + 1);
            for (int tries = 0; tries < want * 3 && picked.Count < want; tries++)
            {
                GameObject candidate = from[r.Next(from.Count)];
                if (!picked.Contains(candidate))
                    picked.Add(candidate);
            }
            return picked;
        }

        /// <summary>
        /// Builds a random theme from one Random. The object initializer evaluates its fields in
        /// the order written, each drawing from rnd, so reordering, adding or removing a draw
        /// changes every rolled theme for a given seed. After the base roll, one of six styles
        /// reshapes the lists and densities, and the cliff and rim lists are then built from the
        /// final bushes and rocks.
        /// </summary>
        private static SkyBiome RollTheme(System.Random rnd)
        {
            string Names(List<GameObject> list) =>
                list.Count == 0 ? "-" : string.Join(" ", list.ConvertAll(p => p.name));

            Pools();
            Heightmap.Biome first = s_grassBiomes[rnd.Next(s_grassBiomes.Length)];
            // Half the time a second biome is drawn, and it may equal the first. Grass ORs the two
            // as biome flags.
            Heightmap.Biome second = rnd.NextDouble() < 0.5 ? s_grassBiomes[rnd.Next(s_grassBiomes.Length)] : first;
            // Only a Mountain or DeepNorth first biome can be snowy, with 70% chance. Ground maps
            // DeepNorth to Mountain.
            bool snowy = (first == Heightmap.Biome.Mountain || first == Heightmap.Biome.DeepNorth) && rnd.NextDouble() < 0.7;
            float hue = (float)rnd.NextDouble();

            // Ranges: GrassAmount 0.45–0.95, TreeArea 140–740, BushArea 120–320, RockArea 250–850,
            // SmallArea 40–160. Tint moves 25–60% from white toward a pastel hue. Giant mushrooms
            // occur with 8% chance at a density of 2–8.
            var theme = new SkyBiome
            {
                Name = s_adj[rnd.Next(s_adj.Length)] + " " + s_noun[rnd.Next(s_noun.Length)],
                Ground = first == Heightmap.Biome.Mountain || first == Heightmap.Biome.DeepNorth ? Heightmap.Biome.Mountain : first,
                Grass = first | second,
                GrassAmount = 0.45f + (float)rnd.NextDouble() * 0.5f,
                Tint = Color.Lerp(Color.white, Color.HSVToRGB(hue, 0.35f, 1f), 0.25f + (float)rnd.NextDouble() * 0.35f),
                AlwaysSnow = snowy,
                RockTop = rnd.NextDouble() < 0.08,
                GiantMushrooms = rnd.NextDouble() < 0.08 ? 2f + (float)rnd.NextDouble() * 6f : 0f,
                TreeArea = 140f + (float)rnd.NextDouble() * 600f,
                BushArea = 120f + (float)rnd.NextDouble() * 200f,
                RockArea = 250f + (float)rnd.NextDouble() * 600f,
                SmallArea = 40f + (float)rnd.NextDouble() * 120f,
                Ygg = 0.3f + (float)rnd.NextDouble() * 0.6f,
                Fx = s_fxKinds[rnd.Next(s_fxKinds.Length)],
                FxColor = Color.HSVToRGB((float)rnd.NextDouble(), 0.55f, 1f),
            };
            if (theme.Fx == "snow" && !snowy)
                theme.Fx = "motes";

            // These base picks always run and consume random numbers, even when a style below
            // replaces the list.
            theme.TreePrefabs = Pick(rnd, s_allTrees, 1, 3);
            theme.BushPrefabs = Pick(rnd, s_allBushes, 1, 3);
            theme.RockPrefabs = Pick(rnd, s_allRocks, 1, 2);
            theme.SmallPrefabs = Pick(rnd, s_allSmall, 2, 4);
            theme.Mush = theme.GiantMushrooms > 0f ? Pick(rnd, s_allMush, 1, 3) : new List<GameObject>();

            string style;
            // Style chances: mushroom forest 22%, dense mixed forest 20%, open meadow 16%, rocky
            // 12%, grove and mushrooms 14%, mixed 16%.
            double roll = rnd.NextDouble();
            if (roll < 0.22)
            {
                style = "mushroom forest";
                theme.Mush = Pick(rnd, s_allMush, 2, 4);
                theme.GiantMushrooms = 10f + (float)rnd.NextDouble() * 8f;
                theme.TreeArea = 900f;
                theme.SmallArea = 30f;
                // AddRange does not check for duplicates, so a mushroom can appear twice in
                // SmallPrefabs.
                theme.SmallPrefabs.AddRange(Pick(rnd, s_allMush, 1, 3));
                if (theme.Fx == "")
                    theme.Fx = "fireflies";
            }
            else if (roll < 0.42)
            {
                style = "dense mixed forest";
                theme.TreePrefabs = Pick(rnd, s_allTrees, 3, 5);
                theme.TreeArea = 90f + (float)rnd.NextDouble() * 60f;
                theme.BushArea = 110f;
            }
            else if (roll < 0.58)
            {
                style = "open meadow";
                // TreeArea of 900–1800 is the largest in any style, leaving an open meadow with
                // few trees.
                theme.TreeArea = 900f + (float)rnd.NextDouble() * 900f;
                theme.SmallArea = 28f;
                theme.SmallPrefabs = Pick(rnd, s_allSmall, 3, 6);
                theme.GrassAmount = 1f;
            }
            else if (roll < 0.7)
            {
                style = "rocky";
                theme.RockPrefabs = Pick(rnd, s_allRocks, 2, 4);
                theme.RockArea = 110f;
                theme.TreeArea = 700f;
                // Scales the 0.45–0.95 grass amount down to 0.27–0.57.
                theme.GrassAmount *= 0.6f;
            }
            else if (roll < 0.84)
            {
                style = "grove and mushrooms";
                theme.TreePrefabs = Pick(rnd, s_allTrees, 2, 3);
                theme.Mush = Pick(rnd, s_allMush, 1, 3);
                theme.GiantMushrooms = 4f + (float)rnd.NextDouble() * 4f;
                theme.TreeArea = 180f;
            }
            else
            {
                style = "mixed";
                theme.TreePrefabs = Pick(rnd, s_allTrees, 2, 4);
                theme.TreeArea = 160f + (float)rnd.NextDouble() * 300f;
            }

            // Built after the style branch so that cliffs and rims use the final bush and rock
            // lists.
            theme.CliffPrefabs = new List<GameObject>(theme.BushPrefabs);
            theme.CliffPrefabs.AddRange(theme.RockPrefabs);
            theme.RimPrefabs = new List<GameObject>(theme.BushPrefabs);
            theme.Name = theme.Name ?? "";
            Plugin.Log.LogInfo("sky biome style: " + style);
            theme.CliffPrefabs = new List<GameObject>(theme.BushPrefabs);
            theme.CliffPrefabs.AddRange(theme.RockPrefabs);
            theme.RimPrefabs = new List<GameObject>(theme.BushPrefabs);
            Plugin.Log.LogInfo(string.Format("sky biome rolled '{0}': grass {1}{2}, trees {3} | bushes {4} | rocks {5} | plants {6}{7} | fx {8}",
                theme.Name, theme.Grass, snowy ? " snowy" : "", Names(theme.TreePrefabs), Names(theme.BushPrefabs), Names(theme.RockPrefabs), Names(theme.SmallPrefabs),
                theme.Mush.Count > 0 ? " | giant " + Names(theme.Mush) : "", theme.Fx));
            return theme;
        }

        /// <summary>
        /// Adds a looping particle system above an island for its theme's Fx kind. Islands without
        /// a theme or with an empty Fx get nothing. The emission rate scales with island Size, and
        /// the kind sets the lifetime, size, drift, noise and height.
        /// </summary>
        private static void Feel(Island isl)
        {
            SkyBiome theme = isl.Theme;
            if (theme == null || string.IsNullOrEmpty(theme.Fx))
                return;

            if (s_fxTex == null)
            {
                s_fxTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var pixels = new Color[32 * 32];
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // Maps each pixel centre to the range -1…1. For example, pixel 15 gives u
                        // = 15.5/32·2 − 1 = −0.031.
                        float u = (x + 0.5f) / 32f * 2f - 1f;
                        float v = (y + 0.5f) / 32f * 2f - 1f;
                        float d2 = u * u + v * v;
                        // Alpha is exp(−7d²)·(1−d²), clamped: about 0.98 at the centre, near
                        // 0.0001 at an edge midpoint (d² ≈ 0.94), and 0 in the corners, where d² >
                        // 1 makes it negative.
                        pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Exp(-d2 * 7f) * (1f - d2)));
                    }
                }
                s_fxTex.SetPixels(pixels);
                s_fxTex.Apply();
            }

            var go = new GameObject("Feel");
            go.transform.SetParent(isl.Root.transform, false);
            // Placed six units above the value TopAt gives for the island's centre; some kinds
            // shift it further below.
            go.transform.localPosition = new Vector3(0f, TopAt(isl, 0f, 0f, 0f) + 6f, 0f);

            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuration, so that the Play call at the end starts it
            // with the final settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            // World simulation space means particles already emitted do not follow later moves of
            // the emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(isl.Size * 0.85f, 10f, isl.Size * 0.85f);

            var emission = ps.emission;

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 0.3f;

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 20% of a particle's life, holds, then fades out over
            // the last 25%.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            // Multiplying a Color scales alpha too, so alpha is reset to 1 after the brightening.
            Color color = theme.FxColor * 1.6f;
            color.a = 1f;
            main.startColor = color;

            // For example, "snow" on a Size 120 island emits 144 per second. With lifetimes of 6–9
            // seconds that would approach 1300 particles, so maxParticles caps it at 400. "motes"
            // and any unknown kind use the default branch.
            switch (theme.Fx)
            {
                case "embers":
                    emission.rateOverTime = isl.Size * 0.5f;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 6f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
                    velocity.y = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
                    velocity.x = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                    velocity.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                    noise.strength = 0.8f;
                    // Embers start five units lower, one unit above the top, and rise.
                    go.transform.localPosition += Vector3.down * 5f;
                    break;
                case "fireflies":
                    emission.rateOverTime = isl.Size * 0.25f;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 8f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.15f);
                    velocity.y = new ParticleSystem.MinMaxCurve(-0.1f, 0.15f);
                    noise.strength = 0.6f;
                    shape.scale = new Vector3(isl.Size * 0.8f, 3f, isl.Size * 0.8f);
                    // Fireflies hover in a flat box about 1.5 units above the top.
                    go.transform.localPosition += Vector3.down * 4.5f;
                    break;
                case "snow":
                    emission.rateOverTime = isl.Size * 1.2f;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
                    velocity.y = new ParticleSystem.MinMaxCurve(-1.4f, -0.8f);
                    go.transform.localPosition += Vector3.up * 6f;
                    break;
                case "pollen":
                    emission.rateOverTime = isl.Size * 0.4f;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
                    velocity.y = new ParticleSystem.MinMaxCurve(-0.05f, 0.1f);
                    velocity.x = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
                    break;
                default:
                    emission.rateOverTime = isl.Size * 0.35f;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 9f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.22f);
                    velocity.y = new ParticleSystem.MinMaxCurve(0.05f, 0.3f);
                    break;
            }

            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = MythicAmbience.Additive(s_fxTex, "cb_skybiome_fx");
            ps.Play();
        }

        /// <summary>
        /// Gives the Admin Island by its own name and other islands by their theme's name. It is
        /// null when the player is on no island or the island has no theme.
        /// </summary>
        internal static string HereName
        {
            get
            {
                if (s_here == null)
                    return null;
                if (s_here.Admin)
                    return s_here.Name;
                return s_here.Theme?.Name;
            }
        }

        /// <summary>
        /// Finds the first island, in list order, whose root exists and that holds the local
        /// player. The player's horizontal distance from its Center must be under EdgeAt plus 2 at
        /// that angle, and the height must be from TopAt − 12 up to 40 above Center. A banner shows
        /// only when the island changes to a themed one and 20 seconds have passed since the last
        /// banner. Leaving an island clears s_here without a banner.
        /// </summary>
        private static void WhereAmI()
        {
            Player player = Player.m_localPlayer;
            Island found = null;
            if (player != null)
            {
                foreach (Island isl in s_islands)
                {
                    if (isl.Root == null)
                        continue;
                    Vector3 offset = player.transform.position - isl.Center;
                    float angle = Mathf.Atan2(offset.z, offset.x);
                    // Atan2 returns −π…π, so negative angles are shifted into 0…2π before EdgeAt
                    // is called.
                    float edge = EdgeAt(isl, angle < 0f ? angle + Mathf.PI * 2f : angle);
                    if (new Vector2(offset.x, offset.z).magnitude < edge + 2f && offset.y > TopAt(isl, 0f, 0f, 0f) - 12f && offset.y < 40f)
                    {
                        found = isl;
                        break;
                    }
                }
            }

            if (found != s_here)
            {
                s_here = found;
                // The timer is checked only on a change: leaving and re-entering within 20 seconds
                // updates s_here but shows no second banner.
                if (found != null && found.Theme != null && Time.time - s_bannerAt > 20f && MessageHud.instance != null)
                {
                    s_bannerAt = Time.time;
                    MessageHud.instance.ShowBiomeFoundMsg(found.Admin ? found.Name : found.Theme.Name, true);
                }
            }
        }

        /// <summary>
        /// Clones the vanilla meadows treasure chest, or the black forest one if that is absent,
        /// and gives it a new loot table. Each chest drops 3–6 different kinds, always. Items not
        /// found are skipped, and the logged count is of those found. It then registers the scaled
        /// _Mid and _Far copies. Errors are logged and not rethrown, and finally always
        /// unsubscribes, so it runs once per subscription.
        /// </summary>
        public static void RegisterChest()
        {
            try
            {
                GameObject source = PrefabManager.Instance.GetPrefab("TreasureChest_meadows") ?? PrefabManager.Instance.GetPrefab("TreasureChest_blackforest");
                if (source == null)
                {
                    Plugin.Log.LogWarning("sky chests: no vanilla treasure chest to copy");
                    return;
                }

                GameObject chest = PrefabManager.Instance.CreateClonedPrefab(ChestPrefab, source);
                Container container = chest.GetComponent<Container>();
                container.m_name = "Sky Treasure";
                // m_oneOfEach keeps a kind from being picked twice in one chest, and m_dropChance
                // 1 means the table always drops.
                var table = new DropTable { m_dropMin = 3, m_dropMax = 6, m_dropChance = 1f, m_oneOfEach = true };
                int kinds = 0;
                foreach (var (itemName, min, max, weight) in s_chestLoot)
                {
                    GameObject item = PrefabManager.Instance.GetPrefab(itemName);
                    if (item == null)
                        continue;
                    table.m_drops.Add(new DropTable.DropData { m_item = item, m_stackMin = min, m_stackMax = max, m_weight = weight });
                    kinds++;
                }
                container.m_defaultItems = table;

                Piece piece = chest.GetComponent<Piece>();
                if (piece == null)
                {
                    piece = chest.AddComponent<Piece>();
                    piece.m_name = "Sky Treasure";
                }
                // Players cannot remove the chest as a building piece.
                piece.m_canBeRemoved = false;
                Plugin.Log.LogInfo("sky chests: piece " + (piece != null ? "ok" : "missing"));

                PrefabManager.Instance.AddPrefab(chest);
                Plugin.Log.LogInfo(string.Format("sky chests: registered with {0} kinds of loot (3-6 per chest)", kinds));

                // For example, Mistcap's stacks of 1–3 become 2–5 at scale 1.6 and 2–7 at scale
                // 2.4. Drop counts become 4–7 and 5–8. Weights stay the same.
                foreach (var (suffix, scale, extra) in new[] { ("_Mid", 1.6f, 1), ("_Far", 2.4f, 2) })
                {
                    // Cloned from the configured chest, which copies its name and piece settings;
                    // the loot table is then replaced.
                    GameObject bigger = PrefabManager.Instance.CreateClonedPrefab(ChestPrefab + suffix, chest);
                    var biggerTable = new DropTable { m_dropMin = 3 + extra, m_dropMax = 6 + extra, m_dropChance = 1f, m_oneOfEach = true };
                    foreach (DropTable.DropData drop in table.m_drops)
                    {
                        biggerTable.m_drops.Add(new DropTable.DropData
                        {
                            m_item = drop.m_item,
                            m_stackMin = Mathf.RoundToInt(drop.m_stackMin * scale),
                            m_stackMax = Mathf.RoundToInt(drop.m_stackMax * scale),
                            m_weight = drop.m_weight
                        });
                    }
                    bigger.GetComponent<Container>().m_defaultItems = biggerTable;
                    PrefabManager.Instance.AddPrefab(bigger);
                }
                EpicLootCompat.AddSkyChestTable();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("sky chests: " + ex);
            }
            finally
            {
                // Runs even after an early return or an exception, so the vanilla-prefabs event
                // never calls this twice.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterChest;
            }
        }

        /// <summary>
        /// The fixed islands get keys from their list index, the chest number and s_seedShift. For
        /// example, Home (index 0), chest 2, shift 0 gives "cb_skychest_0_2_0". Cluster islands get
        /// keys from IdOf with a 'w' prefix and no seed shift, so a new shift leaves their keys
        /// unchanged.
        /// </summary>
        private static string ChestKey(Island isl, int n)
        {
            if (isl.ClusterIndex < 0)
                return string.Format("cb_skychest_{0}_{1}_{2}", s_islands.IndexOf(isl), n, s_seedShift);
            return string.Format("cb_skychest_w{0}_{1}", IdOf(isl), n);
        }
    }
}
