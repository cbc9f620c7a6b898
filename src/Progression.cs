/*
 * Tracks companion level, XP and friendship in values stored on each companion's ZDO, and derives
 * health, damage and special-cooldown multipliers from them. Kill XP enters through the OnDeath
 * prefix and goes to GiveXp, which applies it locally on the owning client or forwards it by RPC.
 * ApplyXp then loops through level-ups and calls TryEvolve, which replaces the creature with its
 * evolved prefab and carries its stored state across. HandleInput drives feeding, naming and
 * recall from the local player's keys, and two further patches rescale max health by level and add
 * a status block to the hover text. Writes to an existing companion's ZDO happen only on its
 * owner, either after an IsOwner check or after ClaimOwnership.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// Level, XP and friendship for companions. The companion's own ZDO holds the state, so a
    /// companion gains XP from kills wherever it happens.
    /// </summary>
    public static class Progression
    {
        /// <summary>
        /// These dotted string keys differ from the underscored strings hashed below, and every ZDO
        /// access in this class uses the hashed ints.
        /// </summary>
        public const string KLevel = "cb.clvl";
        public const string KXp = "cb.xp";
        public const string KFriend = "cb.friend";

        /// <summary>
        /// ApplyXp stops levelling here and ignores further XP, and the hover text shows MAX
        /// instead of an XP fraction.
        /// </summary>
        public const int MaxLevel = 30;

        /// <summary>
        /// ZDO keys are stable hashes of these strings, so every client computes the same key;
        /// changing a string leaves values stored under the old key unread.
        /// </summary>
        public static readonly int ZLevel = "cb_clvl".GetStableHashCode();
        public static readonly int ZXp = "cb_xp".GetStableHashCode();
        public static readonly int ZFriend = "cb_friend".GetStableHashCode();
        /// <summary>
        /// Holds the network time of the last feeding, stored as a float; Feed compares it with
        /// FeedCooldown.
        /// </summary>
        public static readonly int ZFedAt = "cb_fedat".GetStableHashCode();

        /// <summary>
        /// GiveXp invokes this RPC name with the XP amount when the calling client does not own the
        /// companion.
        /// </summary>
        public const string RpcAddXp = "cb_AddXP";

        /// <summary>What each aspect likes to eat (prefab names).</summary>
        public static readonly Dictionary<Aspect, string> FavoriteFood = new Dictionary<Aspect, string>
        {
            { Aspect.Fire, "CookedMeat" },
            { Aspect.Frost, "Blueberries" },
            { Aspect.Water, "FishCooked" },
            { Aspect.Electric, "Honey" },
            { Aspect.Poison, "MushroomYellow" },
            { Aspect.Dark, "Entrails" },
            { Aspect.Nature, "Raspberry" },
            { Aspect.Stone, "Carrot" },
            { Aspect.Beast, "RawMeat" },
            { Aspect.Arcane, "Mushroom" },
        };

        /// <summary>Evolution: at <c>level</c>, the companion becomes <c>target</c>.</summary>
        public static readonly Dictionary<string, (int level, string target)> Evolutions =
            new Dictionary<string, (int, string)>
            {
                { "Greyling", (5, "Greydwarf") },
                { "Greydwarf", (12, "Greydwarf_Elite") },
                { "Skeleton", (8, "Draugr") },
                { "Draugr", (15, "Draugr_Elite") },
                { "Wolf", (15, "Fenring") },
                { "Blob", (8, "BlobElite") },
                { "SeekerBrood", (6, "Seeker") },
                { "Seeker", (15, "SeekerBrute") },
                { "Goblin", (12, "GoblinBrute") },
                { "Hatchling", (20, "CB_DragonQueen") },
                { "BabySeal", (8, "Seal") },
            };

        /// <summary>
        /// A character counts as a companion when its ZDO carries a non-zero owner id; null,
        /// view-less or invalid characters are rejected before the ZDO is read.
        /// </summary>
        public static bool IsCompanion(Character c)
        {
            return c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetLong(Companions.ZOwner) != 0;
        }

        /// <summary>
        /// True only for a companion whose stored owner id equals the local player's id, so it is
        /// false on every other client and when no local player exists.
        /// </summary>
        public static bool IsMine(Character c)
        {
            return IsCompanion(c) && Player.m_localPlayer != null
                && c.m_nview.GetZDO().GetLong(Companions.ZOwner) == Player.m_localPlayer.GetPlayerID();
        }

        /// <summary>
        /// The stored level defaults to 1 and is clamped to at least 1, so a missing or zero value
        /// reads as level 1. Like Xp and Friend, it reads the ZDO without checking the view, so it
        /// expects a valid companion.
        /// </summary>
        public static int Level(Character c)
        {
            return Mathf.Max(1, c.m_nview.GetZDO().GetInt(ZLevel, 1));
        }

        public static float Xp(Character c)
        {
            return c.m_nview.GetZDO().GetFloat(ZXp, 0f);
        }

        public static float Friend(Character c)
        {
            return c.m_nview.GetZDO().GetFloat(ZFriend, 0f);
        }

        /// <summary>
        /// XP needed to go from this level to the next is 20 times level to the power 1.6, rounded:
        /// level 1 needs 20, level 2 needs 61 (20 × 3.03), level 3 needs 116 (20 × 5.80).
        /// </summary>
        public static float XpToNext(int level)
        {
            return Mathf.Round(20f * Mathf.Pow(level, 1.6f));
        }

        /// <summary>Health multiplier from level and stage.</summary>
        public static float HealthMult(int level)
        {
            // Adds 8% per level above 1 on top of the configured health factor and the stage
            // multiplier for that level; at level 10 the level factor is 1 + 0.08 × 9 = 1.72.
            return Plugin.CompanionHealth.Value * (1f + 0.08f * (level - 1)) * Evolution.StatMult(Evolution.StageForLevel(level));
        }

        /// <summary>Damage multiplier: level + friendship + stage.</summary>
        public static float DamageMult(Character c)
        {
            // Non-companions get a neutral 1, so callers can apply it to any character.
            if (!IsCompanion(c)) return 1f;
            // Level adds 6% per level above 1 and friendship adds up to 15% at 100; level 5 with
            // friendship 50 gives 1.24 × 1.075 ≈ 1.33 before the config and stage factors.
            return Plugin.CompanionDamage.Value
                 * (1f + 0.06f * (Level(c) - 1))
                 * (1f + 0.15f * Friend(c) / 100f)
                 * Evolution.StatMult(Evolution.StageOf(c));
        }

        /// <summary>Faster specials at high friendship.</summary>
        public static float SpecialCooldownMult(Character c)
        {
            if (!IsCompanion(c)) return 1f;
            // Friendship 0 leaves the cooldown at 1 and friendship 100 cuts it to 0.75.
            return 1f - 0.25f * Friend(c) / 100f;
        }

        /// <summary>XP a kill is worth, scaled with the victim.</summary>
        public static float XpValue(Character victim)
        {
            // Worth is the victim's base max health times its creature level over four, never
            // below 1: a 200-health creature at level 2 is worth 100.
            return Mathf.Max(1f, victim.GetMaxHealthBase() * victim.GetLevel() / 4f);
        }

        /// <summary>Gives a companion XP, wherever it is. Works as the RPC handler on its owner.</summary>
        public static void GiveXp(Character companion, float amount)
        {
            // Only companions qualify, and zero or negative amounts are dropped before any RPC is
            // sent.
            if (!IsCompanion(companion) || amount <= 0f) return;
            // Only the owner writes the ZDO, so a non-owning client forwards the amount to the
            // owner instead of applying it.
            if (companion.m_nview.IsOwner())
            {
                ApplyXp(companion, amount);
            }
            else
            {
                companion.m_nview.InvokeRPC(RpcAddXp, amount);
            }
        }

        /// <summary>
        /// The XP config and gene multipliers are applied here, so the local path and the RPC path
        /// scale the same raw amount once.
        /// </summary>
        public static void ApplyXp(Character c, float amount)
        {
            // Non-owners and dead companions are ignored, and a companion already at MaxLevel
            // returns before any XP is stored.
            if (!c.m_nview.IsOwner() || c.IsDead()) return;
            ZDO zdo = c.m_nview.GetZDO();
            int level = Level(c);
            if (level >= MaxLevel) return;

            float xp = Xp(c) + amount * Plugin.XpMultiplier.Value * Genes.XpMult(c);
            bool leveled = false;
            // One award can give several levels, each carrying its remainder: at level 1 with 90
            // effective XP, 90 − 20 = 70 gives level 2, 70 − 61 = 9 gives level 3, and 9 stays
            // stored. Reaching MaxLevel ends the loop with the leftover still saved.
            while (level < MaxLevel && xp >= XpToNext(level))
            {
                xp -= XpToNext(level);
                level++;
                leveled = true;
            }
            // XP is saved even without a level-up; everything after this runs only when at least
            // one level was gained.
            zdo.Set(ZXp, xp);
            if (!leveled) return;

            // The level is written before SetupMaxHealth so the max-health postfix reads the new
            // level, and health is then refilled to the new maximum.
            zdo.Set(ZLevel, level);
            c.SetupMaxHealth();
            c.SetHealth(c.GetMaxHealth());
            Fx.Spawn("vfx_HealthUpgrade", c.GetCenterPoint());
            Fx.Spawn("fx_creature_tamed", c.GetCenterPoint());
            TellOwner(c, string.Format("{0} reached level {1}!", DisplayName(c), level));
            Plugin.Log.LogInfo(string.Format("companion {0} -> lvl {1}", Utils.GetPrefabName(c.gameObject), level));

            // Evolution is checked on every level-up and moves at most one step per call; a new
            // form whose own threshold is already met waits for its next level-up.
            TryEvolve(c);
        }

        /// <summary>Turns a companion into its evolution form once it reaches the level.</summary>
        public static void TryEvolve(Character c)
        {
            // Evolution is keyed by prefab name, so only species listed in Evolutions change form.
            // A companion at or above its level stays as it is while the boss target is locked.
            string current = Utils.GetPrefabName(c.gameObject);
            if (!Evolutions.TryGetValue(current, out var evo)) return;
            if (Level(c) < evo.level) return;
            // Bosses evolve only once their boss has been beaten.
            if (!BossForms.Unlocked(evo.target, out string need)) return;

            // A target name that ZNetScene does not know is logged, and the companion is left
            // unchanged.
            GameObject prefab = ZNetScene.instance.GetPrefab(evo.target);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("evolution target missing: " + evo.target);
                return;
            }

            // All state is copied out first, because the destroy below removes the original object
            // and its data.
            ZDO zdo = c.m_nview.GetZDO();
            Aspect aspect = Aspects.Get(c, out bool shiny);
            Genes.Data genes = Genes.Read(c);
            long ownerId = zdo.GetLong(Companions.ZOwner, 0);
            string ownerName = zdo.GetString(Companions.ZOwnerName, "");
            string nickname = zdo.GetString(ZDOVars.s_tamedName, "");
            string session = zdo.GetString(Lifecycle.ZSession, "");
            string coreId = zdo.GetString(Companions.ZCoreId, "");
            string core = zdo.GetString(Capture.ZCore, "");
            int level = Level(c);
            float xp = Xp(c), friend = Friend(c);
            int creatureLevel = c.GetLevel();
            float hp01 = c.GetHealthPercentage();
            string display = DisplayName(c);

            Vector3 pos = c.transform.position;
            Quaternion rot = c.transform.rotation;

            Fx.Spawn("vfx_spawn_large", pos);
            Fx.Spawn("fx_summon_start", pos);

            // Ownership is claimed before the destroy, so this client removes the object as its
            // owner.
            c.m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(c.gameObject);

            // The aspect, shiny flag and genes are staged just before Instantiate, so they are in
            // place while the new object is created.
            Aspects.PendingAspect = aspect;
            Aspects.PendingShiny = shiny;
            Genes.SetPending(genes);
            var obj = Object.Instantiate(prefab, pos, rot);
            Character next = obj.GetComponent<Character>();
            if (next == null) return;

            // Level, XP and friendship carry over unchanged; core data and nickname are copied
            // only when present.
            ZDO nz = next.m_nview.GetZDO();
            nz.Set(ZLevel, level);
            nz.Set(ZXp, xp);
            nz.Set(ZFriend, friend);
            if (!string.IsNullOrEmpty(coreId)) nz.Set(Companions.ZCoreId, coreId);
            if (!string.IsNullOrEmpty(core)) nz.Set(Capture.ZCore, core);
            if (!string.IsNullOrEmpty(nickname)) nz.Set(ZDOVars.s_tamedName, nickname);
            // The creature's star level carries over through SetLevel; otherwise SetupMaxHealth is
            // called directly after the companion level above is written, so the level scaling
            // applies.
            if (creatureLevel > 1)
            {
                next.SetLevel(creatureLevel);
            }
            else
            {
                next.SetupMaxHealth();
            }
            // Health keeps the old percentage but never drops below half: a companion at 30%
            // arrives at 50%, and one at 80% stays at 80%.
            next.SetHealth(next.GetMaxHealth() * Mathf.Max(hp01, 0.5f));

            // Rebind to the same owner.
            Player owner = null;
            // The owner is looked up among loaded players; when found, Companions.Bind re-links
            // the new form.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p.GetPlayerID() == ownerId) owner = p;
            }
            if (owner != null)
            {
                Companions.Bind(next, owner);
            }
            else
            {
                // When the owner is not present, the owner id, name and session are written
                // directly, and the creature is tamed without binding.
                nz.Set(Companions.ZOwner, ownerId);
                nz.Set(Companions.ZOwnerName, ownerName);
                nz.Set(Lifecycle.ZSession, session);
                if (next.GetBaseAI() is MonsterAI ai)
                {
                    ai.MakeTame();
                }
                else
                {
                    next.SetTamed(true);
                }
            }

            Fx.Spawn("vfx_HealthUpgrade", next.GetCenterPoint());
            // The display name was captured before evolving, so the message uses the old name or
            // nickname.
            TellOwner(next, display + " evolved into " + Capture.Localize(next.m_name) + "!");
            Plugin.Log.LogInfo(string.Format("evolved {0} at lvl {1}", Utils.GetPrefabName(prefab), level));
        }

        /// <summary>Feeds a companion from the inventory, preferring its favourite food.</summary>
        public static void Feed(Player p, Character c)
        {
            ZDO zdo = c.m_nview.GetZDO();
            double now = ZNet.instance.GetTimeSeconds();
            // With no recorded feeding the default of -9999 makes the gap large, so a first
            // feeding passes whenever the cooldown is shorter than now plus 9999 seconds.
            double fedAt = zdo.GetFloat(ZFedAt, -9999f);
            if (now - fedAt < Plugin.FeedCooldown.Value)
            {
                p.Message(MessageHud.MessageType.Center, DisplayName(c) + " isn't hungry yet.");
                return;
            }

            Aspect aspect = Aspects.Get(c);
            FavoriteFood.TryGetValue(aspect, out string favorite);
            Inventory inv = p.GetInventory();

            ItemDrop.ItemData pick = null;
            bool isFavorite = false;
            // Any item with a drop prefab and a positive food value qualifies. The favourite wins
            // wherever it sits; otherwise the first qualifying item in inventory order is used.
            foreach (var item in inv.GetAllItems())
            {
                if (item.m_dropPrefab == null || item.m_shared.m_food <= 0f) continue;
                if (item.m_dropPrefab.name == favorite)
                {
                    pick = item;
                    isFavorite = true;
                    break;
                }
                if (pick == null) pick = item;
            }
            if (pick == null)
            {
                p.Message(MessageHud.MessageType.Center, "You have no food. " + DisplayName(c) + " likes " + FoodName(favorite) + ".");
                return;
            }

            // One unit is consumed, and ownership is claimed before the friendship and timestamp
            // writes.
            inv.RemoveItem(pick, 1);
            c.m_nview.ClaimOwnership();
            // Favourite food gives 12 friendship and other food gives 4, both scaled by the gene
            // multiplier and capped at 100; eating also heals 20% of max health.
            float bond = isFavorite ? 12f : 4f;
            zdo.Set(ZFriend, Mathf.Min(100f, Friend(c) + bond * Genes.FriendMult(c)));
            zdo.Set(ZFedAt, (float)now);
            c.Heal(c.GetMaxHealth() * 0.2f);
            Fx.Spawn(isFavorite ? "fx_boar_pet" : "fx_wolf_pet", c.GetTopPoint());
            if (isFavorite)
            {
                Fx.Spawn("vfx_HealthUpgrade", c.GetCenterPoint());
            }
            // Friend(c) is read after the write above, so the message shows the new friendship.
            p.Message(MessageHud.MessageType.Center,
                isFavorite
                    ? string.Format("{0} loves {1}! Friendship {2:0}", DisplayName(c), Capture.Localize(pick.m_shared.m_name), Friend(c))
                    : string.Format("{0} ate the {1}. Friendship {2:0}", DisplayName(c), Capture.Localize(pick.m_shared.m_name), Friend(c)));
        }

        public static void AddFriendship(Character c, float amount)
        {
            // Only the owner writes; on other clients the call does nothing, including the kill
            // bonus from CompanionXpOnKill.
            if (!IsCompanion(c) || !c.m_nview.IsOwner()) return;
            // Gains are scaled by genes but losses are not, and the result is clamped to 0–100.
            if (amount > 0f) amount *= Genes.FriendMult(c);
            c.m_nview.GetZDO().Set(ZFriend, Mathf.Clamp(Friend(c) + amount, 0f, 100f));
        }

        public static string FoodName(string prefab)
        {
            // Falls back to the raw prefab name when ObjectDB is not yet loaded or has no such
            // item.
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return go ? Capture.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : prefab;
        }

        public static string DisplayName(Character c)
        {
            string name = c.m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "");
            // An empty nickname gives "Your " plus the localized creature name.
            return string.IsNullOrEmpty(name) ? "Your " + Capture.Localize(c.m_name) : name;
        }

        private static void TellOwner(Character c, string msg)
        {
            // Shows only on the owner's own client, since the message goes to the local player.
            if (IsMine(c)) Player.m_localPlayer.Message(MessageHud.MessageType.Center, msg);
        }

        public static void Recall(Player p)
        {
            Character nearest = null;
            float best = float.MaxValue;
            // Picks the closest of this player's active companions.
            foreach (var c in Companions.Active(p))
            {
                float d = Vector3.Distance(c.transform.position, p.transform.position);
                if (d < best)
                {
                    best = d;
                    nearest = c;
                }
            }

            // With none active, an inventory item carrying the "cb.out" custom-data key means a
            // companion is out but not in the active set, so the message tells the player to go to
            // it.
            if (nearest == null)
            {
                bool outside = false;
                foreach (var it in p.GetInventory().GetAllItems())
                {
                    if (it.m_customData.ContainsKey("cb.out"))
                    {
                        outside = true;
                        break;
                    }
                }
                p.Message(MessageHud.MessageType.Center,
                    outside ? "Your companion is too far away to recall. Go back to it."
                            : "You have no companion out.");
                return;
            }
            // Companions beyond RecallRange stay where they are, and the message reports the
            // distance, such as "(84 m)".
            if (best > Plugin.RecallRange.Value)
            {
                p.Message(MessageHud.MessageType.Center,
                    string.Format("{0} is too far away to recall ({1:0} m).", DisplayName(nearest), best));
                return;
            }

            Vector3 from = nearest.GetCenterPoint();

            // The capture effect follows the stored core's tier; with no matching tier, level 2 is
            // used.
            CoreTier tier = CoreTiers.ByPrefab(nearest.m_nview.GetZDO().GetString(Capture.ZCore, ""));
            Fx.SpawnScaled(CoreEffects.CaptureName(tier?.Level ?? 2), from, Fx.SizeFor(nearest));

            // Ownership is claimed before SendToCore acts on the companion.
            nearest.m_nview.ClaimOwnership();
            Knockout.SendToCore(nearest, false, "returned to its core.");
        }

        /// <summary>Recall key anywhere; feed / name keys while hovering your own companion.</summary>
        public static void HandleInput()
        {
            var p = Player.m_localPlayer;
            // No keys are read while a console, text field, menu, inventory, chat, map text input
            // or store is open.
            if (p == null || InputBlocked()) return;

            // Recall works anywhere - it is about the companion, not what you are aiming at.
            if (Plugin.RecallKey.Value.IsDown())
            {
                Recall(p);
            }

            // Feed and name need the hovered creature to be the local player's companion, and both
            // can fire in the same frame.
            bool feed = Plugin.FeedKey.Value.IsDown();
            bool name = Plugin.NameKey.Value.IsDown();
            if (!(feed || name)) return;
            Character c = p.GetHoverCreature();
            if (!IsMine(c)) return;
            if (feed) Feed(p, c);
            // The name dialog allows up to 20 characters and writes through Namer.
            if (name) TextInput.instance.RequestText(new Namer(c), "Name your companion", 20);
        }

        internal static bool InputBlocked()
        {
            return Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus()) || Minimap.InTextInput() || StoreGui.IsVisible();
        }

        /// <summary>
        /// Receives text for the name dialog: GetText pre-fills the current nickname, and SetText
        /// trims the input, claims ownership and stores it as the tamed name.
        /// </summary>
        private class Namer : TextReceiver
        {
            private readonly Character m_character;
            public Namer(Character c) { m_character = c; }

            public string GetText()
            {
                return m_character ? m_character.m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
            }

            public void SetText(string text)
            {
                // The companion may have been destroyed or evolved while the dialog was open, so a
                // missing or invalid view stops the write.
                if (m_character == null || !m_character.m_nview.IsValid()) return;
                m_character.m_nview.ClaimOwnership();
                m_character.m_nview.GetZDO().Set(ZDOVars.s_tamedName, text.Trim());
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Your companion is now called " + text.Trim());
            }
        }
    }

    /// <summary>Companion health scales with level.</summary>
    [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
    public static class CompanionMaxHealth
    {
        /// <summary>
        /// Runs after the game's own SetupMaxHealth and overwrites its result for companions with
        /// base health times creature level times HealthMult and the gene multiplier.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            if (!Progression.IsCompanion(__instance)) return;
            int level = Progression.Level(__instance);
            __instance.SetMaxHealth(__instance.GetMaxHealthBase() * __instance.GetLevel() * Progression.HealthMult(level) * Genes.HealthMult(__instance));
        }
    }

    /// <summary>XP for kills, shared between your companions.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    public static class CompanionXpOnKill
    {
        /// <summary>
        /// A prefix, so m_lastHit is read before the death is processed; players and companions
        /// that die give no XP.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Character __instance)
        {
            if (__instance.IsPlayer() || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            if (Progression.IsCompanion(__instance)) return; // no credit for killing your own kind

            var attacker = __instance.m_lastHit?.GetAttacker();
            if (attacker == null) return;
            float xp = Progression.XpValue(__instance);

            // A companion's own kill gives it the full value plus 0.5 friendship.
            if (Progression.IsCompanion(attacker))
            {
                Progression.GiveXp(attacker, xp);
                Progression.AddFriendship(attacker, 0.5f);
                return;
            }

            // A player kill: the nearby companions split it.
            if (attacker is Player p)
            {
                // Each of the killer's living companions within 30 m of the victim gets 40% of the
                // value rather than a share: with three nearby, 120% is handed out in total.
                foreach (var c in Companions.Snapshot())
                {
                    if (!Progression.IsCompanion(c) || c.IsDead()) continue;
                    if (c.m_nview.GetZDO().GetLong(Companions.ZOwner) != p.GetPlayerID()) continue;
                    if (Vector3.Distance(c.transform.position, __instance.transform.position) > 30f) continue;
                    Progression.GiveXp(c, xp * 0.4f);
                }
            }
        }
    }

    /// <summary>Level + companion info line. Options show on your companions.</summary>
    [HarmonyPatch(typeof(Character), "GetHoverText")]
    public static class CompanionHoverText
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, ref string __result)
        {
            // Only the owner sees this block; other players keep the default hover text.
            if (!Progression.IsMine(__instance)) return;

            int level = Progression.Level(__instance);
            Aspect aspect = Aspects.Get(__instance);
            Progression.FavoriteFood.TryGetValue(aspect, out string favorite);

            float xp = Progression.Xp(__instance);
            float next = Progression.XpToNext(level);
            // XP reads as a fraction such as "12/61" below the cap and "MAX" at MaxLevel.
            string xpText = level >= Progression.MaxLevel ? "MAX" : string.Format("{0:0}/{1:0}", xp, next);

            string line =
                "<color=orange>" + Progression.DisplayName(__instance) + "</color>\n" +
                string.Format("Level {0}  ·  XP {1}\n", level, xpText) +
                string.Format("Friendship {0:0}/100  ·  Likes {1}\n", Progression.Friend(__instance), Progression.FoodName(favorite));

            string key = Utils.GetPrefabName(__instance.gameObject);
            // The evolution hint shows only below the threshold, and it names the boss requirement
            // while the target is locked.
            if (Progression.Evolutions.TryGetValue(key, out var evo) && level < evo.level)
            {
                if (BossForms.Unlocked(evo.target, out string need))
                    line += string.Format("Evolves at level {0}\n", evo.level);
                else
                    line += string.Format("Evolves at level {0} <color=#ff9a4a>(once {1} has been defeated)</color>\n", evo.level, need);
            }

            string traits = Genes.TraitLine(__instance.m_nview.GetZDO().GetString(Genes.ZTraits, ""));
            if (traits.Length > 0) line += traits + "\n";

            if (CoreMount.Rideable(__instance))
                line += string.Format("[<color=yellow><b>{0}</b></color>] Ride  ", Plugin.RideKey.Value);

            // The use key falls back to "E" when Localization is missing, returns empty, or leaves
            // the "$KEY_Use" token unresolved.
            string use = Localization.instance != null ? Localization.instance.Localize("$KEY_Use") : "E";
            if (string.IsNullOrEmpty(use) || use.StartsWith("$")) use = "E";
            line += string.Format("[<color=yellow><b>{0}</b></color>] Pet  [<color=yellow><b>{1}</b></color>] Feed  [<color=yellow><b>{2}</b></color>] Name",
                use, Plugin.FeedKey.Value, Plugin.NameKey.Value);

            // The block is added below any existing hover text, or replaces an empty one.
            __result = string.IsNullOrEmpty(__result) ? line : __result + "\n" + line;
        }
    }
}
