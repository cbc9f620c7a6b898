/*
 * Gives a creature its aspect and keeps the aspect's effects in place while the creature lives.
 * Awake settles the aspect once on the owning client and stores it in the ZDO. Apply then reads it
 * back on every client and sets defences, auras and the speed gene. Update retries Apply once a
 * second until an aspect exists, and afterwards drives the delayed tint, evolution stage, tint
 * repair, gene passives, frenzy and AI specials. The Aspects pending and suppress fields are
 * shared with the spawning code, and Awake always clears them so they reach only one creature.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    /// <summary>Applies an Aspect to any creature, whatever spawned it. The
    /// aspect is read from the ZDO so it survives saving and loading.</summary>
    public class AspectHolder : MonoBehaviour
    {
        private Character m_character;
        /// <summary>
        /// Unmodified damage modifiers, cloned in Awake; Apply starts from this copy each time so
        /// repeated applies never stack defences.
        /// </summary>
        private HitData.DamageModifiers m_baseMods;

        private bool m_applied;
        private Aspect m_aspect = Aspect.None;
        private GameObject m_aura;
        private GameObject m_aura2;
        private Aspect m_aspect2 = Aspect.None;
        /// <summary>
        /// Negative while the creature has no target; otherwise the time combat began, which gates
        /// the first special.
        /// </summary>
        private float m_combatSince = -1f;

        private bool m_speedApplied;

        /// <summary>
        /// Evolution stage last applied; compared against Evolution.StageOf to detect growth or
        /// shrinking.
        /// </summary>
        private int m_stage = 1;
        /// <summary>
        /// Time at which the scheduled tint runs; zero means none is pending, and stage and tint
        /// checks wait while one is.
        /// </summary>
        private float m_tintAt;

        private GameObject m_crest;

        private float m_nextSpecial;
        private float m_frenzyUntil;
        private float m_baseSpeed;
        private float m_baseRun;
        private bool m_alphaScaled;
        private float m_nextRegen;
        private bool m_alphaAnnounced;
        private GameObject m_alphaFx;
        private List<GameObject> m_alphaEyes;

        private float m_nextCheck;
        private float m_nextPuff;

        private float m_nextStageCheck;
        private List<GameObject> m_eyes;
        private Vector3 m_baseScale;
        private bool m_haveBaseScale;

        /// <summary>
        /// Shared by all instances so each prefab logs its re-tint message at most once per
        /// session.
        /// </summary>
        private static readonly HashSet<string> s_tintLogged = new HashSet<string>();

        private void Awake()
        {
            m_character = GetComponent<Character>();
            // Cloned before anything changes the character's modifiers, so Apply always has the
            // originals to build from.
            m_baseMods = m_character.m_damageModifiers.Clone();

            var nview = m_character.m_nview;
            if (nview != null && nview.IsValid())
            {
                // Lets other clients send XP to this creature over the network; the handler passes
                // the amount to Progression.ApplyXp.
                nview.Register<float>("cb_AddXP", (sender, amount) => Progression.ApplyXp(m_character, amount));
            }

            bool suppressed = Aspects.SuppressNext;
            // The flag is consumed here, so suppression only affects the next creature to wake.
            Aspects.SuppressNext = false;

            // Only the owner assigns an aspect, and only to a creature whose ZDO has none and
            // which is not a grave ghost; loaded creatures keep their saved aspect.
            if (!suppressed && nview != null && nview.IsValid() && nview.IsOwner() &&
                nview.GetZDO().GetInt(Aspects.ZAspect, 0) == (int)Aspect.None &&
                !nview.GetZDO().GetBool("cb_grave_ghost", false))
            {
                Aspect asp;
                bool shiny;
                if (Aspects.PendingAspect != Aspect.None)
                {
                    asp = Aspects.PendingAspect;
                    shiny = Aspects.PendingShiny;
                }
                else
                {
                    Aspects.Roll(m_character, out asp, out shiny);
                }
                // Genes may rewrite the chosen aspect and shiny flag before they are stored.
                Genes.InitNew(m_character, nview.GetZDO(), ref asp, ref shiny);

                nview.GetZDO().Set(Aspects.ZAspect, (int)asp);
                nview.GetZDO().Set(Aspects.ZShiny, shiny);
                if (!m_character.IsPlayer())
                {
                    // Max health is recomputed for non-players because aspect and genes may change
                    // it.
                    m_character.SetupMaxHealth();
                }
            }

            // Pending values are cleared whether or not they were used, so a stale pending aspect
            // cannot reach a later spawn.
            Genes.ClearPending();
            Aspects.PendingAspect = Aspect.None;
            Aspects.PendingShiny = false;
        }

        private void Start()
        {
            Rings.ApplyOnSpawn(m_character);
            // On a client that does not own the creature the ZDO may still hold no aspect; Update
            // then retries once a second.
            Apply(false);

            if (Progression.IsCompanion(m_character))
            {
                m_stage = Evolution.StageOf(m_character);
                ApplyStage(m_stage, false);
                LandWalk.Apply(m_character);
            }
        }

        public bool InFrenzy => Time.time < m_frenzyUntil;

        private void UpdateStage()
        {
            // Waits while the scheduled tint is pending and checks at most once a second.
            if (m_tintAt > 0f || Time.time < m_nextStageCheck) return;
            m_nextStageCheck = Time.time + 1.0f;

            int now = Evolution.StageOf(m_character);
            if (now == m_stage) return;
            bool growing = now > m_stage;
            m_stage = now;

            AspectFx.Tint(m_character, m_aspect, Aspects.Get(m_character, out bool shiny) != Aspect.None && shiny, now);
            // Growing animates the scale; shrinking snaps straight to the smaller size.
            ApplyStage(now, growing);

            // Only the owner announces, so the message is not repeated on every client.
            if (growing && m_character.m_nview.IsOwner())
            {
                Evolution.Announce(m_character, now);
            }
        }

        private void LogPartsAfter()
        {
            LogParts("after stage " + m_stage);
        }

        /// <summary>
        /// Writes to the log each visible, enabled, non-particle renderer with its largest bounding
        /// dimension in metres and its world scale.
        /// </summary>
        public void LogParts(string when)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append($"parts {Utils.GetPrefabName(gameObject)} {when} (root scale {transform.localScale.x:0.###}):");
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                var size = r.bounds.size;
                sb.Append($" [{r.name} {Mathf.Max(size.x, Mathf.Max(size.y, size.z)):0.00}m lossy {r.transform.lossyScale.x:0.###}]");
            }
            Plugin.Log.LogInfo(sb.ToString());
        }

        private void ApplyStage(int stage, bool animate)
        {
            // The scale is captured only the first time, so later stages scale from the original
            // size rather than compounding.
            if (!m_haveBaseScale)
            {
                m_baseScale = transform.localScale;
                m_haveBaseScale = true;
            }

            Vector3 target = m_baseScale * Evolution.SizeFactor(m_character, stage);
            if (animate)
            {
                StartCoroutine(Evolution.Grow(transform, transform.localScale, target, 0.9f));
            }
            else
            {
                transform.localScale = target;
            }

            // Crest and stage eyes exist only from stage 3 up; lower stages remove them.
            if (stage < 3 && m_crest != null)
            {
                Destroy(m_crest);
                m_crest = null;
            }

            if (stage >= 3 && m_eyes == null)
            {
                m_eyes = Evolution.AddEyes(m_character, m_aspect);
            }
            if (stage < 3 && m_eyes != null)
            {
                foreach (var e in m_eyes)
                {
                    if (e != null) Destroy(e);
                }
                m_eyes = null;
            }
        }

        /// <summary>
        /// Explicit special by the player when tamed by them. Returns the
        /// remaining cooldown (>0) or a negative value if the creature has no
        /// aspect. Without a target the special is used on the creature itself.
        /// </summary>
        public float RiderSpecial(Character target)
        {
            // Returns -1 if the aspect has not been applied yet or is None; a positive return is
            // the seconds left on cooldown.
            if (!m_applied || m_aspect == Aspect.None) return -1f;
            if (Time.time < m_nextSpecial) return m_nextSpecial - Time.time;

            // With a second aspect, it is used when Rng.Value falls below 0.5; otherwise the main
            // aspect is used.
            Aspect use = m_aspect2 != Aspect.None && Rng.Value < 0.5f ? m_aspect2 : m_aspect;
            Aspects.Get(m_character, out bool shiny);

            Specials.Use(this, m_character, use, shiny,
                target != null ? target : m_character);
            // The cooldown is floored at 3 seconds. For example, a 10 second setting with
            // multipliers 0.5 and 0.5 gives 2.5, which is raised to 3.
            float cd = Mathf.Max(3f, Plugin.SpecialCooldown.Value
                * Progression.SpecialCooldownMult(m_character) * Genes.CooldownMult(m_character));
            m_nextSpecial = Time.time + cd;
            return 0f;
        }

        /// <summary>A wild creature's main aspect, for AI class selection.</summary>
        public Aspect MainAspect => m_aspect;

        /// <summary>Mounting ends combat instantly, so drop the timer that gates
        /// the special, otherwise the first special waits the full combat time.</summary>
        public void ForceSpecialReady()
        {
            m_nextSpecial = 0f;
            // Back-dating the combat start by 10 seconds passes the 3 second combat gate in
            // UpdateSpecial at once.
            m_combatSince = Time.time - 10f;
        }

        private void UpdateSpecial()
        {
            if (Time.time < m_nextSpecial) return;
            if (!Plugin.SpecialsEnabled.Value) return;

            var nview = m_character.m_nview;
            // Specials run only on the owner, so they are not cast once per client.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (m_character.IsDead()) return;

            var ai = m_character.GetBaseAI() as MonsterAI;
            if (ai == null) return;

            Character target = ai.GetTargetCreature();
            if (target == null || target.IsDead())
            {
                // Losing the target resets the combat timer, so the next fight waits its full 3
                // seconds again.
                m_combatSince = -1f;
                return;
            }

            if (m_combatSince < 0f) m_combatSince = Time.time;
            // Even when the special is not used, the checks below run at most every half second
            // during combat.
            m_nextSpecial = Time.time + 0.5f;

            if (Time.time - m_combatSince < 3f) return;
            if (m_character.IsStaggering() || m_character.InAttack()) return;

            float dist = Vector3.Distance(m_character.transform.position, target.transform.position);
            if (!Specials.InRange(m_aspect, dist)) return;

            // nature saves its heal for when it is actually hurt
            if (m_aspect == Aspect.Nature && m_character.GetHealthPercentage() > 0.7f) return;

            Aspects.Get(m_character, out bool shiny);
            Aspect use = m_aspect2 != Aspect.None && Rng.Value < 0.5f ? m_aspect2 : m_aspect;
            Specials.Use(this, m_character, use, shiny, target);

            float cd = Mathf.Max(3f, Plugin.SpecialCooldown.Value
                * Progression.SpecialCooldownMult(m_character)
                * Genes.CooldownMult(m_character));
            // The cooldown is jittered between 0.8 and 1.3 times its value. A 10 second cooldown
            // gives 8 to 13 seconds.
            m_nextSpecial = Time.time + Rng.Range(cd * 0.8f, cd * 1.3f);
        }

        /// <summary>Frenzy: the creature moves faster for the given seconds.</summary>
        public void StartFrenzy(float seconds)
        {
            // Base speeds are saved only when a frenzy starts; calling again during a frenzy
            // extends its end time without compounding the 1.35 factor.
            if (!InFrenzy)
            {
                m_baseSpeed = m_character.m_speed;
                m_baseRun = m_character.m_runSpeed;
                m_character.m_speed = m_baseSpeed * 1.35f;
                m_character.m_runSpeed = m_baseRun * 1.35f;
            }
            m_frenzyUntil = Time.time + seconds;
        }

        private void UpdateFrenzy()
        {
            // Once the end time passes, the saved speeds are restored and the end time is set to
            // zero so the restore runs once.
            if (m_frenzyUntil > 0f && !InFrenzy)
            {
                m_frenzyUntil = 0f;
                m_character.m_speed = m_baseSpeed;
                m_character.m_runSpeed = m_baseRun;
            }
        }

        private void Update()
        {
            if (m_applied)
            {
                // This is the tint scheduled by Apply half a second earlier; stage and scale are
                // refreshed with it.
                if (m_tintAt > 0f && Time.time >= m_tintAt)
                {
                    m_tintAt = 0f;
                    m_stage = Evolution.StageOf(m_character);
                    AspectFx.Tint(m_character, m_aspect, Aspects.Get(m_character, out bool shiny) != Aspect.None && shiny, m_stage);
                    ApplyStage(m_stage, animate: false);
                }
                UpdateStage();
                CheckTint();
                UpdateGenes();
                // A stone creature moving faster than 1 unit per second gets a rock puff every 1.2
                // seconds. For example, radius 0.75 gives 1.5 × 0.6 = 0.9 puff scale.
                if (m_aspect == Aspect.Stone && Time.time > m_nextPuff)
                {
                    if (m_character.GetVelocity().sqrMagnitude > 1f)
                    {
                        m_nextPuff = Time.time + 1.2f;
                        AspectFx.Puff("vfx_RockHit", transform.position,
                            Mathf.Clamp(m_character.GetRadius() / 0.5f, 0.5f, 2.5f) * 0.6f);
                    }
                }
                UpdateFrenzy();
                UpdateSpecial();
                return;
            }

            // Until an aspect is applied, Apply is retried at most once a second.
            if (Time.time < m_nextCheck) return;
            m_nextCheck = Time.time + 1.0f;
            Apply(false);
        }

        /// <summary>Gene passives: alpha looks, alpha announcement and regeneration.</summary>
        private void UpdateGenes()
        {
            // alphas: larger, with a distinct aura and eyes
            if (!m_alphaScaled)
            {
                // The alpha setup below runs once per instance.
                m_alphaScaled = true;
                var nview = m_character.m_nview;
                if (Genes.IsAlpha(m_character) && !Progression.IsCompanion(m_character) &&
                    Genes.Confined(m_character))
                {
                    // A wild alpha that is confined loses its alpha flag in the ZDO on the owner,
                    // and its max health is recomputed.
                    if (nview != null && nview.IsValid() && nview.IsOwner())
                    {
                        nview.GetZDO().Set(Genes.ZAlpha, false);
                        m_character.SetupMaxHealth();
                    }
                }
                if (Genes.IsAlpha(m_character))
                {
                    if (!Progression.IsCompanion(m_character))
                    {
                        // Only wild alphas are enlarged; companions keep their stage-based scale
                        // from ApplyStage.
                        transform.localScale *= Genes.AlphaScaleWild;
                    }
                    m_alphaFx = AlphaFx.Aura(m_character);
                    m_alphaEyes = Evolution.AddEyes(m_character, m_aspect, AlphaFx.EyeYellow);
                }
            }

            // the wild announces a nearby alpha so the player can hunt it
            if (!m_alphaAnnounced && Genes.IsAlpha(m_character) && !Progression.IsCompanion(m_character))
            {
                var player = Player.m_localPlayer;
                // The message is shown at most once per creature instance, when the local player
                // comes within 45 metres.
                if (player != null && Vector3.Distance(player.transform.position, transform.position) < 45f)
                {
                    m_alphaAnnounced = true;
                    player.Message(MessageHud.MessageType.Center,
                        "An " + Genes.Label(m_character) + " " + Capture.Localize(m_character.m_name) + " is near!");
                }
            }

            // Regeneration ticks every 3 seconds on the owner, only while the creature is alive
            // and below full health.
            if (Time.time <= m_nextRegen) return;
            m_nextRegen = Time.time + 3f;

            var nv = m_character.m_nview;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || m_character.IsDead()) return;
            if (m_character.GetHealthPercentage() >= 1f) return;

            if (Genes.Has(m_character, Trait.Regenerating))
            {
                // Heals 2% of max health per tick. For example, 500 max health gives 10 per tick.
                m_character.Heal(m_character.GetMaxHealth() * 0.02f, true);
            }
        }

        /// <summary>Re-applies the tint when something rebuilt the visual and
        /// threw our materials away. Equipment is skipped, so those renderers
        /// answer to nothing; a creature that untinted gets a tint again.</summary>
        private float m_nextTintCheck;

        private void CheckTint()
        {
            // Runs every 2 seconds, and not while the scheduled tint is pending.
            if (m_tintAt > 0f || Time.time < m_nextTintCheck) return;
            if (m_character.m_visual == null) return;
            m_nextTintCheck = Time.time + 2f;

            int total = 0;
            int tinted = 0;
            string untinted = "";
            foreach (var r in m_character.m_visual.GetComponentsInChildren<Renderer>(false))
            {
                // Particle, trail and line renderers and equipment are not counted. Materials
                // whose name contains "_cb_" count as tinted.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                if (!r.enabled) continue;
                if (AspectFx.IsEquipment(r.transform, m_character.m_visual.transform)) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    total++;
                    if (mats[i].name.Contains("_cb_")) tinted++;
                    else if (untinted.Length == 0)
                        untinted = r.name + ":" + mats[i].name + " (" + mats[i].shader.name + ")";
                }
            }

            // A re-tint happens only when some counted materials lack the marker. For example, 4
            // of 6 tinted triggers it, while 6 of 6 or no materials at all do not.
            if (total == 0 || tinted == total) return;
            var prefab = Utils.GetPrefabName(gameObject);
            if (s_tintLogged.Add(prefab))
                Plugin.Log.LogInfo($"tint check {prefab} {m_aspect}: {tinted}/{total} materials tinted, re-tinting (untinted e.g. {untinted})");
            m_stage = Evolution.StageOf(m_character);
            AspectFx.Tint(m_character, m_aspect, Aspects.Get(m_character, out bool shiny) != Aspect.None && shiny, m_stage);
        }

        public void Apply(bool force)
        {
            // Without force, the aspect is applied once; force re-applies, for example after the
            // aspect changes.
            if (m_applied && !force) return;

            Aspect asp = Aspects.Get(m_character, out bool shiny);
            // With no aspect in the ZDO yet, nothing is marked applied, so Update keeps retrying.
            if (asp == Aspect.None) return;

            m_applied = true;
            m_aspect = asp;

            var mods = m_baseMods.Clone();
            Aspects.ApplyDefence(ref mods, asp);

            m_aspect2 = Genes.Second(m_character);
            // A second aspect adds its defences and aura only when it differs from the main one.
            if (m_aspect2 != Aspect.None && m_aspect2 != asp)
            {
                Aspects.ApplyDefence(ref mods, m_aspect2);
            }

            m_character.m_damageModifiers = mods;

            // Old auras are destroyed first so a forced re-apply does not leave duplicates.
            if (m_aura != null) Destroy(m_aura);
            if (m_aura2 != null) Destroy(m_aura2);
            m_aura = AspectFx.Attach(m_character, asp, shiny);
            if (m_aspect2 != Aspect.None && m_aspect2 != asp)
            {
                m_aura2 = AspectFx.Attach(m_character, m_aspect2, false);
            }

            // speed gene
            if (!m_speedApplied)
            {
                m_speedApplied = true;
                float mult = Genes.SpeedMult(m_character);
                if (mult != 1f)
                {
                    m_character.m_speed *= mult;
                    m_character.m_runSpeed *= mult;
                    m_character.m_walkSpeed *= mult;
                    m_character.m_swimSpeed *= mult;
                }
            }

            // The tint is delayed half a second and carried out in Update.
            m_tintAt = Time.time + 0.5f;
        }
    }
}
