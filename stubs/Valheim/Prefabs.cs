// Plain stand-in of Valheim's own classes (stand-in only: the catalogue of vanilla prefabs the mod looks up, built as plain GameObjects).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>The vanilla prefabs, items, recipes, status effects, locations, vegetation, grass,
/// weathers and raids that the game's registries start with. Every prefab is a plain GameObject
/// under one inactive root (so it never runs), with the components the mod reads. Built on first
/// use; they outlive Frames.Reset, as the game's do a world change; tables of names per kind, small builders per kind.</summary>
public static partial class VanillaPrefabs
{
    // ---- tables -----------------------------------------------------------------------------

    /// <summary>Items: "Name|type|max stack|weight|extra". Types: M material, C food, W1/W2 weapons,
    /// B bow, X crossbow, S shield, H/Ch/L/Sh armour, A ammo, T trophy, U utility, Tool, Torch, Misc,
    /// F fish. Extra: food "hp,stamina,seconds,regen" or damage "slash=20,pierce=5".</summary>
    public static readonly string[] Items =
    {
        "Wood|M|50|2", "Stone|M|50|2", "Flint|M|50|1", "Resin|M|50|0.3", "Coins|M|999|0", "Feathers|M|50|0.1",
        "LeatherScraps|M|50|0.5", "DeerHide|M|50|1", "TrollHide|M|50|2", "WolfPelt|M|50|1", "LoxPelt|M|50|2",
        "ScaleHide|M|50|1", "AsksvinHide|M|50|1", "BoneFragments|M|50|0.5", "WitheredBone|M|50|1", "CharredBone|M|50|0.5",
        "GreydwarfEye|M|50|0.2", "NeckTail|M|20|0.5", "Entrails|M|50|0.5", "Bloodbag|M|50|0.5", "Ooze|M|50|0.5",
        "Guck|M|50|0.5", "Chitin|M|50|1", "Needle|M|50|0.2", "WolfFang|M|50|0.2", "FreezeGland|M|50|0.3",
        "Carapace|M|50|1", "Mandible|M|50|1", "MorgenSinew|M|50|0.5", "Softtissue|M|50|0.5", "RoyalJelly|M|50|0.5",
        "Sap|M|50|0.5", "SerpentScale|M|50|1", "Crystal|M|50|1", "Obsidian|M|50|2", "Coal|M|50|2", "Eitr|M|50|1",
        "CopperOre|M|30|10", "TinOre|M|30|10", "Copper|M|30|12", "Tin|M|30|12", "Bronze|M|30|12",
        "IronScrap|M|30|10", "Iron|M|30|12", "SilverOre|M|30|10", "Silver|M|30|12", "BlackMetalScrap|M|30|10",
        "BlackMetal|M|30|12", "CopperScrap|M|30|10", "FlametalOreNew|M|30|10", "FlametalNew|M|30|12", "Flametal|M|30|12",
        "FineWood|M|50|2", "RoundLog|M|50|2", "ElderBark|M|50|2", "YggdrasilWood|M|50|2", "Blackwood|M|50|2",
        "BlackMarble|M|50|2", "Grausten|M|50|2", "SurtlingCore|M|50|1", "Thunderstone|M|50|1", "YmirRemains|M|50|1",
        "BarrelRings|M|50|1", "Amber|M|50|0.1", "AmberPearl|M|50|0.1", "Ruby|M|50|0.1", "SilverNecklace|M|50|0.1",
        "HardAntler|M|50|1", "DragonEgg|M|1|200", "AncientSeed|M|50|1", "GoblinTotem|M|50|1", "CryptKey|Misc|1|1",
        "BeechSeeds|M|100|0.1", "BirchSeeds|M|100|0.1", "PineCone|M|100|0.1", "FirCone|M|100|0.1",
        "CarrotSeeds|M|100|0.1", "TurnipSeeds|M|100|0.1", "Barley|M|50|0.5", "Flax|M|50|0.5", "ChickenEgg|M|20|0.5",
        "FishingBait|M|100|0.1",
        "Raspberry|C|50|0.1|7,20,600,1", "Blueberries|C|50|0.1|8,25,600,1", "Cloudberry|C|50|0.1|13,40,900,1",
        "Mushroom|C|50|0.1|15,15,900,1", "MushroomYellow|C|50|0.1|10,30,600,1", "MushroomMagecap|C|50|0.1|25,25,900,1",
        "MushroomJotunPuffs|C|50|0.1|25,25,900,1", "Honey|C|50|0.2|8,35,900,1", "Carrot|C|50|0.3|10,32,900,1",
        "Turnip|C|50|0.3|18,55,1500,1", "Dandelion|M|50|0.1", "Thistle|M|50|0.1",
        "RawMeat|M|20|1", "DeerMeat|M|20|1", "WolfMeat|M|20|1", "LoxMeat|M|20|1", "HareMeat|M|20|1", "BugMeat|M|20|1",
        "AsksvinMeat|M|20|1", "SerpentMeat|M|20|1",
        "CookedMeat|C|20|1|30,10,1200,2", "CookedDeerMeat|C|20|1|35,12,1200,2", "CookedWolfMeat|C|20|1|45,15,1200,3",
        "CookedLoxMeat|C|20|1|50,16,1800,4", "FishCooked|C|20|1|45,15,1200,2", "SerpentMeatCooked|C|20|1|70,23,1800,3",
        "Sausages|C|20|0.1|55,18,1500,3", "Bread|C|10|0.5|23,70,1800,2", "BloodPudding|C|10|0.5|25,75,1800,3",
        "BlackSoup|C|10|1|50,17,1200,3", "QueensJam|C|10|1|14,44,1200,2", "MeadHealthMinor|C|10|1",
        "MeadStaminaMinor|C|10|1", "MeadTasty|C|10|1",
        "Fish1|F|1|2", "Fish2|F|1|2", "Fish3|F|1|2", "Fish6|F|1|2", "Fish8|F|1|2", "Fish12|F|1|2",
        "TrophyBoar|T|20|2", "TrophyDeer|T|20|2", "TrophyNeck|T|20|2", "TrophyGreydwarf|T|20|2", "TrophyTroll|T|20|2",
        "TrophySkeleton|T|20|2", "TrophyDraugr|T|20|2", "TrophyWolf|T|20|2", "TrophyLox|T|20|2", "TrophyEikthyr|T|20|2",
        "TrophyTheElder|T|20|2", "TrophyBonemass|T|20|2", "TrophyDragonQueen|T|20|2", "TrophyGoblinKing|T|20|2",
        "Hammer|Tool|1|2", "Hoe|Tool|1|2", "Cultivator|Tool|1|2", "FishingRod|Tool|1|1",
        "PickaxeAntler|W2|1|2|pickaxe=18,pierce=18", "PickaxeBronze|W2|1|2|pickaxe=27,pierce=27",
        "AxeStone|W1|1|2|slash=15,chop=20", "AxeBronze|W1|1|2|slash=35,chop=40", "Club|W1|1|2|blunt=12",
        "KnifeFlint|W1|1|0.3|slash=10", "SpearFlint|W1|1|1.5|pierce=20", "SwordBronze|W1|1|1.5|slash=35",
        "SwordIron|W1|1|1.5|slash=55", "MaceIron|W1|1|2|blunt=55", "AtgeirBronze|W2|1|3|pierce=50",
        "Bow|B|1|1|pierce=22", "BowFineWood|B|1|1|pierce=32", "CrossbowArbalest|X|1|3|pierce=62",
        "ArrowWood|A|100|0.1|pierce=22", "ArrowFlint|A|100|0.1|pierce=27", "BoltIron|A|100|0.1|pierce=52",
        "BoltBlackmetal|A|100|0.1|pierce=72", "TurretBolt|A|100|0.1|pierce=40", "TurretBoltWood|A|100|0.1|pierce=30",
        "BombOoze|W1|10|0.5|poison=80", "Torch|Torch|1|1|fire=4,blunt=4",
        "ShieldWood|S|1|4", "ShieldBronzeBuckler|S|1|3",
        "HelmetLeather|H|1|1", "HelmetBronze|H|1|2", "HelmetDverger|H|1|1", "ArmorLeatherChest|Ch|1|5",
        "ArmorBronzeChest|Ch|1|10", "ArmorLeatherLegs|L|1|5", "ArmorBronzeLegs|L|1|10", "CapeDeerHide|Sh|1|1",
        "CapeTrollHide|Sh|1|1", "Bilebag|M|50|0.5", "AskHide|M|50|1", "Ice|M|50|1", "SealHide|M|50|1", "MooseSinew|M|50|0.5", "BeltStrength|U|1|1", "Wishbone|U|1|1", "Demister|U|1|1", "Tankard|Misc|1|1",
        "PlayerUnarmed|W1|1|0|blunt=6", "Chain|M|50|1", "Root|M|50|0.5", "DragonTear|M|50|0.3",
        "YagluthDrop|M|50|1", "Wisp|M|50|0.1", "QueenDrop|M|50|1", "FaderDrop|M|50|1", "Bell|M|1|1",
    };

    /// <summary>Creatures: "Name|faction|health|kind|drops|flags|attack". Kind: H humanoid monster, C creature
    /// monster, A animal. Drops "Item:min:max:chance,...". Flags: boss=key, tame, fly, sea. Attack: the damage
    /// of the attack item a fighting creature carries (it is then a Humanoid).</summary>
    public static readonly string[] Creatures =
    {
        "Boar|AnimalsVeg|10|C|RawMeat:1:2:1,LeatherScraps:1:2:1,TrophyBoar:1:1:0.15|tame|slash=10",
        "Deer|AnimalsVeg|10|A|DeerMeat:1:2:1,DeerHide:1:2:1,TrophyDeer:1:1:0.5",
        "Neck|ForestMonsters|5|C|NeckTail:1:1:1,TrophyNeck:1:1:0.1||pierce=6",
        "Hare|AnimalsVeg|20|A|HareMeat:1:2:1,ScaleHide:0:1:0.5",
        "Chicken|AnimalsVeg|5|A|Feathers:1:2:1",
        "Hen|AnimalsVeg|10|A|Feathers:1:2:1|tame",
        "Seagal|AnimalsVeg|1|A|Feathers:1:1:1|fly",
        "Greyling|ForestMonsters|20|H|Resin:1:1:0.5||slash=5",
        "Greydwarf|ForestMonsters|40|H|Stone:1:1:0.5,Wood:1:1:0.5,Resin:1:1:0.5,GreydwarfEye:1:1:0.5,TrophyGreydwarf:1:1:0.05||blunt=20",
        "Greydwarf_Elite|ForestMonsters|60|H|Stone:1:1:0.5,GreydwarfEye:1:2:1||blunt=40",
        "Greydwarf_Shaman|ForestMonsters|60|H|Resin:1:1:1,GreydwarfEye:1:1:1||poison=10",
        "Troll|ForestMonsters|600|H|TrollHide:5:5:1,Coins:20:50:1,TrophyTroll:1:1:0.1||blunt=70",
        "Skeleton|Undead|40|H|BoneFragments:1:1:1,TrophySkeleton:1:1:0.1||slash=35",
        "Skeleton_NoArcher|Undead|40|H|BoneFragments:1:1:1||slash=35",
        "Skeleton_Poison|Undead|100|H|BoneFragments:1:2:1||poison=45",
        "Ghost|Undead|60|C||fly|frost=25",
        "Wraith|Undead|100|C|Chain:1:1:1|fly|slash=60",
        "Draugr|Undead|100|H|Entrails:1:2:1,TrophyDraugr:1:1:0.1||slash=50",
        "Draugr_Elite|Undead|200|H|Entrails:1:2:1||slash=70",
        "Draugr_Ranged|Undead|100|H|Entrails:1:2:1||pierce=40",
        "Blob|Undead|50|C|Ooze:1:2:1||poison=30",
        "BlobElite|Undead|150|C|Ooze:2:3:1||poison=40",
        "Leech|Undead|60|C|Bloodbag:1:1:1|sea|slash=25",
        "Surtling|Demon|20|C|Coal:1:3:1,SurtlingCore:1:1:0.3|fly|fire=20",
        "Wolf|MountainMonsters|80|C|WolfPelt:1:1:1,WolfMeat:1:1:1,WolfFang:0:1:0.5,TrophyWolf:1:1:0.1|tame|slash=35",
        "Fenring|MountainMonsters|300|H|WolfFang:1:2:1||slash=55",
        "Fenring_Cultist|MountainMonsters|400|H|WolfFang:1:2:1||fire=60",
        "Ulv|MountainMonsters|200|C|WolfPelt:1:2:1||slash=50",
        "Bat|MountainMonsters|5|C|LeatherScraps:0:1:0.3|fly|slash=10",
        "StoneGolem|MountainMonsters|1000|C|Stone:5:8:1,Crystal:3:5:1||blunt=100",
        "Hatchling|MountainMonsters|100|C|FreezeGland:1:2:1|fly|frost=40",
        "Lox|PlainsMonsters|1000|C|LoxMeat:4:6:1,LoxPelt:2:3:1,TrophyLox:1:1:0.1|tame|blunt=80",
        "Goblin|PlainsMonsters|175|H|BlackMetalScrap:1:1:0.5,Coins:5:15:0.5||slash=70",
        "GoblinArcher|PlainsMonsters|175|H|BlackMetalScrap:1:1:0.5||pierce=55",
        "GoblinBrute|PlainsMonsters|800|H|BlackMetalScrap:2:3:1||blunt=100",
        "GoblinShaman|PlainsMonsters|100|H|BlackMetalScrap:1:1:0.5||fire=40",
        "Deathsquito|PlainsMonsters|10|C|Needle:1:2:1|fly|pierce=90",
        "Seeker|MistlandsMonsters|200|C|Carapace:1:2:1,Mandible:0:1:0.3||slash=80",
        "SeekerBrute|MistlandsMonsters|1500|C|Carapace:3:5:1||slash=110",
        "SeekerBrood|MistlandsMonsters|40|C|BugMeat:1:1:1||slash=30",
        "Tick|MistlandsMonsters|30|C|BugMeat:0:1:0.5||pierce=20",
        "Gjall|MistlandsMonsters|3000|C|Softtissue:3:5:1|fly|fire=100",
        "Dverger|Dverger|400|H|Softtissue:1:2:1||slash=60",
        "DvergerMage|Dverger|400|H|Softtissue:1:2:1||frost=70",
        "Asksvin|AnimalsVeg|300|C|AsksvinMeat:1:2:1,AsksvinHide:1:2:1|tame|slash=90",
        "Morgen|Demon|2500|C|MorgenSinew:1:2:1||blunt=140",
        "Charred_Melee|Undead|600|H|CharredBone:1:2:1||slash=110",
        "Charred_Archer|Undead|500|H|CharredBone:1:2:1||pierce=90",
        "Charred_Mage|Undead|500|H|CharredBone:1:2:1||fire=100",
        "Volture|Demon|300|C|Feathers:1:3:1|fly|slash=90",
        "Serpent|SeaMonsters|1200|C|SerpentMeat:2:3:1,SerpentScale:3:4:1|sea|slash=80",
        "BonemawSerpent|SeaMonsters|3000|C|SerpentScale:3:5:1|sea|slash=130",
        "Abomination|ForestMonsters|800|C|Guck:1:3:1,Root:1:2:1||blunt=70",
        "FallenValkyrie|Undead|3000|H|CharredBone:2:3:1|fly|slash=120",
        "Skeleton_Hildir|Undead|1200|H|BoneFragments:2:3:1||fire=80", "Fenring_Cultist_Hildir|MountainMonsters|1500|H|WolfFang:2:3:1||frost=80",
        "GoblinBruteBros|PlainsMonsters|2000|H|BlackMetalScrap:3:4:1||blunt=110",
        "Eikthyr|Boss|500|C|TrophyEikthyr:1:1:1,HardAntler:3:3:1|boss=defeated_eikthyr|lightning=20",
        "gd_king|Boss|2500|C|TrophyTheElder:1:1:1,CryptKey:1:1:1|boss=defeated_gdking|blunt=45",
        "Bonemass|Boss|5000|C|TrophyBonemass:1:1:1,Wishbone:1:1:1|boss=defeated_bonemass|poison=90",
        "Dragon|Boss|7500|C|TrophyDragonQueen:1:1:1,DragonTear:10:10:1|boss=defeated_dragon,fly|frost=70",
        "GoblinKing|Boss|10000|H|TrophyGoblinKing:1:1:1,YagluthDrop:3:3:1|boss=defeated_goblinking|fire=100",
        "SeekerQueen|Boss|12500|C|QueenDrop:1:1:1|boss=defeated_queen|slash=120",
        "Fader|Boss|30000|H|FaderDrop:1:1:1|boss=defeated_fader|fire=150",
    };

    /// <summary>Pieces: "Name|category|health|resources|kind". Kind picks the extra component.</summary>
    public static readonly string[] Pieces =
    {
        "piece_workbench|Crafting|1000|Wood:10|workbench",
        "forge|Crafting|1500|Stone:4,Coal:4,Wood:10,Copper:6|forge",
        "forge_ext|Crafting|500|Wood:5,Bronze:2|forge_ext",
        "forge_ext5|Crafting|500|Stone:10,Iron:4|forge_ext",
        "piece_cauldron|Crafting|500|Tin:10|cauldron",
        "piece_magetable|Crafting|1000|YggdrasilWood:15,Sap:5|magetable",
        "piece_chest_wood|Furniture|400|Wood:10|chest",
        "piece_groundtorch|Furniture|300|Wood:2,Resin:2|torch",
        "piece_brazierfloor01|Furniture|500|Bronze:5,Coal:2|torch",
        "fire_pit|Misc|300|Stone:5,Wood:2|fire",
        "piece_cookingstation|Misc|400|Wood:2|cook",
        "smelter|Crafting|1000|Stone:50,SurtlingCore:5|smelter",
        "charcoal_kiln|Crafting|1000|Stone:20,SurtlingCore:5|kiln",
        "piece_banner01|Furniture|100|FineWood:2,LeatherScraps:2|",
        "piece_banner02|Furniture|100|FineWood:2,LeatherScraps:2|",
        "guard_stone|Misc|1000|Stone:5,Wood:5,Resin:5|ward",
        "piece_turret|Misc|1000|Wood:20,BlackMetal:10|turret",
        "piece_catapult|Misc|1000|Wood:20,Iron:10|catapult",
        "stone_stair|BuildingStonecutter|1000|Stone:8|",
        "wood_floor|BuildingWorkbench|400|Wood:2|",
        "wood_wall|BuildingWorkbench|400|Wood:2|",
        "portal_wood|Misc|400|FineWood:20,GreydwarfEye:10,SurtlingCore:2|",
        "portal_stone|Misc|1000|BlackMarble:20|", "sapling_carrot|Misc|5|CarrotSeeds:1|plant",
        "bed|Furniture|200|Wood:8|", "Candle_resin|Furniture|50|Resin:2|torch",
        "blackforge|Crafting|1500|Copper:10,BlackMetal:10,Chain:2|forge", "blackforge_ext1|Crafting|500|BlackMarble:10|forge_ext",
    };

    /// <summary>Harvestables and scenery: "Name|kind|drops|health". Kinds: pick (item:amount), tree,
    /// rock, bush (no drops, destructible), nest (spawner).</summary>
    public static readonly string[] Vegetation =
    {
        "Pickable_Mushroom|pick|Mushroom:1", "Pickable_Mushroom_yellow|pick|MushroomYellow:1",
        "Pickable_Mushroom_Magecap|pick|MushroomMagecap:1", "Pickable_Mushroom_JotunPuffs|pick|MushroomJotunPuffs:1",
        "Pickable_Dandelion|pick|Dandelion:1", "Pickable_Thistle|pick|Thistle:1", "Pickable_Flint|pick|Flint:1",
        "Pickable_Stone|pick|Stone:1", "Pickable_Carrot|pick|Carrot:1", "Pickable_Barley_Wild|pick|Barley:2", "Pickable_Flax_Wild|pick|Flax:2",
        "RaspberryBush|pick|Raspberry:1", "BlueberryBush|pick|Blueberries:1", "CloudberryBush|pick|Cloudberry:1",
        "Beech1|tree|Wood:10,BeechSeeds:1|40", "Beech_small1|tree|Wood:2|10", "Birch1|tree|FineWood:10,BirchSeeds:1|80",
        "Birch2|tree|FineWood:10|80", "Oak1|tree|FineWood:12,Wood:5|200", "FirTree|tree|Wood:10,FirCone:1|80",
        "FirTree_small|tree|Wood:2|10", "Pinetree_01|tree|RoundLog:10,PineCone:1|100", "SwampTree1|tree|ElderBark:10|200",
        "SwampTree2|tree|ElderBark:6|150", "YggaShoot1|tree|YggdrasilWood:10|300", "YggaShoot2|tree|YggdrasilWood:10|300",
        "YggaShoot_small1|tree|YggdrasilWood:3|100",
        "Rock_3|rock|Stone:10|150", "Rock_4|rock|Stone:10|150", "Rock_7|rock|Stone:12|150", "rock4_forest|rock|Stone:10|150",
        "rock4_coast|rock|Stone:10|150", "rock4_heath|rock|Stone:10|150", "rock1_mountain|rock|Stone:12|200",
        "rock3_mountain|rock|Stone:12|200", "rock_mistlands1|rock|Stone:10,BlackMarble:4|300",
        "Bush01|bush||10", "Bush02_en|bush||10", "Bush01_heath|bush||10", "shrub_2|bush||10", "shrub_2_heath|bush||10",
        "Spawner_GreydwarfNest|nest|Greydwarf,Greydwarf_Elite|100", "Spawner_DraugrPile|nest|Draugr,Draugr_Elite|400",
    };

    /// <summary>Effect prefabs (no ZNetView, removed after a moment).</summary>
    public static readonly string[] Effects =
    {
        "vfx_HealthUpgrade", "vfx_Burning", "vfx_Frost", "vfx_HitSparks", "vfx_Poison", "vfx_Potion_health_medium",
        "vfx_RockHit", "vfx_Smoked", "vfx_Wet", "vfx_bomb_explode", "vfx_explosion", "vfx_ghost_hit",
        "vfx_poisonarrow_hit", "vfx_rock_destroyed", "vfx_spawn_large", "vfx_spawn_small", "vfx_ghost_death",
        "vfx_player_death", "vfx_boar_love", "vfx_creature_love", "vfx_offering", "vfx_prespawn",
        "sfx_StaffLightning_charge", "sfx_ballista_hit", "sfx_bomb_explode", "sfx_chest_close", "sfx_chest_open",
        "sfx_rock_destroyed", "sfx_ghost_death", "sfx_ghost_alerted", "sfx_player_death", "sfx_ballista_fire",
        "sfx_catapult_fire", "sfx_offering", "sfx_prespawn", "sfx_build_hammer_wood", "sfx_wraith_idle",
        "fx_DvergerMage_Mistile_die", "fx_ItemSparkles", "fx_UpgradeStation_Fail", "fx_UpgradeStation_Success",
        "fx_bloodweapon_hit", "fx_boar_pet", "fx_catapult_hit", "fx_creature_tamed", "fx_float_hitwater",
        "fx_iceshard_hit", "fx_lavasplash_small", "fx_lightningweapon_hit", "fx_natureweapon_hit",
        "fx_runestone_activate", "fx_summon_start", "fx_wolf_pet", "fx_Fader_Roar",
    };

    /// <summary>Other networked objects: "Name|kind".</summary>
    public static readonly string[] Others =
    {
        "Karve|ship", "VikingShip|ship", "Raft|ship", "VikingShip_Ashlands|ship",
        "Cart|cart", "CargoCrate|crate", "TreasureChest_meadows|crate", "TreasureChest_blackforest|crate",
        "Player_ragdoll|ragdoll", "Ghost_ragdoll|ragdoll", "demister_ball|demister", "Catapult_projectile|projectile",
        "oozebomb_projectile|projectile", "turretbolt_projectile|projectile", "oozebomb_explosion|scenery",
        "bone_pile|scenery", "branch_dead|scenery", "_TerrainCompiler|terrain", "_ZoneCtrl|zonectrl",
        "Crow|bird", "Seagal_bird|bird", "BossStone_Eikthyr|bossstone", "Vegvisir|vegvisir=", "Vegvisir_Eikthyr|vegvisir=Eikthyrnir",
        "Vegvisir_GDKing|vegvisir=GDKing", "Vegvisir_Bonemass|vegvisir=Bonemass", "Vegvisir_DragonQueen|vegvisir=Dragonqueen",
        "Vegvisir_GoblinKing|vegvisir=GoblinKing", "RuneStone_Meadows|runestone", "Haldor|trader",
    };

    /// <summary>Locations: "Name|biome|count|min distance|max distance|flags". Flags: interior, build
    /// (building allowed), icon, boss=creature:item:count, vendor, vegvisir=target, runestone, temple.</summary>
    public static readonly string[] Locations =
    {
        "StartTemple|Meadows|1|0|0|build,icon,temple",
        "Eikthyrnir|Meadows|1|150|800|boss=Eikthyr:TrophyDeer:2",
        "Vegvisir_Eikthyr|Meadows|2|100|900|vegvisir=Eikthyrnir",
        "Runestone_Meadows|Meadows|3|100|1000|build,runestone",
        "GDKing|BlackForest|1|1000|3000|boss=gd_king:AncientSeed:3",
        "Vegvisir_GDKing|BlackForest|2|800|3000|vegvisir=GDKing",
        "Vendor_BlackForest|BlackForest|1|900|3000|build,icon,vendor",
        "Crypt2|BlackForest|3|800|3000|interior",
        "TrollCave02|BlackForest|2|800|3000|interior",
        "Bonemass|Swamp|1|1500|5000|boss=Bonemass:WitheredBone:10",
        "Vegvisir_Bonemass|Swamp|2|1500|5000|vegvisir=Bonemass",
        "SunkenCrypt4|Swamp|3|1500|5000|interior",
        "BogWitch_Camp|Swamp|1|1500|5000|build,icon",
        "Dragonqueen|Mountain|1|3000|5000|boss=Dragon:DragonEgg:3",
        "Vegvisir_DragonQueen|Mountain|2|3000|5000|vegvisir=Dragonqueen",
        "MountainCave02|Mountain|2|3000|5000|interior",
        "Hildir_camp|Meadows,BlackForest|1|600|2500|build,icon",
        "GoblinKing|Plains|1|3000|7000|boss=GoblinKing:GoblinTotem:5",
        "Mistlands_DvergrTownEntrance1|Mistlands|2|5000|9000|interior",
        "Mistlands_DvergrBossEntrance1|Mistlands|1|5000|9000|interior",
        "MorgenHole1|AshLands|2|6000|10000|",
        "CharredFortress|AshLands|1|6000|10000|",
        "FaderLocation|AshLands|1|6500|10000|boss=Fader:Bell:1",
    };

    /// <summary>Vegetation rules per zone (living world): "prefab|biomes|min|max|group".</summary>
    public static readonly string[] VegetationRules =
    {
        "Beech1|Meadows|3|6|1", "Oak1|Meadows|0|1|1", "Bush01|Meadows,BlackForest|1|3|1", "Rock_3|Meadows|0|1|1",
        "Pickable_Mushroom|Meadows,BlackForest|0|1|3", "Pickable_Dandelion|Meadows|0|2|2", "Pickable_Flint|Meadows|0|1|1",
        "Pickable_Stone|Meadows,BlackForest|0|1|1", "RaspberryBush|Meadows|0|2|2",
        "FirTree|BlackForest,Mountain|4|8|1", "Pinetree_01|BlackForest|1|3|1", "BlueberryBush|BlackForest|0|2|2",
        "Pickable_Thistle|BlackForest,Swamp|0|1|1", "rock4_forest|BlackForest|0|1|1", "Spawner_GreydwarfNest|BlackForest|0|0.2|1",
        "SwampTree1|Swamp|2|4|1", "Spawner_DraugrPile|Swamp|0|0.2|1", "rock1_mountain|Mountain|1|2|1",
        "Birch1|Plains|1|2|1", "CloudberryBush|Plains|0|2|2", "Pickable_Barley_Wild|Plains|0|1|3", "Pickable_Flax_Wild|Plains|0|1|3",
        "rock4_heath|Plains|0|1|1", "YggaShoot1|Mistlands|1|3|1", "rock_mistlands1|Mistlands|0|1|1",
        "Pickable_Mushroom_Magecap|Mistlands|0|1|2", "Pickable_Mushroom_JotunPuffs|Mistlands|0|1|2",
    };

    /// <summary>Creature spawners of a zone (living world): "prefab|biomes|max|interval|chance|day/night|key".</summary>
    public static readonly string[] Spawners =
    {
        "Boar|Meadows|2|120|30|day|", "Deer|Meadows,BlackForest|2|120|30|any|", "Neck|Meadows|2|120|20|any|",
        "Greyling|Meadows|1|200|20|any|", "Greydwarf|Meadows|1|300|20|night|defeated_eikthyr",
        "Greydwarf|BlackForest|3|120|30|any|", "Greydwarf_Elite|BlackForest|1|300|20|any|defeated_gdking",
        "Skeleton|BlackForest|2|200|20|night|", "Troll|BlackForest|1|1000|10|any|",
        "Draugr|Swamp|2|120|30|any|", "Blob|Swamp|2|200|20|any|", "Leech|Swamp|2|200|20|any|", "Surtling|Swamp|1|300|10|any|defeated_bonemass",
        "Wolf|Mountain|3|200|20|any|", "Fenring|Mountain|1|500|10|night|", "StoneGolem|Mountain|1|1000|10|any|", "Hatchling|Mountain|2|300|20|any|",
        "Lox|Plains|2|300|20|any|", "Goblin|Plains|3|200|20|any|", "Deathsquito|Plains|2|200|20|any|",
        "Seeker|Mistlands|2|200|20|any|", "Hare|Mistlands|2|200|20|any|", "Tick|Mistlands|2|300|10|any|",
        "Asksvin|AshLands|2|200|20|any|", "Charred_Melee|AshLands|2|200|20|any|", "Serpent|Ocean|1|600|10|any|",
    };

    /// <summary>Haldor's wares: "item|stack|price|key".</summary>
    public static readonly string[] TraderItems =
    {
        "FishingRod|1|350|", "FishingBait|20|10|", "BeltStrength|1|950|", "Tankard|1|100|",
        "YmirRemains|1|120|defeated_gdking", "Thunderstone|1|50|defeated_gdking", "BarrelRings|3|100|defeated_bonemass",
        "HelmetDverger|1|620|defeated_bonemass", "ChickenEgg|1|1500|defeated_goblinking",
    };

    /// <summary>Recipes: "item|amount|station|resources".</summary>
    public static readonly string[] Recipes =
    {
        "Hammer|1||Wood:3,Stone:2", "Hoe|1||Wood:5,Stone:2", "Torch|1||Wood:1,Resin:1", "Club|1||Wood:6",
        "AxeStone|1||Wood:5,Stone:4", "PickaxeAntler|1|piece_workbench|Wood:10,HardAntler:1",
        "KnifeFlint|1|piece_workbench|Wood:2,Flint:4", "SpearFlint|1|piece_workbench|Wood:5,Flint:10",
        "Bow|1|piece_workbench|Wood:10,LeatherScraps:8", "ArrowWood|20|piece_workbench|Wood:8",
        "ArrowFlint|20|piece_workbench|Wood:8,Flint:2", "ShieldWood|1|piece_workbench|Wood:10",
        "ArmorLeatherChest|1|piece_workbench|DeerHide:6", "ArmorLeatherLegs|1|piece_workbench|DeerHide:6",
        "HelmetLeather|1|piece_workbench|DeerHide:6", "CapeDeerHide|1|piece_workbench|DeerHide:4,BoneFragments:1",
        "AxeBronze|1|forge|Wood:4,Bronze:8,LeatherScraps:2", "SwordBronze|1|forge|Wood:2,Bronze:8,LeatherScraps:2",
        "SwordIron|1|forge|Wood:2,Iron:20,LeatherScraps:3", "MaceIron|1|forge|ElderBark:4,Iron:20",
        "Cultivator|1|forge|Wood:5,Copper:5", "BoltIron|20|forge|Wood:8,Iron:1,Feathers:2",
        "Sausages|4|piece_cauldron|Entrails:4,RawMeat:1,Thistle:4", "BlackSoup|1|piece_cauldron|Bloodbag:1,Honey:1,Turnip:1",
    };

    /// <summary>Weathers: "Name|flags" (wet, cold, coldnight, freezing, freezingnight, dark, default).</summary>
    public static readonly string[] Environments =
    {
        "Clear|default", "Twilight_Clear|", "Misty|", "LightRain|wet", "Rain|wet", "ThunderStorm|wet",
        "DeepForest Mist|", "SwampRain|wet", "Snow|cold,freezingnight", "SnowStorm|freezing", "Twilight_Snow|cold",
        "Heath clear|", "Mistlands_clear|", "Mistlands_rain|wet", "Mistlands_thunder|wet", "Ashrain|", "Darklands_dark|dark",
        "Eikthyr|", "GDKing|", "Bonemass|wet", "Moder|freezing", "GoblinKing|", "Crypt|dark", "SunkenCrypt|wet,dark",
    };

    /// <summary>Weathers per biome: "biome|env:weight,...".</summary>
    public static readonly string[] BiomeEnvironments =
    {
        "Meadows|Clear:5,Twilight_Clear:1,Misty:1,LightRain:1,Rain:1,ThunderStorm:1",
        "BlackForest|DeepForest Mist:5,Clear:1,Rain:1,ThunderStorm:1",
        "Swamp|SwampRain:5,Misty:1",
        "Mountain|Snow:5,SnowStorm:1,Twilight_Snow:1,Clear:1",
        "Plains|Heath clear:5,Misty:1,LightRain:1,Twilight_Clear:1",
        "Mistlands|Mistlands_clear:5,Mistlands_rain:1,Mistlands_thunder:1",
        "AshLands|Ashrain:5",
        "DeepNorth|SnowStorm:5,Twilight_Snow:2",
        "Ocean|Clear:5,Rain:1,ThunderStorm:1,Misty:1",
    };

    /// <summary>Raids: "name|required keys|not required keys|duration|spawns|start|end".</summary>
    public static readonly string[] Raids =
    {
        "army_eikthyr|defeated_eikthyr||90|Boar,Neck|The ground is shaking|The creatures are calming down",
        "army_theelder|defeated_gdking||120|Greydwarf,Greydwarf_Elite,Greydwarf_Shaman|The forest is moving...|The forest rests again",
        "foresttrolls|defeated_gdking|defeated_dragon|80|Troll|The ground is shaking|The trolls are leaving",
        "skeletons|defeated_bonemass||120|Skeleton,Skeleton_Poison|Skeleton surprise!|The undead army is gone",
        "blobs|defeated_bonemass||120|Blob,BlobElite|A foul smell from the swamp|The smell is gone",
        "army_bonemass|defeated_bonemass||150|Draugr,Draugr_Elite|A foul smell from the swamp|The smell is gone",
        "wolves|defeated_bonemass||120|Wolf|You are being hunted|The hunt is over",
        "army_moder|defeated_dragon||150|Hatchling|A cold wind blows from the mountains|The air warms again",
        "bats|defeated_dragon||120|Bat|You stirred the cauldron|The bats are gone",
        "army_goblin|defeated_goblinking||150|Goblin,GoblinArcher,GoblinBrute,GoblinShaman|The horde is attacking|The horde has retreated",
        "army_seekers|defeated_queen||150|Seeker,SeekerBrute|They sought you out|The seekers are gone",
        "army_charred|defeated_fader||150|Charred_Melee,Charred_Archer,Charred_Mage|The dead rise from the ashes|The ashes settle",
    };

    /// <summary>Status effects: "Name|ttl|flags" (flags: demister, coldres, guardian).</summary>
    public static readonly string[] StatusEffects =
    {
        "Burning|5|", "Wet|120|", "Poison|10|", "Frost|5|", "Lightning|3|", "Smoked|3|", "Spirit|3|", "Tared|20|",
        "Rested|480|", "Resting|0|", "Shelter|0|", "CampFire|0|", "Cold|0|", "Freezing|0|", "Encumbered|0|",
        "SoftDeath|600|", "Demister|0|demister", "GP_Eikthyr|300|guardian", "GP_TheElder|300|guardian",
        "GP_Bonemass|300|guardian", "GP_Moder|300|guardian,coldres", "GP_Yagluth|300|guardian", "GP_Queen|300|guardian",
    };

    /// <summary>Grass layers: "prefab|biomes|material|amount".</summary>
    public static readonly string[] Clutter =
    {
        "instanced_meadows_grass|Meadows|grasscross_meadows|80", "instanced_meadows_grass_short|Meadows|grasscross_meadows_short|40",
        "instanced_forest_groundcover|BlackForest|grasscross_forest|60", "instanced_heathgrass|Plains|grasscross_heath|80",
        "instanced_swamp_grass|Swamp|grasscross_swamp|40", "instanced_mistlands_grass_short|Mistlands|grasscross_mistlands|60",
    };

    // ---- state ------------------------------------------------------------------------------

    private static GameObject s_root;
    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>();
    private static readonly List<GameObject> s_netPrefabs = new List<GameObject>();
    private static readonly List<GameObject> s_nonNetPrefabs = new List<GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly List<StatusEffect> s_statusEffects = new List<StatusEffect>();
    private static readonly List<ZoneSystem.ZoneLocation> s_locations = new List<ZoneSystem.ZoneLocation>();
    private static readonly List<ZoneSystem.ZoneVegetation> s_vegetation = new List<ZoneSystem.ZoneVegetation>();
    private static readonly List<ClutterSystem.Clutter> s_clutter = new List<ClutterSystem.Clutter>();
    private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>();
    private static GameObject s_zonePrefab;
    private static PieceTable s_hammerTable;
    private static Texture2D s_blank;
    private static Mesh s_cube;
    private static readonly Dictionary<string, Texture2D> s_textures = new Dictionary<string, Texture2D>();

    /// <summary>The root all templates hang under (inactive).</summary>
    public static GameObject Root
    {
        get
        {
            EnsureBuilt();
            return s_root;
        }
    }

    public static GameObject Get(string name)
    {
        EnsureBuilt();
        return s_byName.TryGetValue(name, out GameObject go) ? go : null;
    }

    /// <summary>Forgets the templates (they are rebuilt on next use).</summary>
    public static void Clear()
    {
        if (s_root != null) UnityEngine.Object.DestroyImmediate(s_root);
        s_root = null;
        s_byName.Clear();
        s_netPrefabs.Clear();
        s_nonNetPrefabs.Clear();
        s_items.Clear();
        s_recipes.Clear();
        s_statusEffects.Clear();
        s_locations.Clear();
        s_vegetation.Clear();
        s_clutter.Clear();
        s_words.Clear();
        s_zonePrefab = null;
        s_hammerTable = null;
        s_blank = null;
        s_cube = null;
        s_textures.Clear();
    }

    // ---- registries -------------------------------------------------------------------------

    public static void FillScene(ZNetScene scene)
    {
        EnsureBuilt();
        scene.m_prefabs.AddRange(s_netPrefabs);
        scene.m_nonNetViewPrefabs.AddRange(s_nonNetPrefabs);
    }

    public static void FillObjectDB(ObjectDB db)
    {
        EnsureBuilt();
        db.m_items.AddRange(s_items);
        db.m_recipes.AddRange(s_recipes);
        db.m_StatusEffects.AddRange(s_statusEffects);
    }

    public static void FillZoneSystem(ZoneSystem zs)
    {
        EnsureBuilt();
        zs.m_zonePrefab = s_zonePrefab;
        zs.m_zoneCtrlPrefab = Get("_ZoneCtrl");
        foreach (ZoneSystem.ZoneLocation l in s_locations) zs.m_locations.Add(l.Clone());
        foreach (ZoneSystem.ZoneVegetation v in s_vegetation) zs.m_vegetation.Add(v.Clone());
    }

    public static void FillClutter(ClutterSystem cs)
    {
        EnsureBuilt();
        foreach (ClutterSystem.Clutter c in s_clutter)
            cs.m_clutter.Add(new ClutterSystem.Clutter
            {
                m_name = c.m_name, m_enabled = true, m_biome = c.m_biome, m_instanced = true, m_prefab = c.m_prefab,
                m_amount = c.m_amount, m_onUncleared = true, m_scaleMin = 0.8f, m_scaleMax = 1.2f, m_fractalScale = c.m_fractalScale,
                m_fractalOffset = c.m_fractalOffset, m_fractalTresholdMin = c.m_fractalTresholdMin, m_fractalTresholdMax = c.m_fractalTresholdMax
            });
    }

    public static void FillEnvironments(EnvMan env)
    {
        foreach (string row in Environments)
        {
            string[] f = row.Split('|');
            string flags = f[1];
            var e = new EnvSetup
            {
                m_name = f[0],
                m_default = Has(flags, "default"),
                m_isWet = Has(flags, "wet"),
                m_isCold = Has(flags, "cold"),
                m_isFreezing = Has(flags, "freezing"),
                m_isFreezingAtNight = Has(flags, "freezingnight"),
                m_alwaysDark = Has(flags, "dark")
            };
            if (e.m_isWet) e.m_fogDensityDay = e.m_fogDensityMorning = e.m_fogDensityEvening = 0.03f;
            if (e.m_alwaysDark) e.m_lightIntensityDay = 0.1f;
            env.m_environments.Add(e);
        }
        foreach (string row in BiomeEnvironments)
        {
            string[] f = row.Split('|');
            var b = new BiomeEnvSetup { m_name = f[0], m_biome = ParseBiomes(f[0]) };
            foreach (string entry in f[1].Split(','))
            {
                int c = entry.LastIndexOf(':');
                b.m_environments.Add(new EnvEntry { m_environment = entry.Substring(0, c), m_weight = F(entry.Substring(c + 1)) });
            }
            env.m_biomes.Add(b);
        }
    }

    public static void FillEvents(RandEventSystem res)
    {
        EnsureBuilt();
        foreach (string row in Raids)
        {
            string[] f = row.Split('|');
            var ev = new RandomEvent
            {
                m_name = f[0],
                m_duration = F(f[3]),
                m_startMessage = f[5],
                m_endMessage = f[6],
                m_nearBaseOnly = true
            };
            ev.m_requiredGlobalKeys.AddRange(Split(f[1]));
            ev.m_notRequiredGlobalKeys.AddRange(Split(f[2]));
            foreach (string c in Split(f[4]))
                ev.m_spawn.Add(new SpawnSystem.SpawnData { m_name = c, m_prefab = Get(c), m_maxSpawned = 3, m_spawnInterval = 20f, m_spawnChance = 60f, m_huntPlayer = true, m_groupSizeMin = 1, m_groupSizeMax = 2 });
            res.m_events.Add(ev);
        }
    }

    /// <summary>The English words of the vanilla tokens ($item_wood → Wood...).</summary>
    public static void FillWords(Localization loc)
    {
        EnsureBuilt();
        foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
            if (b != Heightmap.Biome.None && b != Heightmap.Biome.All) s_words["biome_" + b.ToString().ToLowerInvariant()] = b == Heightmap.Biome.AshLands ? "Ashlands" : DisplayName(b.ToString());
        s_words["KEY_Use"] = "E";
        s_words["piece_use"] = "Use";
        foreach (var kv in s_words) loc.AddWord(kv.Key, kv.Value);
    }

    // ---- build ------------------------------------------------------------------------------

    public static void EnsureBuilt()
    {
        if (s_root != null) return;
        Clear();
        s_root = new GameObject("_VanillaPrefabs");
        s_root.SetActive(false);
        Frames.KeepOverReset(s_root); // the game's prefabs are loaded once and outlive a world change
        s_blank = new Texture2D(4, 4) { name = "icon_blank" };
        GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
        s_cube = cube.GetComponent<MeshFilter>().sharedMesh;
        UnityEngine.Object.DestroyImmediate(cube);
        foreach (string row in Items) BuildItem(row);
        BuildStatusEffects();
        foreach (string row in Effects) BuildEffect(row);
        foreach (string row in Creatures) BuildCreature(row);
        BuildPlayer();
        BuildHammerTable();
        foreach (string row in Pieces) BuildPiece(row);
        foreach (string row in Vegetation) BuildVegetation(row);
        foreach (string row in Others) BuildOther(row);
        BuildLinks();
        foreach (string row in Recipes) BuildRecipe(row);
        foreach (string row in Locations) BuildLocation(row);
        foreach (string row in VegetationRules) BuildVegetationRule(row);
        foreach (string row in Clutter) BuildClutter(row);
        BuildZone();
    }

    private static GameObject New(string name, bool net, bool persistent = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        if (net)
        {
            ZNetView nv = go.AddComponent<ZNetView>();
            nv.m_persistent = persistent;
            s_netPrefabs.Add(go);
        }
        else s_nonNetPrefabs.Add(go);
        s_byName[name] = go;
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPos)
    {
        var c = new GameObject(name);
        c.transform.SetParent(parent.transform, false);
        c.transform.localPosition = localPos;
        return c;
    }

    private static Sprite Icon(string name)
    {
        // Every icon is the same blank 4x4 texture under a new name, whereas each of the game's
        // icons is its own picture of the item.
        Sprite s = Sprite.Create(s_blank, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        s.name = name;
        return s;
    }

    /// <summary>A plain 8x8 texture per colour kind, shared by the materials of that kind.</summary>
    private static Texture2D Tex(string kind)
    {
        if (s_textures.TryGetValue(kind, out Texture2D t)) return t;
        Color c;
        switch (kind)
        {
            case "leaf": c = new Color(0.25f, 0.55f, 0.2f, 1f); break;
            case "bark": c = new Color(0.4f, 0.28f, 0.18f, 1f); break;
            case "rock": c = new Color(0.5f, 0.5f, 0.52f, 1f); break;
            case "hide": c = new Color(0.45f, 0.33f, 0.22f, 1f); break;
            case "wood": c = new Color(0.55f, 0.4f, 0.25f, 1f); break;
            case "sail": c = new Color(0.85f, 0.8f, 0.7f, 1f); break;
            case "skin": c = new Color(0.85f, 0.7f, 0.6f, 1f); break;
            default: c = new Color(0.6f, 0.6f, 0.6f, 1f); break;
        }
        t = new Texture2D(8, 8) { name = kind + "_d" };
        var px = new Color[64];
        for (int i = 0; i < px.Length; i++) px[i] = c;
        t.SetPixels(px);
        t.Apply();
        s_textures[kind] = t;
        return t;
    }

    /// <summary>The game's own shaders, declared once with the usual properties.</summary>
    private static Shader GameShader(string name)
    {
        Shader sh = Shader.Find(name);
        if (sh != null) return sh;
        var props = new List<(string, UnityEngine.Rendering.ShaderPropertyType)>
        {
            ("_MainTex", UnityEngine.Rendering.ShaderPropertyType.Texture), ("_Color", UnityEngine.Rendering.ShaderPropertyType.Color),
            ("_BumpMap", UnityEngine.Rendering.ShaderPropertyType.Texture), ("_EmissionColor", UnityEngine.Rendering.ShaderPropertyType.Color),
            ("_EmissionMap", UnityEngine.Rendering.ShaderPropertyType.Texture), ("_Glossiness", UnityEngine.Rendering.ShaderPropertyType.Range),
            ("_Metallic", UnityEngine.Rendering.ShaderPropertyType.Range), ("_Cutoff", UnityEngine.Rendering.ShaderPropertyType.Range)
        };
        if (name == "Custom/Vegetation" || name == "Custom/Grass" || name == "Custom/Piece")
        {
            props.Add(("_AddSnow", UnityEngine.Rendering.ShaderPropertyType.Float));
            props.Add(("_AddRain", UnityEngine.Rendering.ShaderPropertyType.Float));
        }
        if (name == "Custom/Heightmap") props.Add(("_DiffuseArrayTex", UnityEngine.Rendering.ShaderPropertyType.Texture));
        return Shader.Define(name, props.ToArray());
    }

    private static string ShaderFor(string texKind)
    {
        switch (texKind)
        {
            case "leaf":
            case "bark": return "Custom/Vegetation";
            case "wood":
            case "rock":
            case "sail": return "Custom/Piece";
            case "hide": return "Custom/Creature";
            case "skin": return "Custom/Player";
            default: return "Standard";
        }
    }

    /// <summary>A box-shaped model child with its own material (named after the part).</summary>
    private static GameObject Model(GameObject parent, string child, string material, string texKind, Vector3 localPos, Vector3 scale)
    {
        GameObject m = Child(parent, child, localPos);
        m.transform.localScale = scale;
        // Every model shares the same cube mesh and differs only by scale and a plain
        // single-colour material, whereas the game's prefabs carry their own meshes.
        m.AddComponent<MeshFilter>().sharedMesh = s_cube;
        var mat = new Material(GameShader(ShaderFor(texKind))) { name = material };
        mat.mainTexture = Tex(texKind);
        m.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return m;
    }

    /// <summary>"CopperOre" → "Copper ore".</summary>
    public static string DisplayName(string prefab)
    {
        var sb = new StringBuilder();
        string p = prefab.Replace('_', ' ');
        for (int i = 0; i < p.Length; i++)
        {
            char c = p[i];
            if (i > 0 && char.IsUpper(c) && char.IsLower(p[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(c));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    private static string Word(string prefix, string prefab)
    {
        string key = prefix + prefab.ToLowerInvariant();
        s_words[key] = DisplayName(prefab);
        return "$" + key;
    }

    private static void BuildItem(string row)
    {
        string[] f = row.Split('|');
        string name = f[0];
        GameObject go = New(name, true);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
        sh.m_name = Word("item_", name);
        sh.m_description = sh.m_name + "_description";
        // Every description is just the display name with a full stop, whereas the game's items
        // carry their own description text.
        s_words["item_" + name.ToLowerInvariant() + "_description"] = DisplayName(name) + ".";
        sh.m_itemType = ItemTypeOf(f[1]);
        sh.m_maxStackSize = int.Parse(f[2], CultureInfo.InvariantCulture);
        sh.m_weight = F(f[3]);
        sh.m_icons = new[] { Icon(name) };
        // Only ores, scraps and the dragon egg are kept from teleporting here. Smelted metals such
        // as Copper, Bronze, Iron or Silver stay teleportable, which the game does not allow.
        // FlametalOreNew also passes, because its name does not end in "Ore".
        sh.m_teleportable = !name.EndsWith("Ore") && name != "DragonEgg" && !name.EndsWith("Scrap");
        sh.m_maxQuality = sh.m_maxStackSize == 1 ? 4 : 1;
        sh.m_useDurability = sh.m_maxStackSize == 1 && sh.m_itemType != ItemDrop.ItemData.ItemType.Misc && sh.m_itemType != ItemDrop.ItemData.ItemType.Trophy;
        if (f.Length > 4 && f[4].Length > 0)
        {
            if (sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                string[] food = f[4].Split(',');
                sh.m_food = F(food[0]);
                sh.m_foodStamina = F(food[1]);
                sh.m_foodBurnTime = F(food[2]);
                sh.m_foodRegen = F(food[3]);
            }
            else sh.m_damages = Damage(f[4]);
        }
        switch (sh.m_itemType)
        {
            // Every shield gets the same block power of 10, whereas the game sets a different
            // value for each shield.
            case ItemDrop.ItemData.ItemType.Shield: sh.m_blockPower = 10f; sh.m_skillType = Skills.SkillType.Blocking; break;
            case ItemDrop.ItemData.ItemType.Bow: sh.m_skillType = Skills.SkillType.Bows; sh.m_ammoType = "$ammo_arrows"; break;
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            // Every helmet, chest and legs piece gets the same armour of 4, whereas the game's
            // armour values differ from piece to piece.
            case ItemDrop.ItemData.ItemType.Legs: sh.m_armor = 4f; break;
            case ItemDrop.ItemData.ItemType.Ammo: sh.m_ammoType = name.StartsWith("Bolt") || name.StartsWith("Turret") ? "$ammo_bolts" : "$ammo_arrows"; break;
        }
        if (name.StartsWith("Axe")) sh.m_skillType = Skills.SkillType.Axes;
        else if (name.StartsWith("Pickaxe")) sh.m_skillType = Skills.SkillType.Pickaxes;
        else if (name.StartsWith("Club") || name.StartsWith("Mace")) sh.m_skillType = Skills.SkillType.Clubs;
        else if (name.StartsWith("Knife")) sh.m_skillType = Skills.SkillType.Knives;
        else if (name.StartsWith("Spear")) sh.m_skillType = Skills.SkillType.Spears;
        else if (name.StartsWith("Atgeir")) sh.m_skillType = Skills.SkillType.Polearms;
        else if (name.StartsWith("Crossbow")) sh.m_skillType = Skills.SkillType.Crossbows;
        else if (name == "PlayerUnarmed") sh.m_skillType = Skills.SkillType.Unarmed;
        drop.m_itemData.m_dropPrefab = go;
        GameObject look = Model(go, "model", name + "_mat", sh.m_itemType == ItemDrop.ItemData.ItemType.Consumable ? "leaf" : "metal", Vector3.zero, Vector3.one * 0.3f);
        GameObject attach = Child(go, "attach", Vector3.zero);
        GameObject held = Child(attach, "model", Vector3.zero);
        held.transform.localScale = Vector3.one * 0.3f;
        held.AddComponent<MeshFilter>().sharedMesh = s_cube;
        held.AddComponent<MeshRenderer>().sharedMaterial = look.GetComponent<MeshRenderer>().sharedMaterial;
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>();
        s_items.Add(go);
    }

    private static ItemDrop.ItemData.ItemType ItemTypeOf(string t)
    {
        switch (t)
        {
            case "M": return ItemDrop.ItemData.ItemType.Material;
            case "C": return ItemDrop.ItemData.ItemType.Consumable;
            case "W1": return ItemDrop.ItemData.ItemType.OneHandedWeapon;
            case "W2": return ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            case "B":
            case "X": return ItemDrop.ItemData.ItemType.Bow;
            case "S": return ItemDrop.ItemData.ItemType.Shield;
            case "H": return ItemDrop.ItemData.ItemType.Helmet;
            case "Ch": return ItemDrop.ItemData.ItemType.Chest;
            case "L": return ItemDrop.ItemData.ItemType.Legs;
            case "Sh": return ItemDrop.ItemData.ItemType.Shoulder;
            case "A": return ItemDrop.ItemData.ItemType.Ammo;
            case "T": return ItemDrop.ItemData.ItemType.Trophy;
            case "U": return ItemDrop.ItemData.ItemType.Utility;
            case "Tool": return ItemDrop.ItemData.ItemType.Tool;
            case "Torch": return ItemDrop.ItemData.ItemType.Torch;
            case "F": return ItemDrop.ItemData.ItemType.Fish;
            default: return ItemDrop.ItemData.ItemType.Misc;
        }
    }

    private static HitData.DamageTypes Damage(string spec)
    {
        var d = new HitData.DamageTypes();
        foreach (string part in spec.Split(','))
        {
            string[] kv = part.Split('=');
            float v = F(kv[1]);
            switch (kv[0])
            {
                case "blunt": d.m_blunt = v; break;
                case "slash": d.m_slash = v; break;
                case "pierce": d.m_pierce = v; break;
                case "chop": d.m_chop = v; break;
                case "pickaxe": d.m_pickaxe = v; break;
                case "fire": d.m_fire = v; break;
                case "frost": d.m_frost = v; break;
                case "lightning": d.m_lightning = v; break;
                case "poison": d.m_poison = v; break;
                case "spirit": d.m_spirit = v; break;
            }
        }
        return d;
    }

    private static void BuildStatusEffects()
    {
        foreach (string row in StatusEffects)
        {
            string[] f = row.Split('|');
            // Only Demister gets its own effect class. All the other effects, Burning, Poison and
            // Rested among them, are plain SE_Stats here, whereas the game gives those their own
            // status effect classes with their own behaviour.
            StatusEffect se = Has(f[2], "demister") ? ScriptableObject.CreateInstance<SE_Demister>() : ScriptableObject.CreateInstance<SE_Stats>();
            se.name = f[0];
            string key = "se_" + f[0].ToLowerInvariant() + "_name";
            se.m_name = "$" + key;
            s_words[key] = DisplayName(f[0].Replace("GP_", ""));
            se.m_ttl = F(f[1]);
            se.m_icon = Icon(f[0]);
            if (Has(f[2], "coldres")) se.m_attributes |= StatusEffect.StatusAttribute.ColdResistance;
            if (Has(f[2], "guardian")) se.m_cooldown = 1200f;
            s_statusEffects.Add(se);
        }
    }

    private static StatusEffect SE(string name) => s_statusEffects.Find(s => s.name == name);

    private static void BuildEffect(string name)
    {
        GameObject go = New(name, false);
        TimedDestruction td = go.AddComponent<TimedDestruction>();
        td.m_timeout = 2f;
        td.m_triggerOnAwake = true;
    }

    private static EffectList Fx(params string[] names)
    {
        var list = new List<EffectList.EffectData>();
        foreach (string n in names)
        {
            GameObject p = s_byName.TryGetValue(n, out GameObject g) ? g : null;
            if (p != null) list.Add(new EffectList.EffectData { m_prefab = p, m_enabled = true });
        }
        return new EffectList { m_effectPrefabs = list.ToArray() };
    }

    private static void BuildCreature(string row)
    {
        string[] f = row.Split('|');
        string name = f[0];
        string flags = f.Length > 5 ? f[5] : "";
        GameObject go = New(name, true);
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        GameObject visual = Child(go, "Visual", Vector3.zero);
        Model(visual, "body", name.ToLowerInvariant() + "_mat", "hide", new Vector3(0f, 0.8f, 0f), new Vector3(0.8f, 1.6f, 0.8f));
        GameObject eye = Child(go, "EyePos", new Vector3(0f, 1.6f, 0.2f));
        Character c = f[3] == "H" || f.Length > 6 ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        if (f.Length > 6)
        {
            BuildItem(name + "_attack|W1|1|0|" + f[6]);
            ((Humanoid)c).m_defaultItems = new[] { s_byName[name + "_attack"] };
        }
        c.m_name = Word("enemy_", name);
        c.m_faction = (Character.Faction)Enum.Parse(typeof(Character.Faction), f[1]);
        c.m_health = F(f[2]);
        c.m_visual = visual;
        c.m_eye = eye.transform;
        c.m_flying = Has(flags, "fly");
        c.m_boss = Opt(flags, "boss") != null;
        if (c.m_boss) c.m_defeatSetGlobalKey = Opt(flags, "boss");
        // Every creature gets the ghost's death effects and the same hit sparks, whereas the game
        // gives each creature its own effects.
        c.m_deathEffects = Fx("vfx_ghost_death", "sfx_ghost_death");
        c.m_hitEffects = Fx("vfx_HitSparks");
        BaseAI ai = f[3] == "A" ? go.AddComponent<AnimalAI>() : go.AddComponent<MonsterAI>();
        ai.m_randomFly = c.m_flying;
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        foreach (string d in Split(f[4]))
        {
            string[] p = d.Split(':');
            GameObject item = s_byName.TryGetValue(p[0], out GameObject g) ? g : null;
            if (item == null) continue;
            drops.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = item,
                m_amountMin = int.Parse(p[1], CultureInfo.InvariantCulture),
                m_amountMax = int.Parse(p[2], CultureInfo.InvariantCulture),
                m_chance = F(p[3])
            });
        }
        if (Has(flags, "tame")) go.AddComponent<Tameable>();
        go.AddComponent<FootStep>();
    }

    private static void BuildPlayer()
    {
        GameObject ragdoll = New("Player_ragdoll", true, false);
        ragdoll.AddComponent<Ragdoll>();
        GameObject go = New("Player", true, false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        GameObject visual = Child(go, "Visual", Vector3.zero);
        visual.AddComponent<Animator>();
        Model(visual, "body", "PlayerMat", "skin", new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f));
        GameObject eye = Child(go, "EyePos", new Vector3(0f, 1.7f, 0.1f));
        go.AddComponent<Skills>();
        go.AddComponent<VisEquipment>();
        Player p = go.AddComponent<Player>();
        p.m_name = "Human";
        p.m_visual = visual;
        p.m_eye = eye.transform;
        p.m_health = 25f;
        p.m_deathEffects = Fx("Player_ragdoll", "vfx_player_death", "sfx_player_death");
        GameObject unarmed = s_byName["PlayerUnarmed"];
        p.m_unarmedWeapon = unarmed.GetComponent<ItemDrop>();
        go.AddComponent<FootStep>();
    }

    private static void BuildHammerTable()
    {
        GameObject tables = New("_HammerPieceTable", false);
        s_nonNetPrefabs.Remove(tables);
        s_hammerTable = tables.AddComponent<PieceTable>();
        GameObject hammer = s_byName["Hammer"];
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = s_hammerTable;
    }

    private static Piece.Requirement[] Requirements(string spec)
    {
        var list = new List<Piece.Requirement>();
        foreach (string r in Split(spec))
        {
            string[] p = r.Split(':');
            GameObject item = s_byName.TryGetValue(p[0], out GameObject g) ? g : null;
            int n = int.Parse(p[1], CultureInfo.InvariantCulture);
            if (item == null || n <= 0) continue;
            list.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = n });
        }
        return list.ToArray();
    }

    private static ItemDrop Item(string name) => s_byName.TryGetValue(name, out GameObject g) ? g.GetComponent<ItemDrop>() : null;

    private static void BuildPiece(string row)
    {
        string[] f = row.Split('|');
        string name = f[0];
        string kind = f.Length > 4 ? f[4] : "";
        GameObject go = New(name, true);
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Word("piece_", name.Replace("piece_", ""));
        piece.m_icon = Icon(name);
        piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), f[1]);
        piece.m_resources = Requirements(f[3]);
        piece.m_placeEffect = Fx("sfx_build_hammer_wood");
        WearNTear wnt = go.AddComponent<WearNTear>();
        wnt.m_health = F(f[2]);
        wnt.m_new = Model(go, "new", name + "_mat", name.StartsWith("stone") || name.StartsWith("portal_stone") || kind == "smelter" || kind == "kiln" ? "rock" : "wood", new Vector3(0f, 0.5f, 0f), Vector3.one);
        go.AddComponent<BoxCollider>();
        // Kinds with no case here, such as the bed, the banners and both portals, get only Piece
        // and WearNTear. They therefore lack the game's Bed and TeleportWorld behaviour.
        switch (kind)
        {
            case "workbench":
            case "forge":
            case "cauldron":
            case "magetable":
                CraftingStation st = go.AddComponent<CraftingStation>();
                st.m_name = piece.m_name;
                break;
            case "forge_ext":
                go.AddComponent<StationExtension>();
                break;
            case "chest":
                Container chest = go.AddComponent<Container>();
                chest.m_name = piece.m_name;
                chest.m_width = 5;
                chest.m_height = 2;
                break;
            case "torch":
            case "fire":
                Fireplace fp = go.AddComponent<Fireplace>();
                fp.m_name = piece.m_name;
                fp.m_fuelItem = Item(kind == "torch" ? "Resin" : "Wood");
                fp.m_maxFuel = kind == "torch" ? 4f : 10f;
                fp.m_startFuel = kind == "torch" ? 2f : 1f;
                fp.m_secPerFuel = kind == "torch" ? 20000f : 5000f;
                var area = Child(go, "FireArea", Vector3.zero).AddComponent<EffectArea>();
                area.m_type = EffectArea.Type.Fire | EffectArea.Type.Heat;
                break;
            case "cook":
                CookingStation cs = go.AddComponent<CookingStation>();
                cs.m_name = piece.m_name;
                foreach (string pair in new[] { "RawMeat:CookedMeat", "DeerMeat:CookedDeerMeat", "WolfMeat:CookedWolfMeat", "LoxMeat:CookedLoxMeat", "SerpentMeat:SerpentMeatCooked" })
                {
                    string[] p = pair.Split(':');
                    cs.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item(p[0]), m_to = Item(p[1]), m_cookTime = 25f });
                }
                break;
            case "smelter":
            case "kiln":
                Smelter sm = go.AddComponent<Smelter>();
                sm.m_name = piece.m_name;
                sm.m_fuelItem = kind == "kiln" ? null : Item("Coal");
                string conv = kind == "kiln" ? "Wood:Coal,RoundLog:Coal,FineWood:Coal" : "CopperOre:Copper,TinOre:Tin,IronScrap:Iron,SilverOre:Silver,CopperScrap:Copper";
                foreach (string pair in conv.Split(','))
                {
                    string[] p = pair.Split(':');
                    sm.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(p[0]), m_to = Item(p[1]) });
                }
                break;
            case "ward":
                PrivateArea pa = go.AddComponent<PrivateArea>();
                pa.m_name = piece.m_name;
                pa.m_radius = 32f;
                var baseArea = Child(go, "PlayerBase", Vector3.zero).AddComponent<EffectArea>();
                baseArea.m_type = EffectArea.Type.PlayerBase;
                baseArea.m_radius = 20f;
                break;
            case "plant":
                Plant plant = go.AddComponent<Plant>();
                plant.m_name = piece.m_name;
                plant.m_growTime = 4000f;
                plant.m_growTimeMax = 5000f;
                break;
            case "turret":
                Turret t = go.AddComponent<Turret>();
                t.m_eye = Child(go, "Eye", new Vector3(0f, 1.5f, 0.5f)).transform;
                t.m_shootEffect = Fx("sfx_ballista_fire");
                break;
        }
        s_hammerTable.m_pieces.Add(go);
    }

    private static DropTable Drops(string spec)
    {
        var table = new DropTable();
        foreach (string d in Split(spec))
        {
            string[] p = d.Split(':');
            GameObject item = s_byName.TryGetValue(p[0], out GameObject g) ? g : null;
            if (item == null) continue;
            int n = p.Length > 1 ? int.Parse(p[1], CultureInfo.InvariantCulture) : 1;
            var dd = new DropTable.DropData();
            dd.m_item = item;
            dd.m_stackMin = Math.Max(1, n / 2);
            dd.m_stackMax = Math.Max(1, n);
            dd.m_weight = 1f;
            table.m_drops.Add(dd);
        }
        table.m_dropMin = table.m_dropMax = Math.Max(1, table.m_drops.Count);
        table.m_oneOfEach = true;
        return table;
    }

    private static void BuildVegetation(string row)
    {
        string[] f = row.Split('|');
        string name = f[0];
        float health = f.Length > 3 ? F(f[3]) : 20f;
        GameObject go = New(name, true);
        switch (f[1])
        {
            case "tree":
                Model(go, "trunk", name.ToLowerInvariant() + "_bark", "bark", new Vector3(0f, 3f, 0f), new Vector3(0.6f, 6f, 0.6f));
                Model(go, "leaves", name.ToLowerInvariant() + "_leaf", "leaf", new Vector3(0f, 7f, 0f), new Vector3(4f, 4f, 4f));
                go.AddComponent<CapsuleCollider>();
                break;
            case "rock":
                Model(go, "model", name.ToLowerInvariant() + "_rock", "rock", new Vector3(0f, 1f, 0f), new Vector3(3f, 2f, 3f));
                go.AddComponent<BoxCollider>();
                break;
            case "nest":
                Model(go, "model", name.ToLowerInvariant() + "_mat", "bark", new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 2f));
                break;
            default:
                Model(go, "model", name.ToLowerInvariant() + "_leaf", "leaf", new Vector3(0f, 0.3f, 0f), new Vector3(0.6f, 0.6f, 0.6f));
                break;
        }
        switch (f[1])
        {
            case "pick":
                Pickable pk = go.AddComponent<Pickable>();
                string[] p = f[2].Split(':');
                pk.m_itemPrefab = s_byName[p[0]];
                pk.m_amount = int.Parse(p[1], CultureInfo.InvariantCulture);
                pk.m_respawnTimeMinutes = name.EndsWith("Bush") ? 300f : 0f;
                break;
            case "tree":
                TreeBase tree = go.AddComponent<TreeBase>();
                tree.m_health = health;
                tree.m_dropWhenDestroyed = Drops(f[2]);
                tree.m_destroyedEffect = Fx("vfx_RockHit");
                Child(go, "Trunk", Vector3.zero);
                break;
            case "rock":
                MineRock rock = go.AddComponent<MineRock>();
                rock.m_name = Word("piece_", name);
                rock.m_health = health;
                rock.m_dropItems = Drops(f[2]);
                rock.m_destroyedEffect = Fx("vfx_rock_destroyed", "sfx_rock_destroyed");
                rock.m_hitEffect = Fx("vfx_RockHit");
                break;
            case "bush":
                Destructible bush = go.AddComponent<Destructible>();
                bush.m_health = health;
                break;
            case "nest":
                Destructible nest = go.AddComponent<Destructible>();
                nest.m_health = health;
                SpawnArea sa = go.AddComponent<SpawnArea>();
                foreach (string c in Split(f[2]))
                    if (s_byName.TryGetValue(c, out GameObject cp)) sa.m_prefabs.Add(new SpawnArea.SpawnData { m_prefab = cp });
                sa.m_spawnEffects = Fx("vfx_spawn_small");
                break;
        }
    }

    private static void BuildOther(string row)
    {
        string[] f = row.Split('|');
        string name = f[0];
        if (f[1].StartsWith("vegvisir="))
        {
            GameObject go = New(name, true);
            Model(go, "model", "vegvisir_stone", "rock", new Vector3(0f, 2f, 0f), new Vector3(1.5f, 4f, 0.6f));
            Vegvisir v = go.AddComponent<Vegvisir>();
            v.m_locationName = f[1].Substring("vegvisir=".Length);
            v.m_pinName = DisplayName(v.m_locationName);
            return;
        }
        switch (f[1])
        {
            case "ship":
                BuildShip(name);
                break;
            case "runestone":
            {
                GameObject go = New(name, true);
                Model(go, "model", "runestone_mat", "rock", new Vector3(0f, 1.5f, 0f), new Vector3(1.2f, 3f, 0.5f));
                RuneStone rs = go.AddComponent<RuneStone>();
                rs.m_name = "$piece_rune_stone";
                // Every rune stone shows this one fixed line, whereas the game's rune stones carry
                // their own texts.
                rs.m_text = "The old ones were here before you.";
                break;
            }
            case "trader":
            {
                GameObject go = New(name, true, false);
                Model(go, "body", "haldor_mat", "hide", new Vector3(0f, 0.9f, 0f), new Vector3(0.8f, 1.8f, 0.8f));
                Trader t = go.AddComponent<Trader>();
                t.m_name = "$npc_haldor";
                s_words["npc_haldor"] = "Haldor";
                foreach (string w in TraderItems)
                {
                    string[] p = w.Split('|');
                    ItemDrop it = Item(p[0]);
                    if (it == null) continue;
                    t.m_items.Add(new Trader.TradeItem { m_prefab = it, m_stack = int.Parse(p[1], CultureInfo.InvariantCulture), m_price = int.Parse(p[2], CultureInfo.InvariantCulture), m_requiredGlobalKey = p[3] });
                }
                break;
            }
            case "cart":
            {
                GameObject go = New(name, true);
                go.AddComponent<Rigidbody>();
                Piece piece = go.AddComponent<Piece>();
                piece.m_name = Word("tool_", name);
                go.AddComponent<WearNTear>().m_health = 400f;
                Container box = Child(go, "Container", Vector3.up).AddComponent<Container>();
                box.m_name = piece.m_name;
                box.m_width = 6;
                box.m_height = 3;
                go.AddComponent<Vagon>();
                break;
            }
            case "crate":
            {
                GameObject go = New(name, true);
                Container box = go.AddComponent<Container>();
                box.m_name = Word("piece_", name);
                box.m_width = 4;
                box.m_height = 2;
                break;
            }
            case "ragdoll":
                if (!s_byName.ContainsKey(name)) New(name, true, false).AddComponent<Ragdoll>();
                break;
            case "demister":
            {
                GameObject go = New(name, false);
                go.AddComponent<ParticleSystemForceField>();
                go.AddComponent<Demister>();
                break;
            }
            case "projectile":
            {
                GameObject go = New(name, true, false);
                Model(go, "model", name + "_mat", "rock", Vector3.zero, Vector3.one * 0.4f);
                Projectile pr = go.AddComponent<Projectile>();
                pr.m_hitEffects = Fx("fx_catapult_hit", "vfx_rock_destroyed", "sfx_rock_destroyed");
                pr.m_hitWaterEffects = Fx("fx_float_hitwater");
                break;
            }
            case "scenery":
                New(name, true);
                break;
            case "terrain":
            {
                GameObject go = New(name, true);
                go.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Terrain;
                go.AddComponent<TerrainComp>();
                break;
            }
            case "zonectrl":
            {
                GameObject go = New(name, true, false);
                go.AddComponent<SpawnSystem>();
                SpawnSystemList list = go.AddComponent<SpawnSystemList>();
                foreach (string s in Spawners) list.m_spawners.Add(SpawnRule(s));
                break;
            }
            case "bird":
            {
                GameObject go = New(name, true, false);
                RandomFlyingBird bird = go.AddComponent<RandomFlyingBird>();
                bird.m_flyingModel = Child(go, "flying", Vector3.zero);
                bird.m_landedModel = Child(go, "landed", Vector3.zero);
                break;
            }
            case "bossstone":
            {
                GameObject go = New(name, true);
                BossStone bs = go.AddComponent<BossStone>();
                bs.m_globalKey = "defeated_eikthyr";
                bs.m_activeEffect = Child(go, "Active", Vector3.up);
                go.AddComponent<RuneStone>().m_name = "$piece_bossstone";
                break;
            }
        }
    }

    private static SpawnSystem.SpawnData SpawnRule(string row)
    {
        string[] f = row.Split('|');
        return new SpawnSystem.SpawnData
        {
            m_name = f[0],
            m_prefab = s_byName.TryGetValue(f[0], out GameObject g) ? g : null,
            m_biome = ParseBiomes(f[1]),
            m_maxSpawned = int.Parse(f[2], CultureInfo.InvariantCulture),
            m_spawnInterval = F(f[3]),
            m_spawnChance = F(f[4]),
            m_spawnAtDay = f[5] != "night",
            m_spawnAtNight = f[5] != "day",
            m_requiredGlobalKey = f[6],
            m_minAltitude = f[1] == "Ocean" ? -1000f : 0f,
            m_maxAltitude = f[1] == "Ocean" ? 0f : 1000f,
            m_groupSizeMin = 1,
            m_groupSizeMax = f[0] == "Boar" || f[0] == "Wolf" || f[0] == "Greydwarf" ? 2 : 1
        };
    }

    private static void BuildShip(string name)
    {
        GameObject go = New(name, true);
        go.GetComponent<ZNetView>().m_type = ZDO.ObjectType.Prioritized;
        Rigidbody body = go.AddComponent<Rigidbody>();
        float length = name == "Raft" ? 4f : name == "Karve" ? 9f : 18f;
        float width = name == "Raft" ? 3f : name == "Karve" ? 3f : 5f;
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Word("ship_", name);
        piece.m_waterPiece = true;
        piece.m_resources = Requirements(name == "Raft" ? "Wood:20,Resin:6" : name == "Karve" ? "FineWood:30,Bronze:10,Resin:20,DeerHide:10" : "FineWood:40,ElderBark:40,Iron:40,DeerHide:10");
        WearNTear wnt = go.AddComponent<WearNTear>();
        wnt.m_health = name == "Raft" ? 300f : name == "Karve" ? 500f : 1000f;
        Model(go, "hull", name.ToLowerInvariant() + "_hull", "wood", new Vector3(0f, 0.5f, 0f), new Vector3(width, 1f, length));
        GameObject floatGo = Child(go, "FloatCollider", Vector3.zero);
        BoxCollider box = floatGo.AddComponent<BoxCollider>();
        box.size = new Vector3(width, 1f, length);
        GameObject controls = Child(go, "ShipControlls", new Vector3(0f, 1f, -length * 0.4f));
        Ship ship = go.AddComponent<Ship>();
        ship.m_floatCollider = box;
        ship.m_sailObject = Child(go, "Sail", new Vector3(0f, 4f, 0f));
        Model(ship.m_sailObject, "sail_full", name.ToLowerInvariant() + "_sail", "sail", Vector3.zero, new Vector3(width * 0.9f, 4f, 0.1f));
        ship.m_mastObject = Child(go, "Mast", new Vector3(0f, 3f, 0f));
        ship.m_rudderObject = Child(go, "Rudder", new Vector3(0f, 0f, -length * 0.5f));
        ship.m_controlGuiPos = Child(go, "ControlGui", new Vector3(0f, 2f, -length * 0.4f)).transform;
        ShipControlls sc = controls.AddComponent<ShipControlls>();
        sc.m_ship = ship;
        sc.m_attachPoint = Child(controls, "AttachPoint", Vector3.zero).transform;
        ship.m_shipControlls = sc;
        if (name != "Raft")
        {
            Container hold = Child(go, "piece_chest", new Vector3(0f, 0.5f, length * 0.2f)).AddComponent<Container>();
            hold.m_name = "$msg_stored";
            hold.m_width = name == "Karve" ? 2 : 6;
            hold.m_height = name == "Karve" ? 2 : 3;
            Chair seat = Child(go, "Seat", new Vector3(0.8f, 0.8f, 0f)).AddComponent<Chair>();
            seat.m_inShip = true;
            seat.m_attachPoint = seat.transform;
        }
        if (name == "VikingShip_Ashlands")
        {
            Turret t = Child(go, "Ballista", new Vector3(0f, 2f, length * 0.4f)).AddComponent<Turret>();
            t.m_eye = Child(t.gameObject, "Eye", new Vector3(0f, 0.5f, 0.5f)).transform;
            t.m_shootEffect = Fx("sfx_ballista_fire");
        }
        s_hammerTable.m_pieces.Add(go);
    }

    /// <summary>Links between prefabs built earlier: the wisp light, the catapult's shot, the trader's wares.</summary>
    private static void BuildLinks()
    {
        SE_Demister demist = SE("Demister") as SE_Demister;
        if (demist != null)
        {
            demist.m_ballPrefab = s_byName["demister_ball"];
            s_byName["Demister"].GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = demist;
        }
        ItemDrop.ItemData.SharedData bomb = s_byName["BombOoze"].GetComponent<ItemDrop>().m_itemData.m_shared;
        bomb.m_attack.m_attackType = Attack.AttackType.Projectile;
        bomb.m_attack.m_attackProjectile = s_byName["oozebomb_projectile"];
        Projectile ooze = s_byName["oozebomb_projectile"].GetComponent<Projectile>();
        ooze.m_aoe = 3f;
        ooze.m_spawnOnHit = s_byName["oozebomb_explosion"];
        ooze.m_hitEffects = Fx("vfx_bomb_explode", "sfx_bomb_explode");
        Catapult cat = s_byName["piece_catapult"].AddComponent<Catapult>();
        cat.m_projectile = s_byName["Catapult_projectile"].GetComponent<Projectile>();
        cat.m_shootEffect = Fx("sfx_catapult_fire");
        s_byName["Hoe"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = s_hammerTable;
        s_byName["sapling_carrot"].GetComponent<Plant>().m_grownPrefabs = new[] { s_byName["Pickable_Carrot"] };
        foreach (string bolt in new[] { "TurretBolt", "TurretBoltWood" })
        {
            Attack shot = s_byName[bolt].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            shot.m_attackProjectile = s_byName["turretbolt_projectile"];
            shot.m_projectileVel = 60f;
        }
    }

    private static void BuildRecipe(string row)
    {
        string[] f = row.Split('|');
        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = "Recipe_" + f[0];
        r.m_item = Item(f[0]);
        r.m_amount = int.Parse(f[1], CultureInfo.InvariantCulture);
        r.m_craftingStation = f[2].Length > 0 && s_byName.TryGetValue(f[2], out GameObject st) ? st.GetComponent<CraftingStation>() : null;
        r.m_resources = Requirements(f[3]);
        if (r.m_item != null) s_recipes.Add(r);
    }

    private static void BuildLocation(string row)
    {
        string[] f = row.Split('|');
        string name = f[0];
        string flags = f[5];
        var go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        Location loc = go.AddComponent<Location>();
        loc.m_hasInterior = Has(flags, "interior");
        loc.m_noBuild = !Has(flags, "build");
        loc.m_exteriorRadius = Has(flags, "temple") ? 25f : 16f;
        loc.m_biome = ParseBiomes(f[1]);
        string boss = Opt(flags, "boss");
        if (boss != null)
        {
            string[] b = boss.Split(':');
            GameObject altar = Child(go, "offeraltar", new Vector3(0f, 1f, 0f));
            altar.AddComponent<ZNetView>().m_persistent = true;
            OfferingBowl bowl = altar.AddComponent<OfferingBowl>();
            bowl.m_name = "$piece_offerbowl";
            bowl.m_bossPrefab = s_byName.TryGetValue(b[0], out GameObject bp) ? bp : null;
            bowl.m_bossItem = Item(b[1]);
            bowl.m_bossItems = int.Parse(b[2], CultureInfo.InvariantCulture);
            bowl.m_spawnBossDelay = 5f;
            bowl.m_spawnBossMaxDistance = 20f;
            bowl.m_spawnBossStartEffects = Fx("vfx_prespawn", "sfx_prespawn");
            bowl.m_spawnBossDoneffects = Fx("vfx_spawn_large");
            bowl.m_fuelAddedEffects = Fx("vfx_offering", "sfx_offering");
        }
        string target = Opt(flags, "vegvisir");
        if (target != null && s_byName.TryGetValue(name, out GameObject vegvisir)) Place(go, vegvisir, Vector3.zero);
        if (Has(flags, "runestone")) Place(go, s_byName["RuneStone_Meadows"], Vector3.zero);
        if (Has(flags, "vendor")) Place(go, s_byName["Haldor"], Vector3.zero);
        if (Has(flags, "temple"))
        {
            string[] keys = { "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking" };
            for (int i = 0; i < keys.Length; i++)
            {
                float a = (i / (float)keys.Length) * Mathf.PI * 2f;
                GameObject stone = Child(go, "BossStone_" + i, new Vector3(Mathf.Cos(a) * 12f, 0f, Mathf.Sin(a) * 12f));
                BossStone bs = stone.AddComponent<BossStone>();
                bs.m_globalKey = keys[i];
                bs.m_activeEffect = Child(stone, "Active", Vector3.up);
                bs.m_activeEffect.SetActive(false);
                stone.AddComponent<RuneStone>().m_name = "$piece_bossstone";
            }
        }
        if (loc.m_hasInterior)
        {
            Teleport door = Child(go, "Entrance", Vector3.zero).AddComponent<Teleport>();
            Teleport inside = Child(go, "Interior", new Vector3(0f, 5000f, 0f)).AddComponent<Teleport>();
            door.m_targetPoint = inside;
            inside.m_targetPoint = door;
        }
        s_locations.Add(new ZoneSystem.ZoneLocation
        {
            m_prefabName = name,
            m_prefab = go,
            m_biome = ParseBiomes(f[1]),
            m_quantity = int.Parse(f[2], CultureInfo.InvariantCulture),
            m_minDistance = F(f[3]),
            m_maxDistance = F(f[4]),
            m_centerFirst = Has(flags, "temple"),
            m_unique = Has(flags, "temple"),
            m_iconAlways = Has(flags, "icon"),
            m_iconPlaced = boss != null,
            m_minAltitude = 0.5f,
            m_exteriorRadius = loc.m_exteriorRadius,
            m_randomRotation = !Has(flags, "temple")
        });
    }

    /// <summary>Puts a copy of a prefab inside a location template (it becomes live with the location).</summary>
    private static void Place(GameObject location, GameObject prefab, Vector3 localPos)
    {
        GameObject copy = UnityEngine.Object.Instantiate(prefab, location.transform);
        copy.name = prefab.name;
        copy.transform.localPosition = localPos;
    }

    private static void BuildVegetationRule(string row)
    {
        string[] f = row.Split('|');
        if (!s_byName.TryGetValue(f[0], out GameObject prefab)) return;
        int group = int.Parse(f[4], CultureInfo.InvariantCulture);
        s_vegetation.Add(new ZoneSystem.ZoneVegetation
        {
            m_name = f[0],
            m_prefab = prefab,
            m_biome = ParseBiomes(f[1]),
            m_min = F(f[2]),
            m_max = F(f[3]),
            m_groupSizeMin = 1,
            m_groupSizeMax = group,
            m_groupRadius = group > 1 ? 3f : 0f,
            m_minAltitude = 0.5f
        });
    }

    private static void BuildClutter(string row)
    {
        string[] f = row.Split('|');
        GameObject go = New(f[0], false);
        s_nonNetPrefabs.Remove(go);
        InstanceRenderer r = go.AddComponent<InstanceRenderer>();
        var tex = new Texture2D(8, 8) { name = f[2] + "_d" };
        var fill = new Color[64];
        for (int i = 0; i < fill.Length; i++) fill[i] = new Color(0.3f, 0.6f, 0.2f, 1f);
        tex.SetPixels(fill);
        tex.Apply();
        var mat = new Material(GameShader("Custom/Grass")) { name = f[2] };
        mat.SetTexture("_MainTex", tex);
        r.m_material = mat;
        r.m_lodMinDistance = 10f;
        r.m_lodMaxDistance = 40f;
        s_clutter.Add(new ClutterSystem.Clutter
        {
            m_name = f[0],
            m_prefab = go,
            m_biome = ParseBiomes(f[1]),
            m_instanced = true,
            m_amount = int.Parse(f[3], CultureInfo.InvariantCulture),
            m_fractalScale = f[0].Contains("short") ? 0.3f : 0f,
            m_fractalOffset = 0f,
            m_fractalTresholdMin = 0.5f,
            m_fractalTresholdMax = 1f
        });
    }

    private static void BuildZone()
    {
        GameObject go = New("_Zone", false);
        s_nonNetPrefabs.Remove(go);
        GameObject terrain = Child(go, "Terrain", Vector3.zero);
        Heightmap hm = terrain.AddComponent<Heightmap>();
        var tex = new Texture2D(8, 8) { name = "terrain_d" };
        var fill = new Color[64];
        for (int i = 0; i < fill.Length; i++) fill[i] = new Color(0.35f, 0.5f, 0.25f, 1f);
        tex.SetPixels(fill);
        tex.Apply();
        hm.m_material = new Material(GameShader("Custom/Heightmap")) { name = "Terrain" };
        hm.m_material.SetTexture("_MainTex", tex);
        go.AddComponent<WaterVolume>();
        s_zonePrefab = go;
    }

    // ---- parsing ----------------------------------------------------------------------------

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    private static string[] Split(string s) => string.IsNullOrEmpty(s) ? new string[0] : s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

    private static bool Has(string flags, string flag)
    {
        foreach (string f in Split(flags)) if (f == flag) return true;
        return false;
    }

    private static string Opt(string flags, string key)
    {
        foreach (string f in Split(flags)) if (f.StartsWith(key + "=")) return f.Substring(key.Length + 1);
        return null;
    }

    public static Heightmap.Biome ParseBiomes(string s)
    {
        Heightmap.Biome b = Heightmap.Biome.None;
        foreach (string part in Split(s)) b |= (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), part.Trim());
        return b;
    }
}
