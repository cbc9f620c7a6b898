/*
 * Runs on the local player's object: each frame it finds the nearest grave that counts as a
 * stranger's under Haunts, tracks your distance to it and how long you stay near it, and eases a
 * shared level from 0 to 1 toward a target built from both. Update then calls a fixed chain of
 * effect methods, each reading m_level, m_linger and the distance, building its objects on first
 * use and leaving them to OnDestroy to tear down. LateUpdate tints the fog after every Update has
 * run. A follow timer in the player's custom data, set by Follow and cleared by HauntedStatus,
 * keeps glimpses and a status effect going away from any grave. Register adds the status effect
 * definition that HauntedStatus looks up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Selnovia;

/// <summary>
/// A grave that belongs to someone else does not stay quiet around you.
///
/// * A faint hum that rises as you linger, and fades once you go.
/// * Mist rising out of the ground around the grave.
/// * Whispers around you, then footsteps behind you.
/// * In the corner of your vision, the ghost of whoever the grave belongs to.
///
/// It gets worse the closer you get, and the longer you stay. Disturb the
/// grave and its owner follows you for a while.
/// </summary>
public class GraveHaunt : MonoBehaviour
{
    /// <summary>
    /// Radii in metres around a grave. Far bounds the grave scan and is where the distance part of
    /// the level starts at zero. Mid is where lingering builds and whispers and the shoulder shadow
    /// may start. Near is where the distance part reaches one and the words and vignette begin.
    /// </summary>
    private const float Far = 25f;
    private const float Mid = 12f;
    private const float Near = 8f;

    /// <summary>
    /// Adds this component to the local player at most once. A call made before a local player
    /// exists returns without effect, so a later call can still attach it.
    /// </summary>
    internal static void Ensure()
    {
        if (s_instance != null || Player.m_localPlayer == null)
        {
            return;
        }

        s_instance = Player.m_localPlayer.gameObject.AddComponent<GraveHaunt>();
    }
    /// <summary>
    /// The one live instance; OnDestroy clears it only when the instance being destroyed is this
    /// one.
    /// </summary>
    private static GraveHaunt s_instance;

    /// <summary>
    /// The nearest haunting grave found by the once-a-second scan, or null; a change of grave
    /// resets m_linger.
    /// </summary>
    private TombStone m_grave;
    /// <summary>
    /// Moves at 0.15 per second while rising and 0.35 per second while falling, so full strength
    /// takes about 6.7 s to build and about 2.9 s to fade.
    /// </summary>
    private float m_level;           // net haunting level now, 0..1
    /// <summary>
    /// Grows by one per second within Mid and drops by two per second outside it, never below zero;
    /// nothing caps it.
    /// </summary>
    private float m_linger;      // how long you've stayed near it
    /// <summary>
    /// This and the other m_next fields are compared against Time.time; starting at zero, each
    /// becomes due on the first frame its other conditions hold.
    /// </summary>
    private float m_nextScan;
    private float m_nextWhisper;
    private float m_nextStep;
    private float m_nextGlimpse;
    private float m_nextWord;
    private float m_nextBeat;
    /// <summary>
    /// Looping, non-spatial source, made on the first frame the level is above zero.
    /// </summary>
    private AudioSource m_hum;
    /// <summary>
    /// Shared one-shot source for footsteps and heartbeats; it is moved to each sound's spot before
    /// it plays.
    /// </summary>
    private AudioSource m_oneShot;
    private ParticleSystem m_mist;
    /// <summary>
    /// Root of the current glimpse: child 0 is the ghost body from BuildBody and a "glow" child
    /// holds its light. Null while no glimpse is showing.
    /// </summary>
    private GameObject m_glimpse;
    private float m_glimpseUntil;

    // What was dimmed or put out, so it can be put back.
    private readonly Dictionary<Light, float> m_lights = new Dictionary<Light, float>();
    /// <summary>
    /// Renderers that Douse turned off, particle renderers included; RestoreLights turns them back
    /// on.
    /// </summary>
    private readonly HashSet<Renderer> m_flames = new HashSet<Renderer>();
    private readonly HashSet<UnityEngine.ParticleSystem> m_flameFx = new HashSet<UnityEngine.ParticleSystem>();
    /// <summary>
    /// Fireplaces within 20 m of you, rebuilt once a second while it is dark.
    /// </summary>
    private readonly List<Fireplace> m_fires = new List<Fireplace>();
    /// <summary>
    /// When the current glimpse spawned. A watching glimpse cannot be caught for its first 1.2 s,
    /// and a lunge holds still for 0.8 s.
    /// </summary>
    private float m_glimpseFrom;
    private AudioSource m_whisper;
    /// <summary>
    /// -1 while no lunge is pending; a queued lunge sets it to the time it was queued.
    /// </summary>
    private float m_silenceUntil = -1f;
    private float m_volBefore = 1f;
    private RawImage m_vignette;
    /// <summary>
    /// Synthesised once in Clips and shared by every instance; s_humClip doubles as the
    /// already-built flag.
    /// </summary>
    private static AudioClip s_humClip;
    private static AudioClip s_stepClip;
    private static AudioClip s_beatClip;

    private static AudioClip[] s_whispers;

    // The colour of the sky when we found it, and what we last set it to. If
    // the weather has moved underneath us we re-anchor rather than fight it.
    private Color m_fogBase;
    private Color m_fogSet;
    /// <summary>
    /// True while the fog colour is one this component set, so LateUpdate knows what to restore.
    /// </summary>
    private bool m_fogTinted;
    private float m_nextFireScan;
    /// <summary>
    /// Ghost effect lists, looked up once by GhostSounds; either may stay null, and Sound then
    /// plays nothing.
    /// </summary>
    private static EffectList s_moan;
    private static EffectList s_shriek;
    /// <summary>
    /// Set before the lookup, so a lookup that finds nothing is not repeated.
    /// </summary>
    private static bool s_soundsLooked;

    // What they say once you've stayed too long.
    private static readonly string[] Whispered =
    {
        "...leave...", "...mine...", "...not yours...", "...go...", "...let us rest..."
    };

    private float m_glimpseFade;         // how visible the ghost is: 0 out of sight, 1 solid
    private bool m_lunge;                // this glimpse comes at you
    /// <summary>
    /// Keys in the player's custom data. The first holds the absolute end of the follow as a Now
    /// value written in invariant culture; the second holds the gear string given to Follow.
    /// </summary>
    private const string KUntil = "cb_haunted_until";
    private const string KGear = "cb_haunted_gear";

    /// <summary>
    /// Network time when a network instance exists, otherwise Time.time; the follow end time is
    /// read back on the same clock.
    /// </summary>
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>
    /// Seconds of following left. For a stored 1000.0 and a Now of 940 the result is 60. With no
    /// player or no key it is 0; a value that fails to parse leaves t at 0, so the result is
    /// negative and counts as not following.
    /// </summary>
    private static float FollowLeft
    {
        get
        {
            Player p = Player.m_localPlayer;
            if (p == null || !p.m_customData.TryGetValue(KUntil, out string v))
            {
                return 0f;
            }

            double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double t);
            return (float)(t - Now);
        }
    }
    /// <summary>
    /// The stored gear string, or empty when there is no player or no key.
    /// </summary>
    private static string s_followGear => Player.m_localPlayer != null && Player.m_localPlayer.m_customData.TryGetValue(KGear, out string g) ? g : "";
    /// <summary>
    /// Strictly positive, so an expired or missing timer means no chase.
    /// </summary>
    private static bool Following => FollowLeft > 0f;

    /// <summary>
    /// Checks run in order: an invalid network view never haunts, and the TestStranger flag makes
    /// any valid grave haunt before the owner is looked at, your own included. Otherwise an unowned
    /// grave, your own, any grave while IsAdminHere holds, or an abandoned one is quiet, as is one
    /// whose owner is in the same guild object as you. Both guilds have to be non-null and the very
    /// same instance.
    /// </summary>
    private static bool Haunts(TombStone t, Player p)
    {
        ZNetView nview = t.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return false;
        }

        ZDO zdo = nview.GetZDO();
        if (GraveGuard.TestStranger)
        {
            return true;
        }

        long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
        if (owner == 0L || owner == p.GetPlayerID() || SkyIsland.IsAdminHere() || GraveGuard.Abandoned(zdo))
        {
            return false;
        }

        // The dead of your own guild leave you be.
        Guilds.Guild mine = Guilds.Of(p.GetPlayerID());
        Guilds.Guild theirs = Guilds.Of(owner);
        if (mine != null && ReferenceEquals(mine, theirs))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Removes itself once it is no longer on the local player's object, for example after the
    /// local player changes, so effects never run for the wrong body.
    /// </summary>
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.gameObject != gameObject)
        {
            Destroy(this);
            return;
        }

        float dt = Time.deltaTime;
        // Scans only once a second, since FindObjectsByType walks every loaded grave.
        if (Time.time > m_nextScan)
        {
            m_nextScan = Time.time + 1f;
            TombStone nearest = null;
            // Starting best at Far means only graves strictly closer than 25 m count, and Haunts
            // runs only for those.
            float best = Far;
            foreach (TombStone t in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (t == null)
                {
                    continue;
                }

                float d = Vector3.Distance(t.transform.position, p.transform.position);
                if (d < best && Haunts(t, p))
                {
                    best = d;
                    nearest = t;
                }
            }

            // Only a different result resets lingering; finding the same grave again keeps the
            // time built up, and losing the grave also resets it.
            if (nearest != m_grave)
            {
                m_grave = nearest;
                m_linger = 0f;
            }
        }

        // 999 fails every distance test, so with no grave no distance-gated effect starts.
        float dist = m_grave != null ? Vector3.Distance(m_grave.transform.position, p.transform.position) : 999f;
        if (dist < Mid)
        {
            m_linger += dt;
        }
        else
        {
            // Lingering drains twice as fast as it builds: ten seconds near the grave is gone five
            // seconds after you step past Mid.
            m_linger = Mathf.Max(0f, m_linger - dt * 2f);
        }

        // Distance and time add up. At 12 m, InverseLerp(25, 8, 12) = 13/17 ≈ 0.76; ten seconds of
        // lingering adds 10/40 = 0.25, and the sum is clamped to 1. A dead player or no grave
        // gives 0.
        float target = m_grave == null || p.IsDead() ? 0f : Mathf.Clamp01(Mathf.InverseLerp(Far, Near, dist) + m_linger / 40f);
        m_level = Mathf.MoveTowards(m_level, target, dt * (target > m_level ? 0.15f : 0.35f));

        // Every effect below reads the level and lingering just updated, so they all agree within
        // a frame.
        HauntedStatus(p);
        Hum(p);
        Mist();
        Lights(p);
        Sounds(p, dist);
        Glimpses(p, dist);
        Shadow(p, dist);
        Birds(p, dist);
        Frost(dist);
        Breath(p);
        Words(p, dist);
        Vignette(dist);
    }

    /// <summary>
    /// Runs after all Update calls. When the fog no longer matches what was last set, something
    /// else changed it, so that colour becomes the new base rather than being overwritten. While
    /// untinted, the base simply follows the fog.
    /// </summary>
    private void LateUpdate()
    {
        Color fog = RenderSettings.fogColor;
        if (!m_fogTinted || fog != m_fogSet)
        {
            m_fogBase = fog;
        }

        // At zero level the base is put back once and tinting stops until the level rises again.
        if (m_level <= 0.001f)
        {
            if (m_fogTinted)
            {
                RenderSettings.fogColor = m_fogBase;
                m_fogTinted = false;
            }

            return;
        }

        // Blends toward a pale blue-green by up to 60%; at a level of 0.5 the fog is 30% of the
        // way there.
        m_fogSet = Color.Lerp(m_fogBase, new Color(0.55f, 0.68f, 0.75f), m_level * 0.6f);
        RenderSettings.fogColor = m_fogSet;
        m_fogTinted = true;
    }

    /// <summary>
    /// Put the grave's owner on your heels for ten to fifteen minutes.
    /// </summary>
    internal static void Follow(string gear)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }

        // Between ten and fifteen minutes. The end time is absolute and simply overwritten, so a
        // second call restarts the chase instead of adding to it; null gear is stored as empty.
        float secs = UnityEngine.Random.Range(600f, 900f);
        p.m_customData[KUntil] = (Now + secs).ToString(CultureInfo.InvariantCulture);
        p.m_customData[KGear] = gear ?? "";
        Plugin.Log.LogInfo($"graves: the dead will follow you for {secs / 60f:0} minutes");
    }

    /// <summary>
    /// Keeps the status effect in step with the follow timer. While more than a second is left and
    /// you are alive, the effect is added if missing. Otherwise the effect is removed and both keys
    /// are dropped, so dying ends the chase at once.
    /// </summary>
    private void HauntedStatus(Player p)
    {
        SEMan mgr = p.GetSEMan();
        // The same name Register gives the effect, so both hash to the same key.
        int hash = "SE_CB_Haunted".GetStableHashCode();
        StatusEffect has = mgr.GetStatusEffect(hash);
        float left = FollowLeft;
        if (left > 1f && !p.IsDead())
        {
            if (has == null)
            {
                // Null until Register has run; then nothing is added and the check simply repeats
                // on later frames.
                StatusEffect def = ObjectDB.instance.GetStatusEffect(hash);
                if (def != null)
                {
                    StatusEffect added = mgr.AddStatusEffect(def, true);
                    if (added != null)
                    {
                        // The time to live is set to the follow time left, and the elapsed time is
                        // zeroed, so the effect's countdown ends with the chase.
                        added.m_ttl = left;
                        added.m_time = 0f;
                    }
                }
            }
            return;
        }

        if (has != null)
        {
            mgr.RemoveStatusEffect(hash, true);
        }

        // Checking for the key first means the release is logged once, not every frame.
        if (p.m_customData.ContainsKey(KUntil))
        {
            p.m_customData.Remove(KUntil);
            p.m_customData.Remove(KGear);
            Plugin.Log.LogInfo("graves: the dead let you go");
        }
    }

    /// <summary>
    /// The same string HauntedStatus hashes.
    /// </summary>
    public const string HauntedSE = "SE_CB_Haunted";

    /// <summary>
    /// Draws a 64-pixel square icon pixel by pixel and wraps it in a sprite pivoted at its centre.
    /// </summary>
    internal static Sprite Icon()
    {
        Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Samples each pixel at its centre, mapped into 0..1.
                float u = (x + 0.5f) / 64f;
                float v = (y + 0.5f) / 64f;
                // Above v = 0.55 the stone is a disc of radius 0.32 centred at (0.5, 0.55), since
                // 0.1024 is 0.32 squared. Below that it is a slab of half-width 0.32 whose bottom
                // edge waves with a sine of u.
                float dx = u - 0.5f;

                // a round-topped headstone with a face carved into it
                bool inStone = v > 0.55f ? (dx * dx + (v - 0.55f) * (v - 0.55f)) < 0.1024f : Mathf.Abs(dx) < 0.32f && v > 0.12f + 0.05f * Mathf.Sin(u * Mathf.PI * 6f);
                Color c = Color.clear;
                if (inStone)
                {
                    // The stone brightens from 75% at the bottom to full at the top.
                    float glow = Mathf.Lerp(0.75f, 1f, v);
                    c = new Color(0.78f * glow, 0.98f * glow, 0.92f * glow, 0.95f);
                    // Eyes are discs of radius about 0.077 (the square root of 0.006) at u 0.38
                    // and 0.62; the mouth is an ellipse centred at (0.5, 0.43), wider than it is
                    // tall.
                    bool eyes = (u - 0.38f) * (u - 0.38f) + (v - 0.6f) * (v - 0.6f) < 0.006f || (u - 0.62f) * (u - 0.62f) + (v - 0.6f) * (v - 0.6f) < 0.006f;
                    bool mouth = (u - 0.5f) * (u - 0.5f) / (0.006f) + (v - 0.43f) * (v - 0.43f) / (0.0035f) < 1f;
                    if (eyes || mouth)
                    {
                        c = new Color(0.05f, 0.12f, 0.12f, 1f);
                    }
                }
                else
                {
                    // Outside the stone a faint halo fades with distance from (0.5, 0.45). At d =
                    // 0.3 the alpha is (0.47 − 0.3) × 2.2 × 0.35 ≈ 0.13; past d = 0.47 it is zero.
                    float d = Mathf.Sqrt(dx * dx + (v - 0.45f) * (v - 0.45f));
                    c = new Color(0.5f, 1f, 0.8f, Mathf.Clamp01((0.47f - d) * 2.2f) * 0.35f);
                }

                t.SetPixel(x, y, c);
            }
        }

        // Uploads the pixels to the GPU; the sprite would show nothing without it.
        t.Apply();
        return Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Builds a stats status effect carrying only a name, label, icon and tooltip, and hands it to
    /// Jotunn's item manager. se.name is the key HauntedStatus hashes.
    /// </summary>
    public static void Register()
    {
        SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = HauntedSE;
        se.m_name = "Haunted";
        se.m_icon = Icon();
        se.m_tooltip = "You disturbed the dead, and they have not forgotten. They follow you for a while.";
        ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, false));
    }
    private float m_nextShadow;
    private GameObject m_shadow;        // a quick figure at the edge of your shoulder
    private float m_shadowUntil;
    /// <summary>
    /// Mute(false) puts m_silenceUntil back to -1, the value meaning no lunge is waiting.
    /// </summary>
    private void Mute(bool on)
    {
        if (!on)
        {
            m_silenceUntil = -1f;
        }
    }

    /// <summary>
    /// A glimpse of the grave's owner, dressed in their gear, somewhere near
    /// you. While they follow you, they turn up away from the grave too.
    /// </summary>
    private void Glimpses(Player p, float dist)
    {
        // Every placement and the caught test work from the camera, so nothing happens without
        // one.
        Camera cam = Utils.GetMainCamera();
        if (cam == null)
        {
            return;
        }

        // Fading in, or waiting to go.
        if (m_glimpse != null)
        {
            // Child 0 is the body Spawn built first; Ghostly is applied again every frame.
            GameObject body = m_glimpse.transform.childCount > 0 ? m_glimpse.transform.GetChild(0).gameObject : null;
            if (body != null)
            {
                GraveGhost.Ghostly(body);
            }

            // Aims at a point one metre above the ghost's feet, roughly its chest.
            Vector3 to = m_glimpse.transform.position + Vector3.up - cam.transform.position;

            // Look straight at a watching one for long and it goes.
            bool caught = !m_lunge && Time.time > m_glimpseFrom + 1.2f && Vector3.Angle(cam.transform.forward, to) < 8f;

            // It goes when its time is up, when it's caught, or when there is
            // nothing left to haunt you.
            bool gone = Time.time > m_glimpseUntil || caught || (m_grave == null && !Following);

            // They always face you.
            Vector3 flat = p.transform.position - m_glimpse.transform.position;
            // Flattened, so the figure turns only about the vertical; below 0.1 m (a squared
            // length of 0.01) the direction is too short to turn by.
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.01f)
            {
                m_glimpse.transform.rotation = Quaternion.LookRotation(flat);
            }

            // A lunge waits 0.8 s, then moves at 8 m/s. From 9 m it reaches 1.2 m in about (9 −
            // 1.2) / 8 ≈ 1 s, so it strikes at about 1.8 s, inside its 3 s limit.
            if (m_lunge && !gone && Time.time > m_glimpseFrom + 0.8f)
            {
                m_glimpse.transform.position += flat.normalized * 8f * Time.deltaTime;
                // Uses the gap measured before this frame's step; within 1.2 m the lunge ends with
                // a camera shake.
                if (flat.magnitude < 1.2f)
                {
                    gone = true;
                    if (GameCamera.instance != null)
                    {
                        GameCamera.instance.AddShake(p.transform.position, 5f, 2.5f, false);
                    }
                }
            }

            // Fade in while it lasts, out once it's gone.
            m_glimpseFade = Mathf.MoveTowards(m_glimpseFade, gone ? 0f : 1f, Time.deltaTime * (gone ? (m_lunge ? 5f : 2.5f) : 1.8f));
            // Fades in at 1.8 per second, about 0.56 s to full, and out at 2.5 per second, or 5
            // for a lunge.
            Fade(m_glimpse, m_glimpseFade);
            // The object goes only once faded, so every end is a fade and never a pop.
            if (gone && m_glimpseFade <= 0.01f)
            {
                Destroy(m_glimpse);
                m_glimpse = null;
            }

            // One glimpse at a time: while one exists, no new glimpse or lunge can start.
            return;
        }

        // Camera heading on the ground plane, used to place glimpses ahead of you.
        Vector3 fwd = cam.transform.forward;
        fwd.y = 0f;
        fwd.Normalize();

        // A pending lunge comes straight at you, unless the grave is gone.
        if (m_pendingLunge)
        {
            // A pending lunge is dropped if its grave is gone before it can spawn.
            if (m_grave == null)
            {
                m_pendingLunge = false;
                Mute(false);
                return;
            }

            // The silence time equals the queue time, so this holds the lunge back only for the
            // frame it was queued; it spawns on the next.
            if (Time.time < m_silenceUntil)
            {
                return;
            }

            m_pendingLunge = false;
            Mute(false);
            // Nine metres straight ahead along the flattened view, so it comes at you head on.
            Spawn(p, p.transform.position + fwd * 9f, GraveGuard.Gear(m_grave), true);
            return;
        }

        // Glimpses are rationed by this timer; GhostSounds runs only once the timer allows, just
        // before a spawn may need its sounds.
        if (Time.time < m_nextGlimpse)
        {
            return;
        }

        GhostSounds();

        if (m_grave != null)
        {
            // Near a grave you must be within Near or have lingered eight seconds. The timer is
            // not pushed on this early return, so the check runs again every frame.
            if (dist > Near && m_linger < 8f)
            {
                return;
            }

            // Nine to sixteen seconds until the next.
            m_nextGlimpse = Time.time + UnityEngine.Random.Range(9f, 16f);

            // Linger long enough and one may come at you.
            if (m_linger > 25f && UnityEngine.Random.value < 0.35f)
            {
                // After 25 s of lingering there is a 35% chance per glimpse of a lunge instead.
                // The timer was already pushed, so the next glimpse still waits its usual gap.
                m_pendingLunge = true;
                m_silenceUntil = Time.time;
                return;
            }

            // Sometimes just beyond the grave, otherwise off to one side ahead
            // of you.
            Vector3 at;
            // Thirty percent of the time it stands 1.5 m past the grave, on the line from you
            // through it.
            if (UnityEngine.Random.value < 0.3f)
            {
                at = m_grave.transform.position + (m_grave.transform.position - p.transform.position).normalized * 1.5f;
            }
            else
            {
                // Otherwise 22 to 38 degrees to a random side of your view, 9 to 15 m out.
                float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                at = p.transform.position + Quaternion.Euler(0f, side * UnityEngine.Random.Range(22f, 38f), 0f) * fwd * UnityEngine.Random.Range(9f, 15f);
            }

            Spawn(p, at, GraveGuard.Gear(m_grave), false);
            return;
        }

        // The chase, for as long as they follow you.
        if (Following && !p.IsDead())
        {
            // Away from any grave the chase is sparser: every 30 to 60 s, 8 to 30 degrees off
            // centre, wearing the gear stored by Follow.
            m_nextGlimpse = Time.time + UnityEngine.Random.Range(30f, 60f);

            // Never dead centre.
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            Vector3 at = p.transform.position + Quaternion.Euler(0f, side * UnityEngine.Random.Range(8f, 30f), 0f) * fwd * UnityEngine.Random.Range(9f, 15f);
            Spawn(p, at, s_followGear, false);
        }
    }

    /// <summary>
    /// Builds a glimpse at ground height: the body from BuildBody and a green point light, then
    /// sets the fade, timing and lunge state. If no body can be built the root is destroyed and the
    /// glimpse timer stays as already advanced.
    /// </summary>
    private void Spawn(Player p, Vector3 at, string gear, bool lunge)
    {
        // Where no ground height is found, the given height is kept.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float h))
        {
            at.y = h;
        }

        GameObject root = new GameObject("cb_grave_glimpse");
        root.transform.position = at;

        GameObject body = GraveGhost.BuildBody(root.transform, gear);
        if (body == null)
        {
            Destroy(root);
            return;
        }

        // A lunging body is raised 0.3 m.
        body.transform.localPosition = new Vector3(0f, lunge ? 0.3f : 0f, 0f);

        GameObject glow = new GameObject("glow");
        glow.transform.SetParent(root.transform, false);
        glow.transform.localPosition = Vector3.up * 1.2f;
        Light l = glow.AddComponent<Light>();
        l.type = LightType.Point;
        l.color = new Color(0.45f, 1f, 0.75f);
        l.range = 6f;
        l.intensity = 1.6f;
        // The light casts no shadows.
        l.shadows = LightShadows.None;

        m_glimpse = root;
        m_lunge = lunge;
        // A lunge appears at full strength at once; a watcher fades in from nothing.
        m_glimpseFade = lunge ? 1f : 0f;
        Fade(root, m_glimpseFade);
        m_glimpseFrom = Time.time;
        // A lunge lasts 3 s; a watcher lasts 3 to 5 s unless caught first.
        m_glimpseUntil = Time.time + (lunge ? 3f : UnityEngine.Random.Range(3f, 5f));
        // A shriek for a lunge and a moan for a watcher, played at head height; Sound does nothing
        // if the effect was not found.
        Sound(lunge ? s_shriek : s_moan, at + Vector3.up * 1.5f);
        Plugin.Log.LogInfo($"graves: a {(lunge ? "lunging" : Following && m_grave == null ? "following" : "watching")} glimpse of the dead {Vector3.Distance(at, p.transform.position):0} m away");
    }

    /// <summary>
    /// Turn around quickly near a grave and a figure may stand at your
    /// shoulder, just for a moment.
    /// </summary>
    private void Shadow(Player p, float dist)
    {
        // Turning speed and placement both come from the camera.
        Camera cam = Utils.GetMainCamera();
        if (cam == null)
        {
            return;
        }

        // Mid-fade, nothing else gets to start.
        if (m_shadow != null)
        {
            // While it lasts, its ghostly look and fixed 0.8 fade are applied again every frame.
            GameObject body = m_shadow.transform.childCount > 0 ? m_shadow.transform.GetChild(0).gameObject : null;
            if (body != null)
            {
                GraveGhost.Ghostly(body);
                Fade(m_shadow, 0.8f);
            }

            // Destroyed 0.22 s after it appeared.
            if (Time.time > m_shadowUntil)
            {
                Destroy(m_shadow);
                m_shadow = null;
            }
        }

        // How fast the camera is turning.
        float yaw = cam.transform.eulerAngles.y;
        // Turn speed in degrees per second. A 5 degree turn in a 1/60 s frame is 300 per second
        // and passes the 220 threshold; 3 degrees gives 180 and does not. The Max keeps a zero
        // frame time from dividing by zero.
        float turn = Mathf.Abs(Mathf.DeltaAngle(m_lastYaw, yaw)) / Mathf.Max(0.001f, Time.deltaTime);
        // Updated every frame, even when nothing spawns, so the speed always covers a single
        // frame.
        m_lastYaw = yaw;

        // Needs no shadow showing, a grave within Mid, a level of at least 0.45, the cooldown
        // passed and a fast turn.
        if (m_shadow != null || m_grave == null || dist > Mid || m_level < 0.45f || Time.time < m_nextShadow || turn < 220f)
        {
            return;
        }

        // At least 18 to 30 s before another.
        m_nextShadow = Time.time + UnityEngine.Random.Range(18f, 30f);

        // Just behind you, a little to the side.
        Vector3 back = -cam.transform.forward;
        back.y = 0f;
        back.Normalize();
        // 1.1 m behind you on the ground plane and half a metre to the camera's right.
        Vector3 at = p.transform.position + back * 1.1f + cam.transform.right * 0.5f;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float h))
        {
            at.y = h;
        }

        // Just the figure, turned away, barely there.
        GameObject root = new GameObject("cb_grave_shadow");
        root.transform.position = at;
        // Faces the way the camera looks, so it stands with its back to you.
        root.transform.rotation = Quaternion.LookRotation(-back);

        if (GraveGhost.BuildBody(root.transform, GraveGuard.Gear(m_grave)) == null)
        {
            Destroy(root);
            return;
        }

        // The body sits at the root's own position.
        root.transform.GetChild(0).localPosition = Vector3.zero;
        Fade(root, 0.8f);

        m_shadow = root;
        m_shadowUntil = Time.time + 0.22f;
        Plugin.Log.LogInfo("graves: a shadow at your shoulder");
    }
    private float m_lastYaw;
    private bool m_pendingLunge;
    /// <summary>
    /// One block reused for every renderer; it is read back first, so other properties already on
    /// the renderer survive.
    /// </summary>
    private readonly MaterialPropertyBlock m_mpb = new MaterialPropertyBlock();
    private static readonly int s_color = Shader.PropertyToID("_Color");

    /// <summary>
    /// Sets every non-particle renderer, inactive ones included, to one ghost colour with alpha
    /// 0.42 × k, and every active light to 1.6 × k, the intensity Spawn starts with. At k = 0.5
    /// that gives alpha 0.21 and intensity 0.8.
    /// </summary>
    private void Fade(GameObject g, float k)
    {
        foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
        {
            // Particles keep their own colour.
            if (r is ParticleSystemRenderer)
            {
                continue;
            }

            r.GetPropertyBlock(m_mpb);
            m_mpb.SetColor(s_color, new Color(0.55f, 0.95f, 0.85f, 0.42f * k));
            r.SetPropertyBlock(m_mpb);
        }

        foreach (Light l in g.GetComponentsInChildren<Light>())
        {
            l.intensity = 1.6f * k;
        }
    }
    private RawImage m_frost;
    private ParticleSystem m_breath;
    private float m_nextBreath;

    /// <summary>
    /// Samples f at 44.1 kHz into a mono clip; f receives the time in seconds. A 0.25 s clip has
    /// ceil(0.25 × 44100) = 11025 samples.
    /// </summary>
    private static AudioClip Make(string name, float seconds, System.Func<float, float> f)
    {
        int n = Mathf.CeilToInt(seconds * 44100);
        float[] d = new float[n];
        for (int i = 0; i < n; i++)
        {
            d[i] = f(i / 44100f);
        }

        AudioClip c = AudioClip.Create(name, n, 1, 44100, false);
        // Calls SetData(float[], int) through reflection, writing the samples from offset 0.
        typeof(AudioClip).GetMethod("SetData", new Type[] { typeof(float[]), typeof(int) }).Invoke(c, new object[] { d, 0 });
        return c;
    }

    /// <summary>
    /// Builds every clip on the first call only. The fixed seed gives the same noise sequence each
    /// time the clips are built.
    /// </summary>
    private static void Clips()
    {
        if (s_humClip != null)
        {
            return;
        }

        System.Random rng = new System.Random(77);
        // 55 Hz, a 58.25 Hz tone that beats against it 3.25 times a second, and 110.5 Hz. Their
        // amplitudes sum to 0.95, so it never clips, and over 4 s each makes a whole number of
        // cycles (220, 233, 442), so the loop joins cleanly.
        s_humClip = Make("cb_grave_hum", 4f, delegate (float t) { return 0.5f * Mathf.Sin(2f * Mathf.PI * 55f * t) + 0.3f * Mathf.Sin(2f * Mathf.PI * 58.25f * t) + 0.15f * Mathf.Sin(2f * Mathf.PI * 110.5f * t); });

        // Syllables. Formants around 500 Hz and 1.5 kHz give the vowel without
        // any actual words, which is the point: you should not be able to
        // make out what it's saying, only that somewhere there are words.
        s_whispers = new AudioClip[4];
        for (int k = 0; k < s_whispers.Length; k++)
        {
            // For clip k: 3 + k syllables a second, 1.3 + 0.25k seconds long, formants at 500 +
            // 120k and 1500 + 200k Hz. For k = 3 that is 6 a second, 2.05 s, 860 Hz and 2100 Hz.
            float syll = 3f + k;
            float len = 1.3f + k * 0.25f;
            // Declared inside the loop, so each clip's delegate carries its own filter state from
            // sample to sample; the noise source is shared.
            float lo = 0f;
            float lo2 = 0f;
            float f1 = 500f + k * 120f;
            float f2 = 1500f + k * 200f;
            s_whispers[k] = Make("cb_grave_whisper" + k, len, delegate (float t)
            {
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // Two smoothing steps at 0.5 each; taking 0.6 of the twice-smoothed value away
                // from the once-smoothed one leaves a middle band of the noise.
                lo = Mathf.Lerp(lo, noise, 0.5f);
                lo2 = Mathf.Lerp(lo2, lo, 0.5f);
                float breath = lo - lo2 * 0.6f;
                float formants = 0.6f * Mathf.Sin(2f * Mathf.PI * f1 * t) + 0.4f * Mathf.Sin(2f * Mathf.PI * f2 * t);
                // A half-sine across the whole clip times a sine rectified at the syllable rate,
                // so the noise comes in bursts that swell and fade over the clip.
                float gate = Mathf.Sin(Mathf.PI * t / len) * Mathf.Max(0f, Mathf.Sin(2f * Mathf.PI * syll * t));
                // Boosted by 2.2, then held within ±0.95.
                return Mathf.Clamp(breath * (1.2f + 0.8f * formants) * gate * 2.2f, -0.95f, 0.95f);
            });
        }

        // A footstep: a noise burst decaying as e^(−28t) over a 70 Hz thud decaying as e^(−20t),
        // 0.25 s long.
        s_stepClip = Make("cb_grave_step", 0.25f,
            delegate (float t) { return ((float)rng.NextDouble() * 2f - 1f) * 0.4f * Mathf.Exp(-t * 28f) + 0.5f * Mathf.Sin(2f * Mathf.PI * 70f * t) * Mathf.Exp(-t * 20f); });

        // A heartbeat: two thumps, the second a little softer.
        s_beatClip = Make("cb_grave_beat", 0.6f,
            delegate (float t) { float a = Mathf.Sin(2f * Mathf.PI * 48f * t) * Mathf.Exp(-t * 18f); float b = t - 0.22f; float c = b > 0 ? Mathf.Sin(2f * Mathf.PI * 42f * b) * Mathf.Exp(-b * 16f) * 0.8f : 0f; return (a + c) * 0.9f; });
    }

    /// <summary>
    /// Sources are children of the player and move with you. Looping ones are 2D; one-shots are 3D
    /// with a linear fall-off from 1 m to 30 m. All go through the game's ambient mixer when there
    /// is one.
    /// </summary>
    private AudioSource Source(string name, bool loop)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(transform, false);
        AudioSource s = g.AddComponent<AudioSource>();
        s.loop = loop;
        s.playOnAwake = false;
        s.spatialBlend = loop ? 0f : 1f;

        // Close. These are for you, not for the room.
        s.minDistance = 1f;
        s.maxDistance = 30f;
        s.rolloffMode = AudioRolloffMode.Linear;
        if (AudioMan.instance != null)
        {
            s.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
        }

        return s;
    }

    /// <summary>
    /// Stops at zero level, otherwise plays the hum at up to 0.35 volume, in step with the level.
    /// </summary>
    private void Hum(Player p)
    {
        if (m_level <= 0.001f)
        {
            if (m_hum != null && m_hum.isPlaying)
            {
                m_hum.Stop();
            }

            return;
        }

        Clips();
        if (m_hum == null)
        {
            m_hum = Source("cb_grave_hum", true);
            m_hum.clip = s_humClip;
        }

        if (!m_hum.isPlaying)
        {
            m_hum.Play();
        }

        m_hum.volume = m_level * 0.35f;
    }

    /// <summary>
    /// Behind means 2.2 m straight behind the camera; otherwise any heading within 140 degrees of
    /// the view, 3 to 7 m away, all at 1.5 m height.
    /// </summary>
    private void PlayAround(Player p, AudioClip clip, float volume, bool behind)
    {
        if (m_oneShot == null)
        {
            m_oneShot = Source("cb_grave_oneshot", false);
        }

        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
        Vector3 dir = behind ? -cam.forward : Quaternion.Euler(0f, UnityEngine.Random.Range(-140f, 140f), 0f) * cam.forward;
        dir.y = 0f;
        m_oneShot.transform.position = p.transform.position + dir.normalized * (behind ? 2.2f : UnityEngine.Random.Range(3f, 7f)) + Vector3.up * 1.5f;
        m_oneShot.PlayOneShot(clip, volume);
    }

    // Whispers around you, more often the worse it gets, and now and then a
    // few footsteps behind you.
    private void Sounds(Player p, float dist)
    {
        // Quiet beyond Mid or below a level of 0.3.
        if (dist > Mid || m_level < 0.3f)
        {
            return;
        }

        Clips();
        if (Time.time > m_nextWhisper)
        {
            // The gap shrinks as the level rises, with the divisor never below 0.5. At level 1 it
            // is 7 to 14 s; at 0.3 the divisor is 0.5, so 14 to 28 s.
            m_nextWhisper = Time.time + UnityEngine.Random.Range(7f, 14f) / Mathf.Max(0.5f, m_level);
            if (m_whisper == null)
            {
                m_whisper = Source("cb_grave_whisper", false);
                // Only partly positional, so whispers stay audible and vaguely placed.
                m_whisper.spatialBlend = 0.6f;
                m_whisper.maxDistance = 40f;
            }

            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : p.transform;
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-150f, 150f), 0f) * cam.forward;
            dir.y = 0f;
            m_whisper.transform.position = p.transform.position + dir.normalized * 2.5f + Vector3.up * 1.6f;
            m_whisper.pitch = UnityEngine.Random.Range(0.85f, 1.1f);
            // A random syllable clip at a random pitch, 0.7 to 1 volume with the level.
            m_whisper.PlayOneShot(s_whispers[UnityEngine.Random.Range(0, s_whispers.Length)], Mathf.Lerp(0.7f, 1f, m_level));
            GhostSounds();
            // Sixty percent of the time a ghost moan follows, 4 m further out the same way.
            if (UnityEngine.Random.value < 0.6f)
            {
                Sound(s_moan, m_whisper.transform.position + dir.normalized * 4f);
            }
        }

        if (Time.time > m_nextStep)
        {
            // Footsteps every 12 to 22 s, two or three at a time, since the upper bound of the
            // integer range is excluded.
            m_nextStep = Time.time + UnityEngine.Random.Range(12f, 22f);
            StartCoroutine(Steps(p, UnityEngine.Random.Range(2, 4)));
        }
    }

    /// <summary>
    /// A coroutine on this component: each step reads the current level for its volume, steps are
    /// 0.55 s apart, and it stops early if the player is gone.
    /// </summary>
    private System.Collections.IEnumerator Steps(Player p, int n)
    {
        for (int i = 0; i < n && p != null; i++)
        {
            PlayAround(p, s_stepClip, 0.7f * m_level, true);
            yield return new WaitForSeconds(0.55f);
        }
    }

    // Mist rising from the ground around the grave.
    private void Mist()
    {
        // With no grave or no level the mist stops emitting, but the system is kept for later.
        if (m_grave == null || m_level <= 0.001f)
        {
            if (m_mist != null && m_mist.isEmitting)
            {
                m_mist.Stop();
            }

            return;
        }

        if (m_mist == null)
        {
            GameObject g = new GameObject("cb_grave_mist");
            // Built inactive so the settings below apply before play-on-awake starts it when it is
            // switched on.
            g.SetActive(false);
            m_mist = g.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = m_mist.main;
            main.loop = true;
            main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 4.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.45f, 1f, 0.7f, 0.12f), new Color(0.6f, 0.9f, 0.85f, 0.07f));
            main.maxParticles = 80;
            // Keeps simulating when off screen, so the mist is already there when you look back.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            ParticleSystem.ShapeModule sh = m_mist.shape;
            sh.shapeType = ParticleSystemShapeType.Circle;
            sh.radius = 5f;
            // Turns the emitting circle to lie flat, so mist rises from a 5 m disc around the
            // grave.
            sh.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule col = m_mist.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            // Each puff fades in over the first 30% of its life and out by the end.
            grad.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            ParticleSystemRenderer pr = g.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = MythicLights.GlowTex(), name = "cb_grave_mist" };
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            g.SetActive(true);
        }

        m_mist.transform.position = m_grave.transform.position + Vector3.up * 0.3f;
        ParticleSystem.EmissionModule em = m_mist.emission;
        // None at a level of 0.25 or lower, 14 a second at full; at 0.625 it is 7.
        em.rateOverTime = 14f * Mathf.InverseLerp(0.25f, 1f, m_level);
        if (!m_mist.isEmitting)
        {
            m_mist.Play();
        }
    }

    // Your own lights flicker, then fail; at its worst, fires around you go
    // dark too. All of it comes back once the haunting lets up.
    private void Lights(Player p)
    {
        // Below 0.2 everything dimmed or put out goes back.
        if (m_level < 0.2f)
        {
            RestoreLights();
            return;
        }

        // From 0.2 to 0.4 your lights flicker; from 0.4 up they go dark and nearby fires are
        // doused.
        bool dark = m_level >= 0.4f;
        foreach (Light l in p.GetComponentsInChildren<Light>())
        {
            if (l == null)
            {
                continue;
            }

            // The first sight of a light records its own intensity, so flicker always scales from
            // that and not from an already dimmed value.
            if (!m_lights.ContainsKey(l))
            {
                m_lights[l] = l.intensity;
            }

            // Noise per light, offset by instance ID, so lights flicker separately. Below 0.35 a
            // light drops to 10%; otherwise 0.5 + 0.4n, so n = 0.6 gives 74%.
            float n = Mathf.PerlinNoise(Time.time * 7f, l.GetInstanceID() * 0.1f);
            l.intensity = dark ? 0f : m_lights[l] * (n < 0.35f ? 0.1f : 0.5f + 0.4f * n);
        }

        if (!dark)
        {
            return;
        }

        // Your own lights were zeroed above, so only flame renderers and particles are put out
        // here.
        Douse(p.gameObject, true);
        if (Time.time > m_nextFireScan)
        {
            m_nextFireScan = Time.time + 1f;
            // The list is rebuilt each second from fireplaces within 20 m.
            m_fires.Clear();
            foreach (Fireplace f in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                if (f != null && Vector3.Distance(f.transform.position, p.transform.position) < 20f)
                {
                    m_fires.Add(f);
                }
            }
        }

        // Doused every frame, which also catches flames turned back on since the last frame.
        foreach (Fireplace f in m_fires)
        {
            if (f != null)
            {
                Douse(f.gameObject, false);
            }
        }
    }

    /// <summary>
    /// Takes the idle sound and alerted effects from the "Ghost" prefab's AI as the moan and
    /// shriek, and logs which were found.
    /// </summary>
    private static void GhostSounds()
    {
        if (s_soundsLooked)
        {
            return;
        }

        s_soundsLooked = true;
        GameObject ghost = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Ghost") : null;
        BaseAI ai = ghost != null ? ghost.GetComponent<BaseAI>() : null;
        if (ai != null)
        {
            s_moan = ai.m_idleSound;
            s_shriek = ai.m_alertedEffects;
        }

        Plugin.Log.LogInfo("graves: ghost sounds " + (s_moan != null && s_moan.HasEffects() ? "moan" : "no moan") + ", " + (s_shriek != null && s_shriek.HasEffects() ? "shriek" : "no shriek"));
    }

    /// <summary>
    /// Exceptions from creating the effect are swallowed, so a failed sound never stops the frame.
    /// </summary>
    private static void Sound(EffectList fx, Vector3 at)
    {
        if (fx == null || !fx.HasEffects())
        {
            return;
        }

        try
        {
            fx.Create(at, Quaternion.identity);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stays set after the birds have flown; only ClearBirds resets it.
    /// </summary>
    private TombStone m_birdGrave;         // the grave the current flock belongs to
    /// <summary>
    /// True once the current flock has taken off; set false for each new flock.
    /// </summary>
    private bool m_scattered;
    /// <summary>
    /// Each bird's root, the animator now driving it, and the direction it will fly off.
    /// </summary>
    private readonly List<(GameObject body, Animator anim, Vector3 dir)> m_birds = new List<(GameObject, Animator, Vector3)>();

    // Each bird's flying and landed models.
    private readonly Dictionary<GameObject, (GameObject flying, GameObject landed)> m_birdModels
        = new Dictionary<GameObject, (GameObject, GameObject)>();
    private static GameObject s_birdPf;         // the prefab, found once
    private static bool s_birdLooked;
    private TombStone m_birdTarget;     // the haunted grave they're drawn to
    private float m_nextBirdScan;

    /// <summary>
    /// Picks the bird prefab once and caches it, null included. Exact names "crow" or "raven" score
    /// 3, names containing either score 2, or 1 if they also contain "ash"; everything else scores
    /// 0 and is never picked. Only a strictly higher score replaces, so the first of equal scores
    /// wins.
    /// </summary>
    private static GameObject BirdPrefab()
    {
        if (s_birdLooked)
        {
            return s_birdPf;
        }

        s_birdLooked = true;
        List<string> all = new List<string>();
        int best = 0;
        foreach (GameObject g in ZNetScene.instance.m_prefabs)
        {
            if (g == null || g.GetComponent<RandomFlyingBird>() == null)
            {
                continue;
            }

            all.Add(g.name);
            string n = g.name.ToLowerInvariant();
            int score = n == "crow" || n == "raven" ? 3 : (n.Contains("crow") || n.Contains("raven")) ? (n.Contains("ash") ? 1 : 2) : 0;
            if (score > best)
            {
                best = score;
                s_birdPf = g;
            }
        }

        Plugin.Log.LogInfo($"graves: grave birds '{(s_birdPf != null ? s_birdPf.name : "none found")}' (birds in the game: {string.Join(", ", all)})");
        return s_birdPf;
    }

    /// <summary>
    /// Destroys every bird and forgets the flock's grave; the grave the birds are drawn to is left
    /// as it is.
    /// </summary>
    private void ClearBirds()
    {
        foreach ((GameObject body, Animator anim, Vector3 dir) in m_birds)
        {
            if (body != null)
            {
                Destroy(body);
            }
        }

        m_birds.Clear();
        m_birdModels.Clear();
        m_birdGrave = null;
    }

    // Frost creeping over the edges of your sight as you close on a haunted
    // grave.
    private void Frost(float dist)
    {
        // Ramps in from Far to Mid. With a level of 0.5, ten seconds of lingering and 18.5 m: (0.3
        // + 0.2) × InverseLerp(25, 12, 18.5) = 0.5 × 0.5 = 0.25, drawn at alpha 0.2.
        float target = m_grave == null ? 0f : Mathf.Clamp01(m_level * 0.6f + m_linger / 50f) * Mathf.InverseLerp(Far, Mid, dist);
        // Nothing is built until frost is needed; once built it stays, and its alpha returns to
        // zero instead.
        if (m_frost == null && target <= 0.01f)
        {
            return;
        }

        if (m_frost == null)
        {
            GameObject onto = new GameObject("cb_grave_frost");
            Canvas c = onto.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorted just under the vignette, whose order is −10.
            c.sortingOrder = -11;

            GameObject rim = new GameObject("frost");
            rim.transform.SetParent(onto.transform, false);
            m_frost = rim.AddComponent<RawImage>();
            RectTransform rt = m_frost.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Stretched across the whole screen.
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            // Ice creeping in from the edges.
            const int RES = 512;
            Texture2D tex = new Texture2D(RES, RES, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < RES; y++)
            {
                for (int x = 0; x < RES; x++)
                {
                    // Distance to the nearest border in units of 14% of the texture, about 72
                    // pixels, so edge is 1 about 72 pixels in.
                    float edge = Mathf.Min(Mathf.Min(x, RES - 1 - x), Mathf.Min(y, RES - 1 - y)) / (RES * 0.14f);

                    // A jagged, branching edge rather than a clean ring.
                    float rough = Mathf.PerlinNoise(x * 0.45f, y * 0.45f) * 0.55f + Mathf.PerlinNoise(x * 1.3f + 7f, y * 1.3f + 3f) * 0.45f;
                    // The noise moves the frost line by up to ±0.15, giving a jagged edge.
                    float frost = 1f - Mathf.Clamp01(edge - (rough - 0.5f) * 0.6f);
                    // Cubing sharpens the fall-off; the rough term varies thickness, and the
                    // colour's alpha peaks at 0.6.
                    float a = Mathf.Clamp01(frost * frost * frost) * (0.45f + rough * 0.55f);
                    tex.SetPixel(x, y, new Color(0.88f, 0.95f, 1f, a * 0.6f));
                }
            }

            tex.Apply();
            m_frost.texture = tex;
            // Does not catch clicks, so the UI beneath keeps working.
            m_frost.raycastTarget = false;
        }

        // Full strength is 0.8 alpha.
        m_frost.color = new Color(1f, 1f, 1f, target * 0.8f);
    }

    // Puts out the flames and glow of whatever it's given, remembering what
    // it turned off so it can be put back.
    private void Douse(GameObject g, bool ignoreLights)
    {
        // Its lights go out with the flame.
        if (!ignoreLights)
        {
            // Lights are zeroed, with their first-seen intensity recorded so RestoreLights can put
            // it back.
            foreach (Light l in g.GetComponentsInChildren<Light>())
            {
                if (l == null)
                {
                    continue;
                }

                if (!m_lights.ContainsKey(l))
                {
                    m_lights[l] = l.intensity;
                }

                l.intensity = 0f;
            }
        }

        foreach (ParticleSystem fx in g.GetComponentsInChildren<ParticleSystem>())
        {
            if (fx == null)
            {
                continue;
            }

            // Particle systems count as fire only by name; hiding the renderer hides them, and
            // disabled ones are remembered.
            string n = fx.name.ToLowerInvariant();
            if (!n.Contains("fire") && !n.Contains("flame") && !n.Contains("smoke") && !n.Contains("spark") && !n.Contains("ember") && !n.Contains("torch"))
            {
                continue;
            }

            ParticleSystemRenderer pr = fx.GetComponent<ParticleSystemRenderer>();
            if (pr != null && pr.enabled)
            {
                pr.enabled = false;
                m_flames.Add(pr);
            }
        }

        foreach (Renderer r in g.GetComponentsInChildren<Renderer>())
        {
            // Renderers already off are skipped, so something turned off elsewhere is never
            // recorded and later turned on.
            if (r == null || r is ParticleSystemRenderer || !r.enabled)
            {
                continue;
            }

            string n = r.name.ToLowerInvariant();
            // Flame meshes are also found by name.
            if (n.Contains("flare") || n.Contains("fire") || n.Contains("flame") || n.Contains("glow"))
            {
                r.enabled = false;
                m_flames.Add(r);
            }
        }
    }

    /// <summary>
    /// Puts back every recorded intensity and turns every recorded renderer on, skipping destroyed
    /// objects, then empties the records. It runs every frame below a level of 0.2 and does little
    /// once they are empty.
    /// </summary>
    private void RestoreLights()
    {
        foreach (KeyValuePair<Light, float> kv in m_lights)
        {
            if (kv.Key != null)
            {
                kv.Key.intensity = kv.Value;
            }
        }

        m_lights.Clear();
        foreach (Renderer r in m_flames)
        {
            if (r != null)
            {
                r.enabled = true;
            }
        }

        m_flames.Clear();
        m_fires.Clear();
    }

    /// <summary>
    /// Removes everything this component created and gives back what it dimmed.
    /// </summary>
    private void OnDestroy()
    {
        if (m_glimpse != null)
        {
            Destroy(m_glimpse);
        }

        if (m_shadow != null)
        {
            Destroy(m_shadow);
        }

        ClearBirds();
        Mute(false);
        if (m_frost != null)
        {
            // Destroying the canvas object takes the image with it.
            Destroy(m_frost.canvas.gameObject);
        }

        if (m_breath != null)
        {
            Destroy(m_breath.gameObject);
        }

        if (m_mist != null)
        {
            Destroy(m_mist.gameObject);
        }

        if (m_vignette != null)
        {
            Destroy(m_vignette.canvas.gameObject);
        }

        RestoreLights();
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    /// <summary>
    /// Birds perch on a haunted grave, watch you come, and scatter when you
    /// get close.
    /// </summary>
    private void Birds(Player p, float hauntDist)
    {
        // Every couple of seconds, the nearest haunted grave within 75 m.
        if (Time.time > m_nextBirdScan)
        {
            // Every two seconds, the nearest haunting grave within 75 m.
            m_nextBirdScan = Time.time + 2f;
            TombStone target = null;
            float best = 75f;
            foreach (TombStone t in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
            {
                if (t == null)
                {
                    continue;
                }

                float d = Vector3.Distance(t.transform.position, p.transform.position);
                if (d < best && Haunts(t, p))
                {
                    best = d;
                    target = t;
                }
            }

            // Take the new grave, or keep the flock's own until it is far behind.
            if (target != null || m_birdGrave == null || Vector3.Distance(m_birdGrave.transform.position, p.transform.position) > 95f)
            {
                // With nothing found and the flock's grave still within 95 m, the target is left
                // as it was.
                m_birdTarget = target;
            }
        }

        // Nothing to haunt and the flock far off: let it go.
        if (m_birdTarget == null && (m_birdGrave == null || Vector3.Distance(m_birdGrave.transform.position, p.transform.position) > 95f))
        {
            // With no target and the flock gone or more than 95 m off, the flock is cleared.
            ClearBirds();
        }

        // Without a target the birds stay with the flock's own grave.
        TombStone grave = m_birdTarget ?? m_birdGrave;
        if (grave == null)
        {
            return;
        }

        float playerDist = Vector3.Distance(grave.transform.position, p.transform.position);

        // A new flock, set down while you're still some way off.
        if (m_birdGrave != grave && playerDist > 20f)
        {
            // A new flock is placed only while you are more than 20 m from the grave, so birds
            // never appear as you watch.
            ClearBirds();
            GameObject pf = BirdPrefab();
            if (pf == null)
            {
                // Without a bird prefab nothing is placed; BirdPrefab is cached, so retrying each
                // frame costs little.
                return;
            }

            m_birdGrave = grave;
            m_scattered = false;
            // Three to five birds.
            int n = UnityEngine.Random.Range(3, 6);
            for (int i = 0; i < n; i++)
            {
                // Instantiate inactive, so nothing on the prefab wakes up first.
                bool was = pf.activeSelf;
                pf.SetActive(false);

                GameObject body;
                try
                {
                    body = UnityEngine.Object.Instantiate(pf);
                }
                finally
                {
                    // The prefab's own active state comes back even if Instantiate throws.
                    pf.SetActive(was);
                }

                RandomFlyingBird flyer = body.GetComponent<RandomFlyingBird>();
                // Both models are read before stripping, and are null for a single-model bird.
                GameObject flying = flyer != null && !flyer.m_singleModel ? flyer.m_flyingModel : null;
                GameObject landed = flyer != null && !flyer.m_singleModel ? flyer.m_landedModel : null;

                // Keep only what draws it: animators, renderers and meshes.
                for (int k = 0; k < 3; k++)
                {
                    // Three passes, so a component still needed by another can go once that one
                    // has; failures are swallowed.
                    foreach (Component c in body.GetComponentsInChildren<Component>(true))
                    {
                        if (c == null || c is Transform || c is Animator ||  c is Renderer || c is MeshFilter || c is LODGroup)
                        {
                            continue;
                        }

                        try
                        {
                            UnityEngine.Object.DestroyImmediate(c);
                        }
                        catch
                        {
                        }
                    }
                }

                // One on the stone, the rest in a ring on the ground around it.
                Vector3 at = grave.transform.position + (i == 0 ? Vector3.up * 1.1f : Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward * UnityEngine.Random.Range(1f, 2.2f));
                // Bird 0 perches 1.1 m up on the stone; the rest sit evenly round a ring 1 to 2.2
                // m out, at 90 degree steps for four birds, dropped to the ground.
                if (i > 0 && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground))
                {
                    at.y = ground;
                }

                body.transform.position = at;
                if (pf.name.ToLowerInvariant().Contains("ash"))
                {
                    // Prefabs whose name contains "ash" are shown at 45% of their scale.
                    body.transform.localScale = pf.transform.localScale * 0.45f;
                }

                // Show them landed.
                if (landed != null)
                {
                    landed.SetActive(true);
                }

                if (flying != null)
                {
                    flying.SetActive(false);
                }

                body.SetActive(true);

                // The animator comes from the landed model when there is one, otherwise from the
                // body.
                Animator anim = (landed != null ? landed : body).GetComponentInChildren<Animator>(true);
                if (anim != null)
                {
                    anim.SetBool("flying", false);

                    // Keep animating even when off screen.
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }

                m_birdModels[body] = (flying, landed);

                // The way it will fly off, later.
                Vector3 dir = (Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward + Vector3.up * 0.8f).normalized;

                // The fly-off heading is random with an upward part of 0.8 before normalising, so
                // they climb at about 39 degrees.
                m_birds.Add((body, anim, dir));
            }
        }

        // Also returns once every bird has flown off; the flock's grave stays set, so the same
        // grave gets no new flock until it is cleared.
        if (m_birds.Count == 0)
        {
            return;
        }

        // They turn to watch you, and take off once you come within 9 m.
        if (!m_scattered)
        {
            foreach ((GameObject body, Animator anim, Vector3 dir) in m_birds)
            {
                if (body != null)
                {
                    Vector3 flat = p.transform.position - body.transform.position;
                    flat.y = 0f;
                    if (flat.sqrMagnitude > 0.01f)
                    {
                        // They turn smoothly to face you at a rate of three times the frame time.
                        body.transform.rotation = Quaternion.Slerp(body.transform.rotation, Quaternion.LookRotation(flat), Time.deltaTime * 3f);
                    }
                }
            }

            // Within 9 m the whole flock takes off, once.
            if (playerDist < 9f)
            {
                m_scattered = true;
                for (int i = 0; i < m_birds.Count; i++)
                {
                    (GameObject body, Animator anim, Vector3 dir) b = m_birds[i];
                    if (b.body == null)
                    {
                        continue;
                    }

                    Animator anim = b.anim;

                    // Swap to the flying model and its animator.
                    if (m_birdModels.TryGetValue(b.body, out (GameObject flying, GameObject landed) models) && models.flying != null)
                    {
                        models.flying.SetActive(true);
                        if (models.landed != null)
                        {
                            models.landed.SetActive(false);
                        }

                        anim = models.flying.GetComponentInChildren<Animator>(true);
                        // The flying model's animator is stored back, so later frames drive the
                        // model now showing.
                        m_birds[i] = (b.body, anim, b.dir);
                    }

                    if (anim != null)
                    {
                        anim.SetBool("flying", true);
                        anim.SetBool("flapping", true);
                    }
                }

                // A moan at the grave as they go.
                Sound(s_moan, m_birdGrave.transform.position);
                Plugin.Log.LogInfo("graves: the birds scatter");
            }
        }
        else
        {
            // Flying off, and gone once they're far enough away.
            for (int i = m_birds.Count - 1; i >= 0; i--)
            {
                (GameObject body, Animator anim, Vector3 dir) b = m_birds[i];
                if (b.body == null)
                {
                    // Walking backwards lets RemoveAt drop entries without skipping the next one.
                    m_birds.RemoveAt(i);
                    continue;
                }

                // They fly at 9 m/s and are removed more than 60 m from you.
                b.body.transform.position += b.dir * 9f * Time.deltaTime;
                b.body.transform.rotation = Quaternion.LookRotation(b.dir);
                if (Vector3.Distance(b.body.transform.position, p.transform.position) > 60f)
                {
                    Destroy(b.body);
                    m_birds.RemoveAt(i);
                }
            }
        }
    }

    private void Breath(Player p)
    {
        // No breath below a level of 0.2.
        if (m_level < 0.2f)
        {
            return;
        }

        if (m_breath == null)
        {
            GameObject g = new GameObject("cb_grave_breath");
            // Built inactive so its settings are in place before it runs; it emits only through
            // Emit below.
            g.SetActive(false);
            m_breath = g.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = m_breath.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
            main.startColor = new Color(0.9f, 0.95f, 1f, 0.35f);
            main.maxParticles = 40;
            ParticleSystem.EmissionModule em = m_breath.emission;
            em.rateOverTime = 0f;
            ParticleSystem.ShapeModule sh = m_breath.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 12f;
            sh.radius = 0.02f;
            ParticleSystem.SizeOverLifetimeModule sz = m_breath.sizeOverLifetime;
            sz.enabled = true;
            // Each puff grows from 0.6 to 2.5 times its start size as it drifts.
            sz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 2.5f)));
            ParticleSystem.ColorOverLifetimeModule col = m_breath.colorOverLifetime;
            col.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
            new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            g.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = MythicLights.GlowTex(), name = "cb_grave_breath" };
            g.SetActive(true);
        }

        if (Time.time < m_nextBreath)
        {
            return;
        }

        // A puff every 2.6 to 3.6 s of 8 to 12 particles, the integer range excluding 13.
        m_nextBreath = Time.time + UnityEngine.Random.Range(2.6f, 3.6f);
        Transform head = p.m_eye != null ? p.m_eye : p.transform;
        // Just in front of and below the eye, angled slightly downward.
        m_breath.transform.position = head.position + p.transform.forward * 0.25f - Vector3.up * 0.1f;
        m_breath.transform.rotation = Quaternion.LookRotation(p.transform.forward + Vector3.down * 0.2f);
        m_breath.Emit(UnityEngine.Random.Range(8, 13));
    }

    /// <summary>
    /// Within Near and after 20 s of lingering, a random line from Whispered every 10 to 16 s in
    /// the top-left message area.
    /// </summary>
    private void Words(Player p, float dist)
    {
        if (dist > Near || m_linger < 20f || Time.time < m_nextWord)
        {
            return;
        }

        m_nextWord = Time.time + UnityEngine.Random.Range(10f, 16f);
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, $"<color=#8fe3d0aa><i>{Whispered[UnityEngine.Random.Range(0, Whispered.Length)]}</i></color>", 0, null);
        }
    }

    private void Vignette(float dist)
    {
        // The level, but only within Near after more than 20 s of lingering; otherwise zero.
        float k = dist <= Near && m_linger > 20f ? m_level : 0f;
        if (m_vignette == null && k <= 0.01f)
        {
            return;
        }

        if (m_vignette == null)
        {
            GameObject host = new GameObject("cb_grave_vignette");
            Canvas c = host.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above the frost, at order −10.
            c.sortingOrder = -10;

            GameObject edge = new GameObject("edge");
            edge.transform.SetParent(host.transform, false);
            m_vignette = edge.AddComponent<RawImage>();
            RectTransform rt = m_vignette.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            const int RES = 128;
            Texture2D tex = new Texture2D(RES, RES, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < RES; y++)
            {
                for (int x = 0; x < RES; x++)
                {
                    float fx = (x + 0.5f) / RES * 2f - 1f;
                    float fy = (y + 0.5f) / RES * 2f - 1f;
                    float r = Mathf.Sqrt((fx * fx) + (fy * fy));
                    // Alpha rises smoothly from radius 0.55 to 1.35; the corners, at about 1.41,
                    // are fully dark. At r = 0.95 the blend is halfway, giving alpha 0.5.
                    tex.SetPixel(x, y, new Color(0.02f, 0.05f, 0.06f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 1.35f, r))));
                }
            }

            tex.Apply();
            m_vignette.texture = tex;
            m_vignette.raycastTarget = false;
        }

        // A heartbeat every 1.3 seconds, the dark edge pulsing with it.
        if (k > 0.01f && Time.time > m_nextBeat)
        {
            // A beat every 1.3 s, on the shared one-shot source.
            m_nextBeat = Time.time + 1.3f;
            Clips();
            if (m_oneShot == null)
            {
                m_oneShot = Source("cb_grave_oneshot", false);
            }

            // Played at your head, 1.6 m above the player's position.
            m_oneShot.transform.position = transform.position + Vector3.up * 1.6f;
            m_oneShot.PlayOneShot(s_beatClip, 0.8f * k);
        }

        // pulse runs from 0 just after a beat to 1 at the next. The sine peaks halfway, so alpha
        // swings between 0.55k at a beat and 0.75k between beats; with k at zero it stays at zero.
        float pulse = 1f - Mathf.Clamp01((m_nextBeat - Time.time) / 1.3f);
        m_vignette.color = new Color(1f, 1f, 1f, k * (0.55f + 0.2f * Mathf.Sin(pulse * Mathf.PI)));
    }
}
