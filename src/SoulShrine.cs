/*
 * Turns a container into a breeding station whose state lives in its networked ZDO. Every 3
 * seconds, the peer that owns the view runs Tick. Tick takes the two leftmost eligible cores,
 * fingerprints the pair and stores a start time. Once progress reaches 1 and the output cell is
 * empty, it adds an offspring core and increments a birth counter. Every peer's per-frame
 * UpdateEgg reads the same keys to build and animate a floating gem scaled by progress, and plays
 * a birth effect when the counter changes. Progress comes from network time, so no extra messages
 * carry it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Selnovia
{
    /// <summary>
    /// Soul Shrine: place two bound cores and it joins their souls, forming a new core over time.
    /// </summary>
    public class SoulShrine : MonoBehaviour
    {
        /// <summary>
        /// Column of the output cell. Parents only accepts items whose column is below this, so
        /// columns 0 and 1 hold parents and cell (2, 0) receives the offspring.
        /// </summary>
        public const int OutputSlot = 2;
        /// <summary>
        /// True only while Tick's AddItem call runs, and reset in a finally block even if that call
        /// throws, so other code can recognise the shrine's own insertion.
        /// </summary>
        internal static bool s_placingOffspring;
        /// <summary>
        /// Keys are stable hashes, so every peer resolves the same entries. ZStart holds the
        /// network second the current pair began, with 0 meaning idle. ZPair holds the pair
        /// fingerprint, ZEggSkin and ZEggSkin2 the two parent skins for the gem, ZBorn a per-birth
        /// counter and ZBornSkin the newest child's skin.
        /// </summary>
        public static readonly int ZStart = "cb_breedStart".GetStableHashCode();
        public static readonly int ZPair = "cb_breedPair".GetStableHashCode();
        public static readonly int ZEggSkin = "cb_eggSkin".GetStableHashCode();
        public static readonly int ZEggSkin2 = "cb_eggSkin2".GetStableHashCode();
        public static readonly int ZBorn = "cb_born".GetStableHashCode();
        public static readonly int ZBornSkin = "cb_bornSkin".GetStableHashCode();

        private ZNetView m_nview;
        private Container m_container;
        private GameObject m_egg;
        /// <summary>
        /// Earliest Time.time for the next Tick, checked in Update.
        /// </summary>
        private float m_next;
        private float m_t;
        /// <summary>
        /// A value of -1 means no counter has been seen yet. The first UpdateEgg adopts the current
        /// count, so a peer arriving after births does not replay them.
        /// </summary>
        private int m_lastBorn = -1;
        private RuneRing m_runes;
        private GameObject m_eggCore;
        private Light m_eggLight;
        private SoulStream m_beam;
        private ParticleSystem m_rise;
        private ParticleSystem m_swirl;
        private ParticleSystem m_swirl2;
        private ParticleSystem m_motes;

        // ---------------------------------------------------------------- lifecycle / egg

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_container = GetComponent<Container>();
            m_runes = ShrineLook.AddRuneRing(transform);
        }
        private void OnDestroy()
        {
            // The egg root is created with new GameObject and no parent, so it must be destroyed
            // explicitly here along with the spiral's object.
            if (m_egg != null) Destroy(m_egg);
            if (m_rise != null) Destroy(m_rise.gameObject);
        }

        private void Update()
        {
            ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            // Visuals run every frame on every peer, but Tick runs at most every 3 seconds and
            // only on the owner, so a single peer writes breeding state.
            UpdateEgg(zdo);
            if (Time.time < m_next)
            {
                return;
            }
            m_next = Time.time + 3f;
            if (m_nview.IsOwner())
            {
                Tick(zdo);
            }
        }

        private void ClearEgg()
        {
            if (m_egg != null) { Destroy(m_egg); m_egg = null; }
            if (m_rise != null) { Destroy(m_rise.gameObject); m_rise = null; }
        }

        private void UpdateEgg(ZDO zdo)
        {
            int born = zdo.GetInt(ZBorn, 0);
            // Any change to the synced counter after the first read counts as a birth, whether the
            // count goes up by one or jumps.
            if (m_lastBorn < 0) m_lastBorn = born;
            else if (born != m_lastBorn)
            {
                m_lastBorn = born;
                // Skin indices are clamped to 0..30 before indexing the glow table. The egg
                // colours below use the same clamp.
                Color birthGlow = CoreSkins.Glow[Mathf.Clamp(zdo.GetInt(ZBornSkin, 0), 0, 30)];
                // The effect starts at the gem if one exists, otherwise at the gem's resting
                // height of 2.1, and travels to 1.0 above the shrine. The old egg is then cleared
                // so the next cycle builds a fresh one.
                Vector3 from = m_eggCore != null ? m_eggCore.transform.position : transform.position + Vector3.up * 2.1f;
                Plugin.Instance.StartCoroutine(ShrineFx.Birth(from, transform.position + Vector3.up * 1.0f, birthGlow,
                    zdo.GetInt(ZBornSkin, 0)));
                ClearEgg();
            }
            bool active = zdo.GetLong(ZStart, 0L) > 0L;
            // Idle rings get 0. Active rings range from 0.25 at the start to 1.0 at completion, so
            // halfway gives 0.25 + 0.375 = 0.625.
            if (m_runes != null) m_runes.Activity = active ? 0.25f + 0.75f * Progress(zdo) : 0f;
            if (!active)
            {
                ClearEgg();
                return;
            }

            int skin = zdo.GetInt(ZEggSkin, 0);
            // Falls back to the first skin when the second is unset, giving a single-colour egg.
            int skin2 = zdo.GetInt(ZEggSkin2, skin);
            Color c = ShrineFx.Vivid(CoreSkins.Glow[Mathf.Clamp(skin, 0, 30)]);
            Color c2 = ShrineFx.Vivid(CoreSkins.Glow[Mathf.Clamp(skin2, 0, 30)]);
            // The name encodes both skins. A change in either one rebuilds every effect object,
            // and otherwise the existing ones are reused.
            string key = "cb_egg_" + skin + "_" + skin2;
            if (m_egg == null || m_egg.name != key)
            {
                // deposit the two parents: one spirals up along the ley lines, the other rides the beam to the gem
                ClearEgg();
                m_egg = new GameObject(key);
                m_rise = ShrineFx.RisingSpiral(transform, c);
                m_eggCore = SoulCoreItems.MakeCoreVisual(0.25f, skin);
                m_eggCore.transform.SetParent(m_egg.transform, false);
                m_eggLight = ShrineFx.AddLight(m_egg.transform, c);
                m_motes = ShrineFx.Motes(m_egg.transform, c);
                m_beam = ShrineFx.Stream(m_egg.transform, c, c2);
                m_swirl = ShrineFx.Swirl(m_egg.transform, c, 0.55f, 0f);
                m_swirl2 = ShrineFx.Swirl(m_egg.transform, c2, 0.42f, 0.5f);
            }
            // All motion below scales with progress. At 0.5 the gem spins 100 degrees per second,
            // has base scale 0.85, and breathes with amplitude 0.07 at 5.5 radians per second.
            m_t += Time.deltaTime;
            float progress = Progress(zdo);
            Vector3 egg = transform.position + Vector3.up * 2.1f;
            // Bobs 0.06 units around the fixed height of 2.1 above the shrine.
            m_egg.transform.position = egg + Vector3.up * Mathf.Sin(m_t * 1.8f) * 0.06f;
            float breath = 1f + Mathf.Sin(m_t * (3f + 5f * progress)) * (0.04f + 0.06f * progress);
            m_eggCore.transform.localRotation = Quaternion.Euler(0f, m_t * (40f + 120f * progress), 0f);
            m_eggCore.transform.localScale = Vector3.one * (0.5f + 0.7f * progress) * breath;
            if (m_eggLight != null)
            {
                m_eggLight.intensity = (0.6f + 2.2f * progress) * breath;
                m_eggLight.range = 2.5f + 2.5f * progress;
            }
            if (m_motes != null)
            {
                var e = m_motes.emission;
                e.rateOverTimeMultiplier = 10f + 50f * progress;
            }
            if (m_beam != null)
            {
                // The beam follows the bobbing gem each frame, from 1.25 above the shrine, with
                // strength equal to progress.
                m_beam.From = transform.position + Vector3.up * 1.25f;
                m_beam.To = m_egg.transform.position;
                m_beam.Power = progress;
            }
            if (m_rise != null)
            {
                var emission = m_rise.emission;
                emission.rateOverTimeMultiplier = 8f + 30f * progress;
                var velocity = m_rise.velocityOverLifetime;
                velocity.orbitalYMultiplier = 2f + 3.5f * progress;
            }
            foreach (ParticleSystem s in new[] { m_swirl, m_swirl2 })
            {
                if (s == null)
                {
                    continue;
                }
                var emission = s.emission;
                emission.rateOverTimeMultiplier = 7f + 22f * progress;
                var velocity = s.velocityOverLifetime;
                velocity.orbitalYMultiplier = 2.5f + 5f * progress;
            }
        }

        /// <summary>0..1 breeding progress, from the synced start time (zero while idle).</summary>
        public static float Progress(ZDO zdo)
        {
            long start = zdo.GetLong(ZStart, 0L);
            // Returns 0 while idle or when there is no network instance.
            if (start <= 0L || ZNet.instance == null)
            {
                return 0f;
            }
            // Elapsed seconds divided by the breed duration. For example, 150 s of 600 s gives
            // 0.25. The clamp holds it at 1 once overdue and at 0 if the clock reads before the
            // start.
            return Mathf.Clamp01((float)((ZNet.instance.GetTimeSeconds() - start) / BreedSeconds));
        }

        private List<ItemDrop.ItemData> Parents()
        {
            Inventory inv = m_container.GetInventory();
            if (inv == null)
            {
                return new List<ItemDrop.ItemData>();
            }
            // Keeps only items in the parent columns that carry cb.prefab, lack cb.out and are not
            // knocked out. They are sorted by column and at most two are taken; items sharing a
            // column keep inventory order.
            return inv.GetAllItems()
                .Where(i => i.m_gridPos.x < SoulShrine.OutputSlot
                    && i.m_customData.ContainsKey("cb.prefab")
                    && !i.m_customData.ContainsKey("cb.out")
                    && !Knockout.IsKnockedOut(i))
                .OrderBy(i => i.m_gridPos.x).Take(2).ToList();
        }

        private static string Fingerprint(ItemDrop.ItemData i)
        {
            Dictionary<string, string> d = i.m_customData;
            // GetValueSafe yields null for missing keys, which Join renders as empty. The column
            // is included, so swapping the two cores also changes the pair and restarts breeding.
            return string.Join(":", d.GetValueSafe("cb.prefab"), d.GetValueSafe("cb.aspect"),
                d.GetValueSafe("cb.aspect2"), d.GetValueSafe("cb.shiny"),
                d.GetValueSafe("cb.tamedname"), d.GetValueSafe("cb.traits"), i.m_gridPos.x);
        }

        private static void SetParentSkins(ZDO zdo, List<ItemDrop.ItemData> parents)
        {
            // Picks at random which parent's skin becomes ZEggSkin. The other parent's skin goes
            // to ZEggSkin2.
            int coin = Rng.Value < 0.5f ? 0 : 1;                 // which parent's core forms the egg's center
            zdo.Set(SoulShrine.ZEggSkin, CoreSkins.IndexFor(parents[coin].m_customData), false);
            zdo.Set(SoulShrine.ZEggSkin2, CoreSkins.IndexFor(parents[1 - coin].m_customData), false);
        }

        private void Tick(ZDO zdo)
        {
            if (m_container == null || m_container.GetInventory() == null)
            {
                return;
            }
            List<ItemDrop.ItemData> parents = Parents();
            if (parents.Count < 2)
            {
                // Clears state only if a run was active, so an idle shrine makes no repeated
                // writes.
                if (zdo.GetLong(ZStart, 0L) != 0L)
                {
                    zdo.Set(ZStart, 0L);
                    zdo.Set(ZPair, "");
                }
                return;
            }
            // Network time truncated to whole seconds, the unit ZStart stores.
            long now = (long)ZNet.instance.GetTimeSeconds();
            string pair = Fingerprint(parents[0]) + "|" + Fingerprint(parents[1]);
            // A new or changed pair restarts the timer, rolls skins, plays an effect and returns.
            // A birth therefore never happens on the tick a pair is first seen.
            if (zdo.GetString(ZPair, "") != pair)
            {
                zdo.Set(ZPair, pair);
                zdo.Set(ZStart, now);
                SetParentSkins(zdo, parents);
                Fx.Spawn("vfx_Potion_health_medium", transform.position + Vector3.up * 1.5f, 4f);
                return;
            }
            // Fills a missing second skin with whichever parent skin ZEggSkin does not already
            // hold. For example, ZEggSkin 4 with parents 4 and 9 stores 9; if ZEggSkin equals
            // neither, s0 is stored.
            if (zdo.GetInt(ZEggSkin2, -1) < 0)                   // invoked before the second slot was recorded
            {
                int s0 = CoreSkins.IndexFor(parents[0].m_customData);
                int s1 = CoreSkins.IndexFor(parents[1].m_customData);
                zdo.Set(ZEggSkin2, zdo.GetInt(ZEggSkin, s0) == s0 ? s1 : s0, false);
            }
            if (Progress(zdo) < 1f)
            {
                return;
            }
            Inventory inventory = m_container.GetInventory();
            // An occupied output cell holds progress at 1 until the core is taken. No child is
            // made meanwhile.
            if (inventory.GetItemAt(OutputSlot, 0) != null)
            {
                return;
            }
            Dictionary<string, string> child = Breeding.Offspring(parents[0].m_customData, parents[1].m_customData);
            GameObject prefab = ObjectDB.instance.GetItemPrefab("CB_SoulSelnoVia");
            // A single-stack clone of the prefab's template item, given the child's data and the
            // skin index derived from that data.
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            item.m_customData = child;
            item.m_variant = CoreSkins.IndexFor(child);
            s_placingOffspring = true;
            bool ok;
            try
            {
                ok = inventory.AddItem(item, new Vector2i(OutputSlot, 0));
            }
            finally
            {
                s_placingOffspring = false;
            }
            // A failed insert records nothing, so the next tick tries again.
            if (!ok)
            {
                return;
            }
            // The skin is written before the counter increments, so peers reacting to the counter
            // read this child's skin.
            zdo.Set(ZBornSkin, item.m_variant, false);
            zdo.Set(ZBorn, zdo.GetInt(ZBorn, 0) + 1, false);
            // Parents are not consumed. The same pair starts a new cycle with freshly rolled
            // skins, and it produces again once the output is cleared.
            zdo.Set(ZStart, now);
            SetParentSkins(zdo, parents);
            Vector3 at = transform.position + Vector3.up * 2.1f;
            Fx.Spawn("fx_UpgradeStation_Success", at, 4f);
            // Requires the child to carry a numeric cb.aspect, and cb.name is read below.
            Fx.SpawnScaled(CoreEffects.ReleaseName((Aspect)int.Parse(child["cb.aspect"])), at, 0.8f);
            if (child.GetValueSafe("cb.shiny") == "1")
            {
                Fx.Spawn("fx_ItemSparkles", at, 4f);
            }
            Genes.Data genes = Genes.FromCore(child);
            string born = Genes.Label((Aspect)int.Parse(child["cb.aspect"]), genes.Aspect2,
                child.GetValueSafe("cb.shiny") == "1", genes.Alpha);
            string line = "A new soul formed at the Soul Shrine: " + born + " " + Capture.Localize(child["cb.name"]) + "!";
            foreach (Player player in Player.GetAllPlayers())
            {
                // Only players within 40 units of the shrine are told about the birth.
                if (Vector3.Distance(player.transform.position, transform.position) < 40f)
                {
                    player.Message(MessageHud.MessageType.Center, line, 0, null);
                }
            }
            Plugin.Log.LogInfo($"shrine bred {child["cb.prefab"]} aspect {child["cb.aspect"]}/"
                + $"{child.GetValueSafe("cb.aspect2")} traits {child.GetValueSafe("cb.traits")} alpha {genes.Alpha}");
        }

        /// <summary>Status line for the shrine's panel, naming the two parents and the breeding progress.</summary>
        public string Status()
        {
            ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
            if (zdo == null || m_container == null)
            {
                return "";
            }
            List<ItemDrop.ItemData> parents = m_container.GetInventory() != null ? Parents() : new List<ItemDrop.ItemData>();
            // Shows the placement hint when there are fewer than two parents or no active run.
            if (parents.Count < 2 || zdo.GetLong(ZStart, 0L) == 0L)
            {
                return "\n<color=#9fd7ff>Place two bound cores in the left slots to join their souls. The new core forms on the right.</color>";
            }
            float progress = Progress(zdo);
            string n1 = Capture.Localize(parents[0].m_customData.GetValueSafe("cb.name"));
            string n2 = Capture.Localize(parents[1].m_customData.GetValueSafe("cb.name"));
            // The ready message needs both completion and a filled output. Completion with an
            // empty cell, before the owner's next tick, falls through and shows 100% with 0
            // minutes.
            if (progress >= 1f && m_container.GetInventory().GetItemAt(OutputSlot, 0) != null)
            {
                return "\n<color=#ffd27f>A new soul is ready: take the core from the right-hand slot.</color>";
            }
            // Remaining time rounded to whole minutes. With 600 s total at progress 0.25, that is
            // 7.5 minutes, shown as a whole number.
            float minutes = (1f - progress) * BreedSeconds / 60f;
            return $"\n<color=#9fd7ff>{n1} + {n2}: {progress * 100f:0}%</color> ({minutes:0} min left)";
        }

        /// <summary>
        /// Configured minutes floored at 0.1, so the shortest cycle is 6 seconds. A setting of 10
        /// gives 600.
        /// </summary>
        public static float BreedSeconds => Mathf.Max(0.1f, Plugin.BreedMinutes.Value) * 60f;
    }
}
