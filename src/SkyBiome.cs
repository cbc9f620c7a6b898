/*
 * Holds the settings for one sky zone: ground and grass biomes, grass amount, tint, and flags for
 * rock tops, constant snow, giant mushrooms and whether pieces are allowed. It also lists prefab
 * names per kind with area values, monsters and an effect name and colour. The baked GameObject
 * lists stay null until assigned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// One sky zone: its ground, its trees, its rocks, its cliff ring.
    /// </summary>
    internal class SkyBiome
    {
        public string Name;
        public Heightmap.Biome Ground = Heightmap.Biome.Meadows;
        public Heightmap.Biome Grass = Heightmap.Biome.Meadows;
        public float GrassAmount = 1f;
        public Color Tint = Color.white;
        public bool RockTop = false;
        public bool AlwaysSnow = false;
        public bool AllowPieces = true;
        public float GiantMushrooms = 0f;

        /// <summary>
        /// Name arrays default to empty rather than null, so they can be iterated without checks.
        /// </summary>
        public string[] Trees = new string[0], Bushes = new string[0];
        public string[] Rocks = new string[0], Small = new string[0];
        public string[] Cliff = new string[0], Rim = new string[0];

        public float TreeArea = 260f, BushArea = 180f, RockArea = 550f, SmallArea = 90f;
        public float Ygg = .5f;

        public string[] Monsters = new string[0];
        public string Fx = "";
        public Color FxColor = Color.white;

        // baked meshes
        public List<GameObject> TreePrefabs, BushPrefabs, RockPrefabs, SmallPrefabs, CliffPrefabs, RimPrefabs, Mush;
    }
}
