/*
 * Runs ambient light wisps around the local player. Tick, given the palette and night flag, eases
 * a shared night factor, tops the wisp count up toward a target, rescans nearby points of interest
 * every 2 s, now and then starts a guide, and then hands over to Step. Step runs Think on each
 * wisp to pick its goal, mood and target, bonds a wisp whose trust reached 20, moves and
 * ground-clamps it, fades and destroys it once gone, renders its mood through Show and shares out
 * the point lights. A bonded wisp follows the soul item WispSoul reports in the player's Wisp
 * slot, and Release and Free send it away.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Selnovia
{
    // Mythic realm wisps: wisps that roam near the player at night, react to the player, the fire,
    // companions, animals, shrines, graves, rain and storms with moods, and may bond with the
    // player to follow them as a light.
    //
    // Up to 14 wisps near the player (fewer when Mythic strength is lowered), at most 3 of them
    // cast lights, one shared texture. Turning the behaviour off (MythicWispBehaviour) removes all of it.
    public static class MythicWisps
    {
        /// <summary>
        /// Per-wisp state: the scene objects it renders with, its motion and decision state, its
        /// bond or guide role, and bookkeeping that only the debug log and labels read.
        /// </summary>
        private class Wisp
        {
            public GameObject Go;
            public Transform T;
            public MeshRenderer Body;
            public TrailRenderer Trail;
            public Light Light;
            /// <summary>
            /// Each wisp has its own property block, so every body can share one material and still
            /// get its own tint in Show.
            /// </summary>
            public MaterialPropertyBlock Mpb = new MaterialPropertyBlock();

            public Vector3 Vel;
            public Vector3 Home;
            public Vector3 Target;
            public Transform Focus;
            /// <summary>
            /// Kind of the current point of interest, one of the Scan kinds or "player"; Step uses
            /// it to pick the orbit radius and height around the focus.
            /// </summary>
            public string FocusKind = "";
            public Goal Goal;
            public Mood Mood;
            public float Born;
            /// <summary>
            /// Time before which Think skips its periodic decision; the bonded branch, the dawn and
            /// age exits and the flee check still run every frame.
            /// </summary>
            public float Next;
            /// <summary>
            /// Time when the current mood expires; play, the guide's celebration and a freed wisp's
            /// fade all key off it, and Think falls back to Calm once it has passed.
            /// </summary>
            public float MoodUntil;
            /// <summary>
            /// Fade level from 0 to 1; it starts at 0 so a new wisp fades in, and Show scales the
            /// body colour, trail and light by it.
            /// </summary>
            public float Alpha;
            public float Size = 1f;
            public float Seed;
            /// <summary>
            /// Orbit radius used only while the focus is the player; every other focus kind gets a
            /// fixed radius in Step.
            /// </summary>
            public float Orbit = 2f;
            /// <summary>
            /// Seconds of calm closeness gathered by Think; at 20 Step tries to bond the wisp, and
            /// each flee takes 3 away.
            /// </summary>
            public float Trust;
            public Color Col;
            public Wisp Partner;
            public bool Bonded;
            public bool Guide;
            /// <summary>
            /// Set once the soul is released; Think then leaves the wisp alone and Step fades it
            /// out when its mood runs out.
            /// </summary>
            public bool Freed;
            public Vector3 GuideTo;
            public float GuideStart;
            public int Id;
            public string Why = "spawned";
            /// <summary>
            /// The -1 casts lie outside both enums, so the first Changes call always sees a change
            /// and logs the starting goal and mood.
            /// </summary>
            public Goal LastGoal = (Goal)(-1);
            public Mood LastMood = (Mood)(-1);
            public string LastFocus = "";
            /// <summary>
            /// Number of whole 5-point trust steps already logged, so the trust line is written
            /// once per step rather than every frame.
            /// </summary>
            public int TrustLogged;
            public TextMesh Label;
            /// <summary>
            /// The last three points this wisp focused on; Think skips them so it moves on instead
            /// of circling the same thing.
            /// </summary>
            public List<Transform> Seen = new List<Transform>();
            // Mist clearing: a visual ring (vanilla field prefab), applied locally, no sync
            public GameObject Demist;
        }
        /// <summary>
        /// Leave is a one-way exit for free wisps: Think returns at once for them and Step fades
        /// them out and destroys them at zero alpha.
        /// </summary>
        private enum Goal { Wander, Investigate, Flee, Play, Rest, Guide, Follow, Leave }
        public enum Mood { Calm, Curious, Playful, Shy, Startled, Resting, Sleepy, Warmed, Fond, Sad, Excited }

        /// <summary>
        /// All live wisps, bonded ones included; Step walks it backwards so entries can be removed
        /// inside the loop.
        /// </summary>
        private static readonly List<Wisp> s_wisps = new List<Wisp>();
        private static int s_nextId = 1;
        /// <summary>
        /// The first guide attempt can't come before 120 s of game time; Tick reschedules the timer
        /// after each attempt.
        /// </summary>
        private static float s_nextGuide = 120f;
        private static float s_nextSummary;
        internal static bool s_labels;
        /// <summary>
        /// -1 means no reading yet, so the first tick only records a baseline and is not counted as
        /// damage.
        /// </summary>
        private static float s_lastHp = -1f;
        /// <summary>
        /// -99 keeps the hurt and pet windows, which last at most 3 s, closed when the game starts.
        /// </summary>
        private static float s_hurtAt = -99f;
        private static float s_petAt = -99f;
        private static float s_flareUntil;
        private static Material s_bodyMat, s_trailMat;
        private static Mesh s_quad;
        /// <summary>
        /// Time of the next Scan; scanning every 2 s keeps the FindObjectsByType calls out of most
        /// frames.
        /// </summary>
        private static float s_nextScan;
        private static readonly List<Poi> s_pois = new List<Poi>();
        /// <summary>
        /// Smoothed 0..1 night factor shared by Think, Step and Status; dawn and dusk are the
        /// in-between spans while it chases the real night flag.
        /// </summary>
        private static float s_night01;
        private static bool s_dawn, s_dusk;

        internal static bool HasBonded
        {
            // A bonded entry whose GameObject was destroyed doesn't count, and nothing counts
            // while the feature is off.
            get { return On && s_wisps.Exists(w => w.Bonded && w.Go != null); }
        }

        /// <summary>
        /// Starts a 1.5 s flare: Step triples the bonded light's intensity and widens its range by
        /// half, Show scales the bonded body 2.5 times, and each bonded wisp turns Excited for 2 s.
        /// </summary>
        internal static void Flare()
        {
            s_flareUntil = Time.time + 1.5f;
            foreach (var w in s_wisps)
            {
                if (!w.Bonded) continue;
                SetMood(w, Mood.Excited, 2f);
                Log(w, "flared to save you");
            }
        }

        /// <summary>
        /// A point of interest rebuilt by Scan every 2 s; Think scores the ones with positive pull
        /// and checks fire and enemy distance through Near.
        /// </summary>
        private class Poi
        {
            public Transform T;
            public string Kind;
            public float Pull;   // attraction weight: players/fire high, enemies negative
        }

        /// <summary>
        /// Switches the bonded wisp's mist clearing on or off. The child object is made on the
        /// first enabling and kept afterwards, so later calls only toggle it and adjust the radius.
        /// </summary>
        private static void Demist(Wisp w, bool on, bool lantern)
        {
            if (!on)
            {
                if (w.Demist != null && w.Demist.activeSelf) w.Demist.SetActive(false);
                return;
            }
            if (w.Demist == null)
            {
                // Our own clearing area next to the wisp, force field settings
                // copied from the vanilla Wisplight field
                var go = new GameObject("CB_WispDemist");
                go.transform.SetParent(w.T, false);
                var field = go.AddComponent<ParticleSystemForceField>();
                ParticleSystemForceField src = null;
                // Any failure while finding the Demister item, its status effect or its ball
                // prefab leaves src null, so the plain field below is used instead.
                try
                {
                    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Demister") : null;
                    var demister = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect as SE_Demister : null;
                    src = demister != null && demister.m_ballPrefab != null ? demister.m_ballPrefab.GetComponentInChildren<ParticleSystemForceField>(true) : null;
                }
                catch { }
                if (src != null)
                {
                    // endRange is not copied from the source field; it is set from the lantern
                    // state at the end of every call.
                    field.shape = src.shape;
                    field.startRange = src.startRange;
                    field.length = src.length;
                    field.directionX = src.directionX;
                    field.directionY = src.directionY;
                    field.directionZ = src.directionZ;
                    field.gravity = src.gravity;
                    field.gravityFocus = src.gravityFocus;
                    field.rotationSpeed = src.rotationSpeed;
                    field.rotationAttraction = src.rotationAttraction;
                    field.rotationRandomness = src.rotationRandomness;
                    field.drag = src.drag;
                    field.multiplyDragByParticleSize = src.multiplyDragByParticleSize;
                    field.multiplyDragByParticleVelocity = src.multiplyDragByParticleVelocity;
                    Log(w, "mist clearing copied from the Wisplight (its range " + src.endRange.ToString("0.0") + " m)");
                }
                else
                {
                    // Fallback: a sphere with negative gravity, with the radius still set below.
                    field.shape = ParticleSystemForceFieldShape.Sphere;
                    field.gravity = -1f;
                    Log(w, "mist clearing: Wisplight field not found, using a plain one");
                }
                go.AddComponent<Demister>();
                w.Demist = go;
            }
            if (!w.Demist.activeSelf)
            {
                w.Demist.SetActive(true);
                Log(w, "clearing mist");
            }
            var f = w.Demist.GetComponent<ParticleSystemForceField>();
            // Example: with the Lantern perk the clearing reaches 7 m, without it 4.5 m; the
            // tolerance check keeps the field from being rewritten every frame.
            float range = lantern ? 7f : 4.5f;
            if (Mathf.Abs(f.endRange - range) > 0.01f) f.endRange = range;
        }

        // ---------------------------------------------------------------- Debug log
        private static bool Dbg { get { return Plugin.LogWisps != null && Plugin.LogWisps.Value; } }

        /// <summary>
        /// Both overloads write nothing unless the LogWisps option exists and is on.
        /// </summary>
        private static void Log(string msg)
        {
            if (Dbg) Plugin.Log.LogInfo("wisp debug: " + msg);
        }

        private static void Log(Wisp w, string msg)
        {
            if (!Dbg) return;
            // Tags the line with the wisp id and its strongest role, bonded before guide before
            // freed.
            Plugin.Log.LogInfo("wisp debug: #" + w.Id + (w.Bonded ? " (bonded)" : w.Guide ? " (guide)" : w.Freed ? " (freed)" : "") + " " + msg);
        }

        /// <summary>
        /// Wisps run only while the Mythic realm is on, the MythicLights option is on or absent,
        /// and the behaviour option is on or absent.
        /// </summary>
        public static bool On { get { return MythicRealm.On && (Plugin.MythicLights == null || Plugin.MythicLights.Value) && Enabled; } }
        public static bool Enabled { get { return Plugin.MythicWispBehaviour == null || Plugin.MythicWispBehaviour.Value; } }

        internal static void OnPetted()
        {
            // Only a timestamp is stored; Think turns it into a Fond mood for the bonded wisp
            // during the next 3 s.
            s_petAt = Time.time;
            // Mood reactions happen in the tick for the freshest stance (crouch state)
        }

        // ---------------------------------------------------------------- Tick

        internal static void Tick(MythicRealm.Palette pal, bool night)
        {
            // MoveTowards at deltaTime / 20 per call means a full swing from 0 to 1 takes 20 s.
            s_night01 = Mathf.MoveTowards(s_night01, night ? 1f : 0f, Time.deltaTime / 20f);  // follows the night over ~20 s
            float night01 = s_night01;
            // Dawn lasts while the flag says day and the factor is still above 0.02, dusk while it
            // says night and the factor is below 0.98. Example: at nightfall the factor is 0, so
            // dusk holds for about 19.6 s.
            s_dawn = !night && night01 > 0.02f;
            s_dusk = night && night01 < 0.98f;
            Player p = Player.m_localPlayer;
            // With the feature off, no player, no palette or a dead player, every unbonded wisp is
            // sent away, and with no player the bonded one too; Step still runs so they fade out
            // instead of vanishing.
            if (!On || p == null || pal == null || p.IsDead())
            {
                foreach (var w in s_wisps) if (!w.Bonded || p == null) w.Goal = Goal.Leave;
                Step(p, pal, night01);
                return;
            }
            // Inside a building free wisps leave while a bonded one stays; the spawn target below
            // drops to 0 as well.
            if (p.InInterior())
            {
                foreach (var w in s_wisps) if (!w.Bonded) w.Goal = Goal.Leave;
            }
            float hp = p.GetHealth();
            // A drop of more than 0.5 health since the previous tick marks the player as hurt,
            // which drives fleeing and the bonded wisp's Startled mood for the next 1.2 to 2 s.
            if (s_lastHp >= 0f && hp < s_lastHp - 0.5f) s_hurtAt = Time.time;
            s_lastHp = hp;

            if (Time.time > s_nextScan) { s_nextScan = Time.time + 2f; Scan(p); }

            // Example: at full night with Mythic strength 1 the target is 14; by day at strength 0
            // it is 4 x 0.5 = 2; halfway into night at strength 1 it is 9. Bonded and leaving
            // wisps don't count toward it.
            int target = p.InInterior() ? 0 : Mathf.RoundToInt(Mathf.Lerp(4f, 14f, night01) * Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(Plugin.MythicStrength?.Value ?? 1f)));
            int count = 0;
            foreach (var w in s_wisps) if (!w.Bonded && w.Goal != Goal.Leave) count++;
            // An 8% chance per call while under target, so wisps trickle in one at a time instead
            // of appearing together.
            if (count < target && UnityEngine.Random.value < 0.08f) Spawn(p, pal, false);
            WispSoul.Migrate(p);
            // A soul in the Wisp slot means a bonded wisp should be present; one is spawned when
            // none exists or the existing one is leaving.
            if (BondedSaved(p))
            {
                if (!s_wisps.Exists(w => w.Bonded && w.Goal != Goal.Leave)) Spawn(p, pal, true);
            }

            if (Time.time > s_nextGuide && !p.InInterior())
            {
                // Example: at night the next attempt comes 140 to 294 s later, by day 260 to 546
                // s; the timer moves on even when TryGuide finds nothing.
                s_nextGuide = Time.time + UnityEngine.Random.Range(200f, 420f) * (night ? 0.7f : 1.3f);
                TryGuide(p);
            }

            Step(p, pal, night01);
            // Headline status every 15 s when debug logging is on; details only on request
            if (Dbg && Time.time > s_nextSummary) { s_nextSummary = Time.time + 15f; Log(Status(p, false)); }
        }

        // ---------------------------------------------------------------- Spawning

        private static void Spawn(Player p, MythicRealm.Palette pal, bool bonded)
        {
            // The shared texture, materials and quad are built on the first spawn and reused by
            // every wisp after that.
            if (s_bodyMat == null) Build();
            var go = new GameObject(bonded ? "CB_WispBonded" : "CB_Wisp");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var w = new Wisp { Go = go, T = go.transform, Born = Time.time, Seed = UnityEngine.Random.Range(0f, 100f), Bonded = bonded };
            Vector3 around = p.transform.position;
            // A bonded wisp appears 2 m from the player at a random bearing and others 15 to 30 m
            // away, so free wisps drift in from a distance while fading in.
            Vector3 spot = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * (bonded ? 2f : UnityEngine.Random.Range(15f, 30f));
            w.T.position = around + spot + Vector3.up * UnityEngine.Random.Range(1.2f, 3.5f);
            w.Home = w.T.position;
            w.Target = w.T.position;

            var body = new GameObject("Body");
            body.transform.SetParent(w.T, false);
            body.AddComponent<MeshFilter>().sharedMesh = s_quad;
            w.Body = body.AddComponent<MeshRenderer>();
            w.Body.sharedMaterial = s_bodyMat;
            w.Body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            w.Body.receiveShadows = false;

            w.Trail = go.AddComponent<TrailRenderer>();
            w.Trail.sharedMaterial = s_trailMat;
            // Trail length and width here are only starting values; Show rewrites time and width
            // every frame from mood, goal and size.
            w.Trail.time = 0.9f;
            w.Trail.minVertexDistance = 0.08f;
            w.Trail.widthCurve = new AnimationCurve(new Keyframe(0f, 0.12f), new Keyframe(1f, 0f));
            w.Trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            w.Trail.receiveShadows = false;
            w.Trail.alignment = LineAlignment.View;

            // The light starts at zero intensity and stays off until one of Step's light passes
            // enables it.
            w.Light = go.AddComponent<Light>();
            w.Light.type = LightType.Point;
            w.Light.range = 4f;
            w.Light.intensity = 0f;
            w.Light.shadows = LightShadows.None;

            // A bonded wisp takes the colour of the worn soul, so a respawned bonded wisp looks
            // the same as before.
            w.Col = bonded ? WispSoul.ColorOf(WispSoul.Worn(p)) : RandomColor();
            // Wisps arriving at dusk start Curious for 6 s.
            if (s_dusk && !bonded) SetMood(w, Mood.Curious, 6f);
            w.Id = s_nextId++;
            s_wisps.Add(w);
            if (bonded) Plugin.Log.LogInfo("mythic wisps: your bonded wisp is with you");
            Log(w, "spawned " + (bonded ? "bonded " : "") + "at " + Fmt(w.T.position) + " (" + Vector3.Distance(w.T.position, p.transform.position).ToString("0") + " m away), colour #" + ColorUtility.ToHtmlStringRGB(w.Col) + ", " + s_wisps.Count + " wisps now");
        }

        private static void Build()
        {
            // Draws a 64x64 soft radial glow into the alpha channel with white colour, so each
            // wisp's tint comes entirely from its property block.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = "cb_wisp" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Maps each pixel centre onto -1..1 across the texture, with the centre of the
                    // image at 0.
                    float fx = (x + 0.5f) / 64f * 2f - 1f, fy = (y + 0.5f) / 64f * 2f - 1f;
                    float d2 = fx * fx + fy * fy;                      // d^2 keeps it cheap; core falls off gently
                    // A tight core plus a wide halo, cut to zero at the unit circle. Example: at
                    // the centre d2 is near 0, giving 1 + 0.32 = 1.32, clamped to 1; at d2 = 0.9
                    // the edge factor (1 - 0.9) x 3 = 0.3 scales a halo that is already about
                    // 0.002.
                    float a = (Mathf.Exp(-d2 * 38f) + 0.32f * Mathf.Exp(-d2 * 5.5f)) * Mathf.Clamp01((1f - d2) * 3f);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(a));
                }
            // Apply(true) also fills the mip levels that the constructor asked for.
            tex.SetPixels(px); tex.Apply(true);
            s_bodyMat = MythicAmbience.Additive(tex, "cb_wisp_body");
            s_trailMat = MythicAmbience.Additive(tex, "cb_wisp_trail");
            s_quad = new Mesh { name = "cb_wisp_quad" };
            // A unit quad centred on the origin, so the body's local scale equals its on-screen
            // size in metres.
            s_quad.vertices = new[] { new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f), new Vector3(0.5f, 0.5f), new Vector3(-0.5f, 0.5f) };
            s_quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            s_quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            s_quad.RecalculateBounds();
            // After RecalculateBounds the bounds are replaced with a 2-unit cube, wider than the
            // 1-unit quad.
            s_quad.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
        }

        // ---------------------------------------------------------------- World scan (cheap, every 2 s, only near the player)

        private static void Scan(Player p)
        {
            // The list is rebuilt from scratch, so points that left the 30 to 45 m rings or were
            // destroyed drop out within 2 s.
            s_pois.Clear();
            Vector3 at = p.transform.position;
            foreach (var area in EffectArea.GetAllAreas())
            {
                // Only effect areas whose type bitmask includes Fire count.
                if (area == null || (area.m_type & EffectArea.Type.Fire) == 0) continue;
                if (Vector3.Distance(area.transform.position, at) < 30f) s_pois.Add(new Poi { T = area.transform, Kind = "fire", Pull = 1.4f });
            }
            foreach (var c in Character.GetAllCharacters())
            {
                // Players, dead characters and anything beyond 30 m are skipped; a tamed character
                // that is neither a companion nor an animal adds nothing.
                if (c == null || c.IsPlayer() || c.IsDead() || Vector3.Distance(c.transform.position, at) > 30f) continue;
                if (Progression.IsCompanion(c)) s_pois.Add(new Poi { T = c.transform, Kind = "companion", Pull = 1.1f });
                else if (c.m_faction == Character.Faction.AnimalsVeg) s_pois.Add(new Poi { T = c.transform, Kind = "animal", Pull = 0.8f });
                else if (!c.IsTamed()) s_pois.Add(new Poi { T = c.transform, Kind = "enemy", Pull = -1f });
            }
            // Rune stones within 30 m; the pull drops from 0.9 to 0.5 when a BossStone sits above
            // the stone in the hierarchy.
            foreach (var rs in UnityEngine.Object.FindObjectsByType<RuneStone>(FindObjectsSortMode.None))
                if (Vector3.Distance(rs.transform.position, at) < 30f)
                    // A rune stone at a boss altar pulls less than a lone one
                    s_pois.Add(new Poi { T = rs.transform, Kind = "stone", Pull = rs.GetComponentInParent<BossStone>() != null ? 0.5f : 0.9f });
            foreach (var tomb in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                if (Vector3.Distance(tomb.transform.position, at) < 30f) s_pois.Add(new Poi { T = tomb.transform, Kind = "grave", Pull = 0.7f });
            foreach (var shrine in UnityEngine.Object.FindObjectsByType<TownShrine>(FindObjectsSortMode.None))
                if (Vector3.Distance(shrine.transform.position, at) < 45f) s_pois.Add(new Poi { T = shrine.transform, Kind = "shrine", Pull = 1.6f });
            // sampled counts accepted flowers; the skip only starts once it exceeds 12, so up to
            // 13 flowers are added per scan.
            int sampled = 0;
            foreach (var pk in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                if (pk == null || sampled > 12) continue;
                if (Vector3.Distance(pk.transform.position, at) > 22f) continue;
                string n = pk.name.ToLowerInvariant();
                // Pickables qualify by prefab name alone; "berr" matches any berry bush name.
                if (n.Contains("mushroom") || n.Contains("dandelion") || n.Contains("thistle") || n.Contains("berr"))
                { s_pois.Add(new Poi { T = pk.transform, Kind = "flower", Pull = 0.6f }); sampled++; }
            }
        }

        /// <summary>
        /// True when the current environment's name contains Thunder or Storm; Think then makes
        /// every free wisp that isn't leaving, freed or guiding flee.
        /// </summary>
        private static bool Storm()
        {
            var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            return env != null && (env.m_name.Contains("Thunder") || env.m_name.Contains("Storm"));
        }

        // ---------------------------------------------------------------- Behaviour brain

        private static bool Rain()
        {
            // Rain is any environment flagged wet; Think checks it only on decision ticks, to send
            // the wisp under a tree.
            var env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
            return env != null && env.m_isWet;
        }

        /// <summary>
        /// Decides one wisp's goal, mood and target each frame. The branches run in priority order:
        /// bonded, leaving or freed, guide, dawn and age exits, flee, then the throttled choices of
        /// shelter, player, play, world point, water and wander.
        /// </summary>
        private static void Think(Wisp w, Player p, float night01)
        {
            Vector3 at = w.T.position;
            Vector3 head = p.transform.position + Vector3.up * 1.6f;
            float dp = Vector3.Distance(at, head);
            // Sprinting only counts above 5 m/s, so a slow run near a wisp doesn't scare it.
            bool running = p.IsRunning() && p.GetVelocity().magnitude > 5f;
            // Combat covers swinging and the 2 s after taking damage.
            bool combat = p.InAttack() || Time.time - s_hurtAt < 2f;
            bool still = p.GetVelocity().magnitude < 0.3f;
            bool crouch = p.IsCrouching();
            bool sitting = p.IsSitting();
            // A torch in either hand counts; it adds curiosity only once night01 is above 0.3.
            bool torch = (p.m_rightItem != null && p.m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
                      || (p.m_leftItem != null && p.m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch);

            if (w.Bonded)
            {
                var soul = WispSoul.Worn(p);
                // A freed wisp keeps the flight target set by Free, because nothing below runs for
                // it.
                if (w.Freed) return;                                  // freed soul: it leaves on its own rules below
                if (soul == null)
                {
                    Log(w, "its soul left the Wisp slot, fading");
                    w.Bonded = false; w.Goal = Goal.Leave; w.Why = "soul taken out of the slot";
                    SetMood(w, Mood.Sleepy, 3f);
                    return;
                }
                w.Col = WispSoul.ColorOf(soul);                      // follows a different soul
                w.Goal = Goal.Follow;
                // While the player is down, the wisp circles 0.6 m above the downed spot with a
                // 0.45 m radius at 2.2 rad/s and stays Excited.
                if (WispPowers.Downed)
                {
                    float ph = Time.time * 2.2f;
                    w.Target = WispPowers.DownAt(p) + Vector3.up * 0.6f + new Vector3(Mathf.Cos(ph), 0.15f * Mathf.Sin(ph * 3f), Mathf.Sin(ph)) * 0.45f;
                    SetMood(w, Mood.Excited, 0.3f);
                    // Revival starts once the wisp is within 1.2 m of the spot above the body and
                    // no revive is already running.
                    if (!WispPowers.Reviving && Vector3.Distance(w.T.position, WispPowers.DownAt(p) + Vector3.up * 0.6f) < 1.2f)
                    { WispPowers.BeginRevive("wisp reached you"); Log(w, "over your body, reviving"); }
                }
                else
                {
                    // Otherwise it hovers beside the head, 0.7 m to the player's right and 0.35 m
                    // higher.
                    w.Target = head + p.transform.right * 0.7f + Vector3.up * 0.35f + Wobble(w, 0.25f);
                    // reactions to the player
                    if (Time.time - s_hurtAt < 1.2f) SetMood(w, Mood.Startled, 1.2f);
                    else if (Time.time - s_petAt < 3f) SetMood(w, Mood.Fond, 3f);
                    else if (crouch) SetMood(w, Mood.Shy, 0.5f);
                    else if (sitting) SetMood(w, Mood.Resting, 1f);
                    else if (Near("fire", at, 6f) != null) SetMood(w, Mood.Warmed, 1f);
                    else if (Time.time > w.MoodUntil) w.Mood = Mood.Calm;
                }
                return;
            }

            // Leaving and freed wisps make no more decisions; Step keeps moving them toward their
            // last target.
            if (w.Goal == Goal.Leave || w.Freed) return;
            if (w.Guide) { GuideThink(w, p, dp); return; }

            // Trust: watching and staying near, quietly and carefully
            if (dp < 5f && (still || crouch) && !combat && (w.Mood == Mood.Fond || w.Mood == Mood.Curious))
                if (!BondedSaved(p)) w.Trust += Time.deltaTime;
            // Trust grows by real seconds while within 5 m, still or crouched, not fighting, Fond
            // or Curious and with the slot empty, so bonding takes 20 such seconds; this line logs
            // each 5-point step.
            if ((int)(w.Trust / 5f) > w.TrustLogged) { w.TrustLogged = (int)(w.Trust / 5f); Log(w, "trust " + w.Trust.ToString("0") + "/20 (" + dp.ToString("0.0") + " m, " + (crouch ? "crouched" : "still") + ", " + w.Mood + ")"); }

            // Per-frame odds of deltaTime / 15 make a wisp leave on average about 15 s into dawn.
            if (s_dawn && UnityEngine.Random.value < Time.deltaTime / 15f) { SetMood(w, Mood.Sleepy, 10f); w.Goal = Goal.Leave; w.Why = "dawn, sleepy"; return; }
            // Each free wisp lives at most 4 minutes before leaving, which keeps the crowd turning
            // over.
            if (Time.time - w.Born > 240f) { w.Goal = Goal.Leave; w.Why = "4 minutes old, moving on"; return; }

            // Flee: enemies near, you're swinging/hurt, storm, you're sprinting through
            Poi enemy = Near("enemy", at, 10f);
            // Flees from an enemy within 10 m of the wisp, from a sprinting or fighting player
            // within 9 m, or from a storm, checked every frame ahead of the decision throttle.
            if ((dp < 9f && (running || combat)) || enemy != null || Storm())
            {
                // The escape is horizontal, away from the enemy if there is one and from the
                // player's head otherwise, ending 12 m off and 2 m higher.
                Vector3 away = at - (enemy != null ? enemy.T.position : head);
                away.y = 0f;
                // Falls back to a random direction when the wisp sits exactly on the threat; that
                // vector keeps its vertical part.
                if (away.sqrMagnitude < 0.01f) away = UnityEngine.Random.onUnitSphere;
                w.Goal = Goal.Flee;
                w.Target = at + away.normalized * 12f + Vector3.up * 2f;
                w.Why = enemy != null ? "enemy " + Utils.GetPrefabName(enemy.T.gameObject) + " " + Vector3.Distance(enemy.T.position, at).ToString("0") + " m"
                      : Storm() ? "storm" : combat ? "you're fighting/hurt" : "you're sprinting";
                SetMood(w, combat && dp < 9f ? Mood.Startled : Mood.Shy, 2.5f);
                // Each flee costs 3 trust, floored at 0, so scaring a wisp delays bonding.
                w.Trust = Mathf.Max(0f, w.Trust - 3f);
                return;
            }

            // The choices below happen once every 1.5 to 4 s; some branches push the next decision
            // further out.
            if (Time.time < w.Next) return;
            w.Next = Time.time + UnityEngine.Random.Range(1.5f, 4f);

            // In the rain wisps shelter under a nearby tree
            if (Rain())
            {
                // Any collider within 15 m on the Default or static_solid layers whose parent has
                // a TreeBase counts; the first one found wins, and the wisp rests 3 m above that
                // collider's origin.
                var hits = UnityEngine.Physics.OverlapSphere(at, 15f, UnityEngine.LayerMask.GetMask("Default", "static_solid"));
                for (int hi = 0; hi < hits.Length; hi++)
                    if (hits[hi].GetComponentInParent<TreeBase>() != null)
                    {
                        w.Focus = null; w.Goal = Goal.Rest; w.Target = hits[hi].transform.position + Vector3.up * 3f;
                        SetMood(w, Mood.Resting, 4f); w.Why = "rain, sheltering under " + Utils.GetPrefabName(hits[hi].transform.root.gameObject);
                        return;
                    }
            }

            // Curiosity toward the player: still, crouching, carrying a torch
            float chance = 0.12f + (still ? 0.08f : 0f) + (crouch ? 0.15f : 0f) + (torch && night01 > 0.3f ? 0.12f : 0f);
            int inPlayerOrbit = 0;               // only 3 wisps may be around the player at once
            foreach (var o in s_wisps) if (o != w && !o.Bonded && o.FocusKind == "player" && o.Goal == Goal.Investigate) inPlayerOrbit++;
            // Example: standing still and crouched with a torch after dark gives 0.12 + 0.08 +
            // 0.15 + 0.12 = 0.47 per decision; the player must also be within 25 m of the wisp.
            if (inPlayerOrbit < 3 && UnityEngine.Random.value < chance && dp < 25f)
            {
                w.Goal = Goal.Investigate; w.Focus = p.transform; w.FocusKind = "player";
                w.Why = "curious about you (chance " + chance.ToString("0.00") + ": " + (still ? "still " : "") + (crouch ? "crouched " : "") + (torch ? "torch " : "") + (sitting ? "sitting " : "") + inPlayerOrbit + " already around you)";
                // The first matching stance sets the orbit: crouching 1.4 m, still 2.4 m, torch
                // 2.5 m, sitting 2 m, otherwise 4 to 6 m.
                w.Orbit = crouch ? 1.4f : still ? 2.4f : torch ? 2.5f : sitting ? 2f : UnityEngine.Random.Range(4f, 6f);
                SetMood(w, crouch || still ? Mood.Fond : Mood.Curious, 3f);
                w.Next = Time.time + UnityEngine.Random.Range(3f, 7f);
                return;
            }

            // Play together: a free wisp nearby
            if (UnityEngine.Random.value < 0.18f)
            {
                // With an 18% chance, pairs with the first wandering free wisp within 10 m; both
                // get each other as partner and Step circles them around their midpoint until the
                // 6 s Playful mood ends.
                foreach (var o in s_wisps)
                {
                    if (o == w || o.Bonded || o.Guide || o.Goal != Goal.Wander) continue;
                    if (Vector3.Distance(o.T.position, at) < 10f)
                    {
                        w.Goal = Goal.Play; o.Goal = Goal.Play;
                        w.Partner = o; o.Partner = w;
                        w.Why = "playing with #" + o.Id; o.Why = "playing with #" + w.Id;
                        SetMood(w, Mood.Playful, 6f); SetMood(o, Mood.Playful, 6f);
                        return;
                    }
                }
            }

            // World interactions
            Poi best = null;
            // Score is pull divided by (1 + 0.08 x distance), times a random 0.5 to 1.5. Example:
            // a fire 10 m away scores 1.4 / 1.8 = 0.78 before the random factor, so 0.39 to 1.17;
            // a flower 20 m away reaches at most 0.35.
            float bestScore = 0f;
            foreach (var poi in s_pois)
            {
                // Enemies and other non-positive pulls are never chosen as a focus.
                if (poi.T == null || poi.Pull <= 0f) continue;
                int elsewhere = 0;
                foreach (var o in s_wisps) if (o != w && o.Focus == poi.T) elsewhere++;
                // A point already focused by two other wisps, or among this wisp's last three, is
                // skipped, which spreads wisps over the area.
                if (elsewhere >= 2 || w.Seen.Contains(poi.T)) continue;
                float d = Vector3.Distance(poi.T.position, at);
                float score = (poi.Pull / (1f + d * 0.08f)) * UnityEngine.Random.Range(0.5f, 1.5f);
                if (score > bestScore) { bestScore = score; best = poi; }
            }
            // Scores of 0.25 or less count as nothing interesting, so distant weak points are
            // ignored.
            if (best != null && bestScore > 0.25f)
            {
                w.Focus = best.T; w.FocusKind = best.Kind;
                // Seen keeps only the three newest entries by dropping the oldest.
                w.Seen.Add(best.T); if (w.Seen.Count > 3) w.Seen.RemoveAt(0);
                w.Why = best.Kind + " " + Utils.GetPrefabName(best.T.gameObject) + " " + Vector3.Distance(best.T.position, at).ToString("0") + " m (score " + bestScore.ToString("0.00") + ")";
                // Staying with a chosen point for 6 to 14 s keeps the wisp from hopping between
                // points on every decision.
                w.Next = Time.time + UnityEngine.Random.Range(6f, 14f);
                switch (best.Kind)
                {
                    case "fire": w.Goal = Goal.Investigate; SetMood(w, Mood.Warmed, 5f); break;
                    case "companion": w.Goal = Goal.Investigate; SetMood(w, Mood.Curious, 4f); break;
                    case "animal": w.Goal = Goal.Investigate; SetMood(w, Mood.Playful, 4f); break;
                    case "shrine": case "stone": w.Goal = Goal.Investigate; SetMood(w, Mood.Curious, 5f); break;
                    case "grave": w.Goal = Goal.Investigate; SetMood(w, Mood.Sad, 6f); break;
                    // A flower is Rest rather than Investigate, so Step circles it slowly at 0.3 m
                    // and the wisp moves at rest speed.
                    case "flower": w.Goal = Goal.Rest; SetMood(w, Mood.Resting, 6f); break;
                }
                return;
            }

            // Taken with the view over water: skim the surface for a while (just above the water line)
            if (GroundAt(at) < 29.5f && UnityEngine.Random.value < 0.5f)
            {
                w.Focus = null; w.Goal = Goal.Rest;
                // Rests 0.25 m above the 30 m water line at its current spot with a wide 2 m
                // wobble.
                w.Target = new Vector3(at.x, 30.25f, at.z) + Wobble(w, 2f);
                SetMood(w, Mood.Resting, 4f); w.Why = "skimming water";
                return;
            }

            w.Goal = Goal.Wander; w.Focus = null; w.Why = "nothing caught its eye";
            Vector3 around = p.transform.position;
            // Wandering targets a random point 10 to 30 m around the player, not around the spawn
            // spot, so free wisps keep near the player.
            w.Target = around + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(10f, 30f);
            w.Next = Time.time + UnityEngine.Random.Range(4f, 9f);
            // Height is taken from the ground under the new target, 1.2 to 4 m above it.
            w.Target.y = GroundAt(w.Target) + UnityEngine.Random.Range(1.2f, 4f);

            // Calm is restored only on the wander path, since every other branch above returns
            // after setting its own mood.
            if (Time.time > w.MoodUntil) w.Mood = Mood.Calm;
        }

        /// <summary>
        /// Picks the first matching location between 40 and 160 m, not the nearest, then falls back
        /// to the first fitting plant between 30 and 120 m, and gives the task to the first wisp in
        /// the list that isn't bonded or leaving.
        /// </summary>
        private static void TryGuide(Player p)
        {
            Vector3 at = p.transform.position;
            Vector3? target = null;
            string what = "";
            foreach (var loc in Location.s_allLocations)
            {
                if (loc == null) continue;
                float d = Vector3.Distance(loc.transform.position, at);
                if (d < 40f || d > 160f) continue;
                // A location qualifies if it has an interior or its name mentions Runestone,
                // Treasure, Crypt or Cave.
                if (loc.m_hasInterior || loc.name.Contains("Runestone") || loc.name.Contains("Treasure") || loc.name.Contains("Crypt") || loc.name.Contains("Cave"))
                { target = loc.transform.position; what = Utils.GetPrefabName(loc.gameObject); break; }
            }
            if (target == null)
            {
                // fall back to a useful plant: thistle, a yellow mushroom, carrot, turnip or something blue
                foreach (var pk in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                {
                    if (pk == null) continue;
                    float d = Vector3.Distance(pk.transform.position, at);
                    string n = pk.name.ToLowerInvariant();
                    if (d > 30f && d < 120f && (n.Contains("thistle") || n.Contains("mushroom_yellow") || n.Contains("carrot") || n.Contains("turnip") || n.Contains("blue")))
                    { target = pk.transform.position; what = Utils.GetPrefabName(pk.gameObject); break; }
                }
            }
            if (target == null) { Log("guide: nothing worth showing within 40-160 m"); return; }

            Wisp guide = null;
            foreach (var w in s_wisps) if (!w.Bonded && w.Goal != Goal.Leave) { guide = w; break; }
            if (guide == null) { Log("guide: found " + what + " but no free wisp to lead"); return; }

            // Guide stops Think's normal choices for this wisp; GuideThink takes over until it
            // gives up or finishes.
            guide.Guide = true;
            guide.Why = "guiding to " + what + " " + Vector3.Distance(target.Value, at).ToString("0") + " m";
            guide.GuideTo = target.Value;
            guide.GuideStart = Time.time;
            guide.Goal = Goal.Guide;
            Plugin.Log.LogInfo("mythic wisps: a guide wisp wants to show you " + what);
        }

        /// <summary>
        /// Leads the player toward GuideTo, staying ahead of them, and ends in Leave whether it
        /// gives up or arrives.
        /// </summary>
        private static void GuideThink(Wisp w, Player p, float dp)
        {
            Vector3 at = w.T.position;
            Vector3 pos = p.transform.position;
            // Arrival is measured on the horizontal plane only, so height differences at the
            // destination don't block it.
            float d = Vector3.Distance(new Vector3(at.x, 0f, at.z), new Vector3(w.GuideTo.x, 0f, w.GuideTo.z));
            // Gives up after 120 s or once the player is more than 45 m from the wisp.
            if (Time.time - w.GuideStart > 120f || dp > 45f)            // gave up waiting for you
            {
                Log(w, "guide gave up (" + (dp > 45f ? "you're " + dp.ToString("0") + " m away" : "2 minutes ignored") + ")");
                w.Guide = false; w.Why = "ignored"; w.Goal = Goal.Leave;
                SetMood(w, Mood.Sad, 3f);
                return;
            }
            // Arrived when the wisp is within 4 m of the goal horizontally and the player within
            // 10 m of it.
            if (d < 4f && Vector3.Distance(pos, w.GuideTo) < 10f)       // arrived, celebrate
            {
                if (w.Mood != Mood.Playful) { Log(w, "guide arrived with you, celebrating"); SetMood(w, Mood.Playful, 4f); }
                w.Target = w.GuideTo + Vector3.up * 2.5f + Wobble(w, 1.2f);
                // With a fresh 4 s Playful mood, this lets the wisp celebrate about 3.5 s above
                // the spot before it leaves.
                if (Time.time - w.MoodUntil > -0.5f) { w.Guide = false; w.Goal = Goal.Leave; }
                return;
            }
            // Renewed every frame while leading, so the Excited mood never lapses on the way.
            SetMood(w, Mood.Excited, 1f);
            Vector3 to = w.GuideTo - pos; to.y = 0f;
            float len = to.magnitude;
            to.Normalize();
            // Example: with the goal 30 m off, the wisp aims 11 m ahead of the player, but only 6
            // m when the player lags more than 14 m behind, so it waits closer; near the goal it
            // aims at the goal itself.
            Vector3 ahead = pos + to * Mathf.Min(len, dp > 14f ? 6f : 11f);
            // The target height follows the ground at that point, 2.2 m above it.
            ahead.y = GroundAt(ahead) + 2.2f;
            w.Target = ahead + Wobble(w, 0.6f);
        }

        // ---------------------------------------------------------------- Integration + presentation

        private static void Step(Player p, MythicRealm.Palette pal, float night01)
        {
            // Runs each frame after Tick: moves and renders every wisp, then shares out the point
            // lights.
            float dt = Time.deltaTime;
            var cam = Utils.GetMainCamera();

            // Collects visible free wisps at night so only the three nearest get a real light
            // afterwards.
            var brightest = new List<Wisp>();
            for (int i = s_wisps.Count - 1; i >= 0; i--)
            {
                var w = s_wisps[i];
                // Entries whose GameObject was destroyed elsewhere are dropped without further
                // handling.
                if (w.Go == null) { s_wisps.RemoveAt(i); continue; }
                if (p != null) Think(w, p, night01);

                // A trusting wisp bonds: its soul goes into the player's Wisp slot
                if (!w.Bonded && !w.Freed && !w.Guide && w.Goal != Goal.Leave && w.Trust >= 20f && p != null && !BondedSaved(p))
                {
                    // If WispSoul.Give returns null, trust starts over, and continue skips this
                    // wisp's movement and rendering for this frame.
                    if (WispSoul.Give(p, w.Col) == null) { w.Trust = 0f; continue; }  // soul not given, trust starts over
                    else
                    {
                        // Renaming keeps the object's name in step with its role; from the next
                        // frame Think runs the bonded branch.
                        w.Bonded = true; w.Go.name = "CB_WispBonded"; SetMood(w, Mood.Fond, 4f);
                        p.Message(MessageHud.MessageType.Center, "A wisp has bonded with you: its soul is in your Wisp slot");
                        Plugin.Log.LogInfo("mythic wisps: a wisp bonded with you");
                        Log(w, "bonded, soul colour #" + ColorUtility.ToHtmlStringRGB(w.Col));
                    }
                }

                // Targets
                if (w.Goal == Goal.Play && w.Partner != null && w.Partner.Go != null)
                {
                    // Two playing wisps circle their shared midpoint at radius 0.9 m, each offset
                    // by its own seed, so they chase around each other.
                    Vector3 mid = (w.T.position + w.Partner.T.position) * 0.5f;
                    float a = Time.time * 3f + w.Seed;
                    w.Target = mid + new Vector3(Mathf.Cos(a), Mathf.Sin(a * 0.7f) * 0.4f, Mathf.Sin(a)) * 0.9f;
                    // Each partner ends its own play when its mood expires; both got 6 s, so they
                    // usually stop together.
                    if (Time.time > w.MoodUntil) { w.Goal = Goal.Wander; w.Partner = null; }
                }
                else if ((w.Goal == Goal.Investigate && w.Focus != null) || (w.Goal == Goal.Rest && w.Focus != null))
                {
                    // Resting focus circles slowly at 0.4 rad/s, investigating at 1.2 rad/s.
                    float a = Time.time * (w.Goal == Goal.Rest ? 0.4f : 1.2f) + w.Seed;
                    // Radius by kind: fire 1.2 m, flower 0.3 m, shrine 2.5 m, the player's chosen
                    // orbit, and 1.6 m for anything else; heights follow the same order on the
                    // next line.
                    float rad = w.FocusKind == "fire" ? 1.2f : w.FocusKind == "flower" ? 0.3f : w.FocusKind == "shrine" ? 2.5f : w.FocusKind == "player" ? w.Orbit : 1.6f;
                    float up = w.FocusKind == "fire" ? 1.4f : w.FocusKind == "flower" ? 0.35f : w.FocusKind == "player" ? 1.7f : w.FocusKind == "shrine" ? 3f : 1.8f;
                    w.Target = w.Focus.position + new Vector3(Mathf.Cos(a) * rad, up + Mathf.Sin(a * 1.7f) * 0.25f, Mathf.Sin(a) * rad);
                }

                // Move: smoothed, capped speed, ground clamped
                float speed = w.Goal == Goal.Flee ? 7f : w.Goal == Goal.Guide ? 4.5f : w.Goal == Goal.Play ? 5f : w.Goal == Goal.Rest ? 1.2f : w.Bonded ? (WispPowers.Downed && !WispPowers.Reviving ? 14f : 6f) : 2.5f;
                Vector3 push = w.Target + Wobble(w, w.Goal == Goal.Rest ? 0.1f : 0.6f) - w.T.position;
                // Desired velocity is 1.5 times the offset, capped at the speed. Example: 4 m from
                // its target a wandering wisp wants 6 m/s but gets 2.5.
                push = Vector3.ClampMagnitude(push * 1.5f, speed);
                // The exponential blend approaches the desired velocity by about 63% every third
                // of a second, independent of frame rate.
                w.Vel = Vector3.Lerp(w.Vel, push, 1f - Mathf.Exp(-dt * 3f));
                Vector3 np = w.T.position + w.Vel * dt;
                float ground = GroundAt(np);
                // Never lower than 0.25 m above the ground at the new position.
                if (np.y < ground + 0.25f) np.y = ground + 0.25f;
                w.T.position = np;

                // Free wisps count as gone once leaving or more than 60 m from the player; coming
                // back inside 60 m lets a wandering one fade back in.
                bool gone = w.Goal == Goal.Leave || (p != null && Vector3.Distance(np, p.transform.position) > 60f && !w.Bonded);
                // A freed soul fades once its mood runs out
                if (w.Freed) gone = Time.time - w.MoodUntil > 0f;
                // Fade rates: in at 0.8 per second (1.25 s), out at 0.5 (2 s), a freed wisp out at
                // 0.2 (5 s).
                w.Alpha = Mathf.MoveTowards(w.Alpha, gone ? 0f : 1f, dt * (gone ? (w.Freed ? 0.2f : 0.5f) : 0.8f));
                // Destroyed only at zero alpha, so a wisp never pops out while still visible.
                if (gone && w.Alpha <= 0f)
                {
                    Log(w, "gone (" + w.Why + "), lived " + (Time.time - w.Born).ToString("0") + " s, " + (s_wisps.Count - 1) + " left");
                    UnityEngine.Object.Destroy(w.Go);
                    s_wisps.RemoveAt(i);
                    continue;
                }

                // Changes runs after movement, so the log and label see this frame's final goal
                // and mood.
                Changes(w, p);
                Show(w, cam, p, pal);
                // Only free wisps with night01 above 0.3 compete for the three point lights.
                if (night01 > 0.3f && !w.Bonded) brightest.Add(w);
            }

            // Up to 3 wisps cast pixel lights by night (the rest glow without one)
            if (p != null) brightest.Sort((a, b) => Vector3.Distance(a.T.position, p.transform.position).CompareTo(Vector3.Distance(b.T.position, p.transform.position)));
            // All lights are switched off first, so a wisp that drops out of the nearest three
            // loses its light this frame.
            foreach (var w in s_wisps) if (w.Light != null) w.Light.enabled = false;
            for (int i = 0; i < Mathf.Min(3, brightest.Count); i++)
            {
                var w = brightest[i]; w.Light.enabled = true;
                // Intensity follows fade and night, so a wisp fading in or out dims its light with
                // it.
                w.Light.intensity = 0.9f * w.Alpha * night01;
            }

            // A bonded wisp casts light: at night, indoors, in the Mistlands (where it also
            // clears the mist) or when it flares
            if (p != null)
            foreach (var w in s_wisps)
            {
                // Non-bonded wisps get no bonded light and lose any mist clearing they had.
                if (!w.Bonded || w.Light == null) { if (w.Demist != null && w.Demist.activeSelf) w.Demist.SetActive(false); continue; }
                bool lantern = WispPowers.Has(WispSoul.Worn(p), WispPowers.Perk.Lantern);
                bool mistlands = WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(p.transform.position) == Heightmap.Biome.Mistlands && !p.InInterior();
                // Light is needed at night, always indoors, and at 0.8 in the Mistlands outdoors.
                float need = Mathf.Max(night01, p.InInterior() ? 1f : 0f, mistlands ? 0.8f : 0f);
                float flare = Time.time < s_flareUntil ? 3f : 1f;
                // Example: at noon outdoors outside the Mistlands need is 0, so the light stays
                // off unless a flare is running.
                if (need > 0.15f || flare > 1f)
                {
                    w.Light.enabled = true;
                    w.Light.range = (lantern ? 14f : 9f) * (flare > 1f ? 1.5f : 1f);
                    // Example: with Lantern at full night and full alpha the light gives 2.2 at 14
                    // m, and a flare turns that into 6.6 at 21 m; without Lantern a daytime flare
                    // gives 1.5 x 0.4 x 3 = 1.8 at 13.5 m.
                    w.Light.intensity = (lantern ? 2.2f : 1.5f) * Mathf.Max(need, 0.4f) * w.Alpha * flare;
                }
                // Called every frame, so leaving the Mistlands turns the clearing off again.
                Demist(w, mistlands, lantern);
            }
        }

        /// <summary>
        /// Turns mood into colour, brightness, size and flutter, then writes them into the body's
        /// property block, the trail and the light.
        /// </summary>
        private static void Show(Wisp w, Camera cam, Player p, MythicRealm.Palette pal)
        {
            // The per-wisp seed shifts every time-based pattern, so wisps with the same mood don't
            // pulse in step.
            float t = Time.time + w.Seed;
            Color c = w.Col;
            float bright = 1f, size = 0.45f, flutterHz = 1.2f, flutterAmp = 0.15f;
            switch (w.Mood)
            {
                case Mood.Curious:
                    c = Color.Lerp(c, new Color(1f, 0.95f, 0.75f), 0.35f + 0.15f * Mathf.Sin(t * 9f));
                    bright = 1.25f; size = 0.52f; flutterHz = 3f; break;
                case Mood.Playful:
                    // Playful cycles the wisp's own hue through the hues a third and two thirds
                    // round the wheel; the phase runs 0 to 3 over 5 s.
                    Color other = Color.HSVToRGB(Mathf.Repeat(Hue(w.Col) + 0.33f, 1f), 0.7f, 1f);
                    float ph = Mathf.Repeat(t * 0.6f, 3f);
                    Color third = Color.HSVToRGB(Mathf.Repeat(Hue(w.Col) + 0.66f, 1f), 0.7f, 1f);
                    c = ph < 1f ? Color.Lerp(w.Col, other, ph) : ph < 2f ? Color.Lerp(other, third, ph - 1f) : Color.Lerp(third, w.Col, ph - 2f);
                    bright = 1.35f + (Mathf.Sin(t * 13f) > 0.92f ? 0.8f : 0f);   // the odd bright pulse
                    size = 0.55f; flutterHz = 4f; break;
                case Mood.Shy:
                    // Shy shrinks and dims the wisp with a fast flicker from the sine threshold.
                    c = Color.Lerp(c, new Color(0.6f, 0.75f, 1f), 0.6f); bright = 0.45f + (Mathf.Sin(t * 30f) > 0.4f ? 0.25f : 0f); size = 0.32f; break;
                case Mood.Startled:
                    // Startled tints toward red-orange and shakes hard at 12 Hz with 40% flutter.
                    c = Color.Lerp(c, new Color(1f, 0.35f, 0.15f), 0.75f); bright = 1.4f; size = 0.4f; flutterHz = 12f; flutterAmp = 0.4f; break;
                case Mood.Resting:
                    c = Color.Lerp(c, Color.white, 0.15f) * 0.85f; bright = 0.7f; size = 0.38f; flutterHz = 0.4f; flutterAmp = 0.3f; break;
                case Mood.Sleepy:
                    c = Color.Lerp(c, new Color(1f, 0.85f, 0.55f), 0.5f); bright = 0.55f; size = 0.35f; flutterHz = 0.3f; break;
                case Mood.Warmed:
                    // Warmed flickers like firelight through Perlin noise seeded per wisp.
                    c = Color.Lerp(c, new Color(1f, 0.55f, 0.18f), 0.55f); bright = 1.1f + 0.2f * Mathf.PerlinNoise(t * 6f, w.Seed); size = 0.48f; break;
                case Mood.Fond:
                {
                    c = Color.Lerp(c, new Color(1f, 0.55f, 0.75f), 0.45f);
                    float h = Mathf.Repeat(t, 1.3f);                            // soft heart pulse
                    // Two 0.12 s beats per 1.3 s cycle, at 0 and at 0.25 s, form the heart pulse;
                    // Fond has no flutter at all.
                    bright = 1.05f + (h < 0.12f || (h > 0.25f && h < 0.37f) ? 0.45f : 0f); size = 0.5f; flutterAmp = 0f; break;
                }
                case Mood.Sad:
                    c = Color.Lerp(c, new Color(0.2f, 0.3f, 0.85f), 0.65f); bright = 0.6f; size = 0.4f; flutterHz = 0.5f;
                    w.Target += Vector3.down * 0.3f * Time.deltaTime; break;    // hangs its head, sags a little
                case Mood.Excited:
                    // Excited flashes to 1.9 for 0.35 s of every 1.8 s.
                    c = Color.Lerp(c, new Color(1f, 0.82f, 0.25f), 0.7f); bright = Mathf.Repeat(t, 1.8f) < 0.35f ? 1.9f : 1.05f; size = 0.55f; break;
            }
            // Flutter swings brightness and scale together by the amplitude around 1, at the
            // mood's frequency.
            float flutter = 1f + flutterAmp * Mathf.Sin(t * flutterHz * Mathf.PI * 2f);
            float alpha = w.Alpha;
            Color col = c * bright * flutter * alpha;
            col.a = 1f;                                   // fading is carried by the colour
            // Reads the block back before writing, so other properties already in it are kept.
            w.Body.GetPropertyBlock(w.Mpb);
            w.Mpb.SetColor("_TintColor", col * 0.5f);
            w.Mpb.SetColor("_Color", col);
            w.Body.SetPropertyBlock(w.Mpb);

            // Size eases toward the mood's size, so mood changes grow or shrink the wisp smoothly.
            w.Size = Mathf.Lerp(w.Size, size, 1f - Mathf.Exp(-Time.deltaTime * 4f));
            var bt = w.Body.transform;
            // A flaring bonded wisp's body is drawn 2.5 times larger.
            bt.localScale = Vector3.one * w.Size * flutter * (w.Bonded && Time.time < s_flareUntil ? 2.5f : 1f);
            // Turns the quad to point along the line from the camera, keeping the camera's up, so
            // it stays a flat billboard.
            if (cam != null) bt.rotation = Quaternion.LookRotation(bt.position - cam.transform.position, cam.transform.up);

            Color trail = c * bright * 0.9f * alpha;
            trail.a = alpha * 0.8f;
            w.Trail.startColor = trail;
            w.Trail.endColor = new Color(trail.r, trail.g, trail.b, 0f);
            // Excited leaves a long 1.6 s trail, resting a short 0.4 s one.
            w.Trail.time = w.Mood == Mood.Excited ? 1.6f : w.Goal == Goal.Rest ? 0.4f : 0.9f;
            w.Trail.widthMultiplier = w.Size * 0.6f;
            // The light gets the mood colour without brightness or fade; its intensity is set in
            // Step.
            if (w.Light != null) w.Light.color = c;
        }

        /// <summary>
        /// Overwrites any mood and timer; callers that run every frame, like the guide's Excited,
        /// keep pushing the expiry forward.
        /// </summary>
        private static void SetMood(Wisp w, Mood m, float seconds) { w.Mood = m; w.MoodUntil = Time.time + seconds; }

        /// <summary>
        /// Whole-metre coordinates for log lines.
        /// </summary>
        private static string Fmt(Vector3 v) { return "(" + v.x.ToString("0") + "," + v.y.ToString("0") + "," + v.z.ToString("0") + ")"; }

        // Announce interesting state changes (debug) and keep the in-world label current
        private static void Changes(Wisp w, Player p)
        {
            string focusKind = w.Focus != null ? w.FocusKind : "";
            // Logs goal changes and focus changes; a lost focus counts as an empty kind.
            if (w.Goal != w.LastGoal || focusKind != w.LastFocus)
            {
                Log(w, (w.LastGoal == (Goal)(-1) ? "" : w.LastGoal + " -> ") + w.Goal + ": " + w.Why + (p != null ? " [" + Vector3.Distance(w.T.position, p.transform.position).ToString("0") + " m from you]" : ""));
                w.LastGoal = w.Goal; w.LastFocus = focusKind;
            }
            if (w.Mood != w.LastMood)
            {
                // Bonded wisps change mood often, so only Startled, Fond and their first mood are
                // logged for them.
                if (!w.Bonded || w.Mood == Mood.Startled || w.Mood == Mood.Fond || w.LastMood == (Mood)(-1))
                    Log(w, "mood " + w.LastMood + " -> " + w.Mood);
                w.LastMood = w.Mood;
            }

            if (s_labels)
            {
                // The label object is created once and kept; turning labels off only hides it.
                if (w.Label == null)
                {
                    var lab = new GameObject("Label");
                    lab.transform.SetParent(w.T, false);
                    lab.transform.localPosition = Vector3.up * 0.6f;
                    w.Label = lab.AddComponent<TextMesh>();
                    w.Label.font = GUIManager.Instance.AveriaSerifBold;
                    lab.GetComponent<MeshRenderer>().sharedMaterial = w.Label.font.material;
                    w.Label.fontSize = 48; w.Label.characterSize = 0.03f;
                    w.Label.anchor = TextAnchor.LowerCenter; w.Label.alignment = TextAlignment.Center;
                }
                w.Label.gameObject.SetActive(true);
                w.Label.text = "#" + w.Id + " " + w.Goal + " / " + w.Mood + "\n" + (w.Focus != null ? w.FocusKind : "") + (w.Trust > 0.5f ? " trust " + w.Trust.ToString("0") : "") + (w.Bonded ? " BONDED" : "") + (w.Guide ? " GUIDE" : "");
                w.Label.color = w.Col;
                var cam = Utils.GetMainCamera();
                // The label copies the camera's rotation so its text stays readable.
                if (cam != null) w.Label.transform.rotation = cam.transform.rotation;
            }
            else if (w.Label != null && w.Label.gameObject.activeSelf)
                w.Label.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds the one-line summary used by the periodic debug log and, with full, a line per
        /// wisp for the status command.
        /// </summary>
        internal static string Status(Player p, bool full)
        {
            var goals = new Dictionary<Goal, int>();
            var moods = new Dictionary<Mood, int>();
            // Counts wisps per goal and per mood; the dictionaries only hold values that occur.
            foreach (var w in s_wisps) { goals[w.Goal] = goals.TryGetValue(w.Goal, out int g) ? g + 1 : 1; moods[w.Mood] = moods.TryGetValue(w.Mood, out int m) ? m + 1 : 1; }
            var kinds = new Dictionary<string, int>();
            foreach (var poi in s_pois) kinds[poi.Kind] = kinds.TryGetValue(poi.Kind, out int k) ? k + 1 : 1;
            var soul = WispSoul.Worn(p);
            var sb = new System.Text.StringBuilder();
            sb.Append(s_wisps.Count + " wisps (on " + On + ", night " + s_night01.ToString("0.00") + (s_dawn ? " dawn" : "") + (s_dusk ? " dusk" : "") + (Rain() ? " rain" : "") + (Storm() ? " storm" : "") + "); ");
            sb.Append("goals: " + Join(goals) + "; moods: " + Join(moods) + "; nearby: " + Join(kinds) + "; ");
            // The guide countdown is clamped at 0, since the timer can already have passed while
            // the player is indoors.
            sb.Append("Wisp slot: " + (soul != null ? "#" + ColorUtility.ToHtmlStringRGB(WispSoul.ColorOf(soul)) : "empty") + "; next guide in " + Mathf.Max(0f, s_nextGuide - Time.time).ToString("0") + " s");
            if (full && p != null)
                foreach (var w in s_wisps)
                    sb.Append("\n  #" + w.Id + " " + w.Goal + "/" + w.Mood + " " + Vector3.Distance(w.T.position, p.transform.position).ToString("0") + " m, age " + (Time.time - w.Born).ToString("0") + " s, trust " + w.Trust.ToString("0.0") + ", alpha " + w.Alpha.ToString("0.00") + (w.Bonded ? ", bonded" : "") + (w.Guide ? ", guide" : "") + (w.Freed ? ", freed" : "") + " - " + w.Why);
            return sb.ToString();
        }

        /// <summary>
        /// Formats counts as "key n" pairs, or "none" for an empty dictionary.
        /// </summary>
        private static string Join<T>(Dictionary<T, int> d)
        {
            var parts = new List<string>();
            foreach (var kv in d) parts.Add(kv.Key + " " + kv.Value);
            return parts.Count > 0 ? string.Join(", ", parts) : "none";
        }

        /// <summary>
        /// Console handler: args[1] is the subcommand, and no subcommand means status.
        /// </summary>
        internal static string Command(string[] args)
        {
            var p = Player.m_localPlayer;
            string sub = args.Length > 1 ? args[1].ToLowerInvariant() : "status";
            switch (sub)
            {
                case "release":
                    return Release();
                case "status":
                    return Status(p, true) + "\nrevive:" + (WispPowers.ReviveLeft(p) > 0f ? "resting " + (WispPowers.ReviveLeft(p) / 60f).ToString("0.0") + " min" : "ready") + "; soul perks: " + string.Join(", ", WispPowers.Perks(WispSoul.Worn(p)));
                case "revive":
                    return WispPowers.ResetRevive(p);
                case "reroll":
                    return WispPowers.Reroll(p);
                case "labels":
                    s_labels = !s_labels; return "Wisp labels " + (s_labels ? "on" : "off");
                case "log":
                    // Flips the config value itself, so the change carries over to the saved
                    // settings.
                    if (Plugin.LogWisps != null) Plugin.LogWisps.Value = !Plugin.LogWisps.Value;
                    return "Wisp debug log " + (Dbg ? "on" : "off") + " (BepInEx/LogOutput.log, lines start with 'wisp debug:')";
                case "guide":
                    // A zero timer makes the next Tick outside a building call TryGuide.
                    s_nextGuide = 0f;
                    return "A guide will try to start now (needs a dungeon, runestone or rare plant 40-160 m away).";
                case "spawn":
                    if (p == null) return "No player.";
                    // An optional count is clamped to 1 to 20; a missing or unparsable one spawns
                    // a single wisp.
                    int n = args.Length > 2 && int.TryParse(args[2], out int k) ? Mathf.Clamp(k, 1, 20) : 1;
                    for (int i = 0; i < n; i++) Spawn(p, null, false);
                    return "Spawned " + n + " wisp(s).";
                case "bond":
                    if (p == null) return "No player.";
                    if (BondedSaved(p)) return "Your Wisp slot already holds a soul.";
                    Wisp near = null; float nearDist = 1e9f;
                    foreach (var w in s_wisps)
                        if (!w.Bonded && !w.Freed && !w.Guide && w.Goal != Goal.Leave)
                        { float d = Vector3.Distance(w.T.position, p.transform.position); if (d < nearDist) { nearDist = d; near = w; } }
                    if (near == null) return "No wisp around to bond with.";
                    // Only sets trust to 20; the bond itself happens in Step, with the same checks
                    // and the same WispSoul.Give call as a natural bond.
                    near.Trust = 20f;
                    return "Wisp #" + near.Id + " (" + nearDist.ToString("0") + " m away) will bond now.";
                default:
                    return "selnovia wisp status | labels | log | guide | spawn [n] | bond | release | revive | reroll";
            }
        }

        /// <summary>
        /// Smooth drift from Perlin noise, one sample per axis, centred by subtracting 0.5 and
        /// scaled to about plus or minus amt.
        /// </summary>
        private static Vector3 Wobble(Wisp w, float amt)
        {
            float t = Time.time * 0.6f + w.Seed;
            return new Vector3(Mathf.PerlinNoise(t, 0.3f) - 0.5f, Mathf.PerlinNoise(0.7f, t) - 0.5f, Mathf.PerlinNoise(t, 5.1f) - 0.5f) * 2f * amt;
        }

        /// <summary>
        /// Returns the first point of that kind inside the radius in scan order, not the nearest
        /// one.
        /// </summary>
        private static Poi Near(string kind, Vector3 at, float r)
        {
            foreach (var poi in s_pois) if (poi.Kind == kind && poi.T != null && Vector3.Distance(poi.T.position, at) < r) return poi;
            return null;
        }

        /// <summary>
        /// Falls back to 2 m below the point when no ground height is available, which keeps the
        /// ground clamp from lifting the wisp.
        /// </summary>
        private static float GroundAt(Vector3 p)
        {
            float g;
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out g) ? g : p.y - 2f;
        }

        private static float Hue(Color c) { Color.RGBToHSV(c, out float h, out float s, out float v); return h; }

        private static bool BondedSaved(Player p) { return WispSoul.Worn(p) != null; }

        /// <summary>
        /// Example: about 15% of wisps get a pale saturation of 0.2 to 0.35, the rest 0.55 to 0.85,
        /// always at full value and any hue.
        /// </summary>
        private static Color RandomColor()
        {
            float h = UnityEngine.Random.value;
            float s = UnityEngine.Random.value < 0.15f ? UnityEngine.Random.Range(0.2f, 0.35f) : UnityEngine.Random.Range(0.55f, 0.85f);
            return Color.HSVToRGB(h, s, 1f);
        }

        /// <summary>
        /// Turns a soul back into a free wisp that flies off: the bonded wisp when the soul was
        /// worn, otherwise a new one.
        /// </summary>
        internal static void Free(Player p, Color col, bool wasWorn)
        {
            if (p == null) return;
            Wisp w = wasWorn ? s_wisps.Find(x => x.Bonded) : null;
            if (w == null)
            {
                if (s_bodyMat == null) Build();
                Spawn(p, null, false);
                // Spawn appends, so the last entry is the new wisp; it is placed in front of the
                // player at full alpha so it shows at once.
                w = s_wisps[s_wisps.Count - 1];
                w.T.position = p.transform.position + Vector3.up * 1.5f + p.transform.forward;
                w.Alpha = 1f;
            }
            w.Bonded = false; w.Guide = false; w.Freed = true; w.Col = col;
            w.Go.name = "CB_WispFreed";
            SetMood(w, Mood.Playful, 2.5f);
            Vector3 away = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            // Flee gives the freed wisp the 7 m/s speed, and Think returning early for freed wisps
            // keeps this target.
            w.Goal = Goal.Flee; w.Focus = null;
            // Heads 35 m away in a random direction and 18 m up, fading once the 2.5 s Playful
            // mood runs out.
            w.Target = p.transform.position + away * 35f + Vector3.up * 18f;
            p.Message(MessageHud.MessageType.Center, "The wisp is free");
            Plugin.Log.LogInfo("mythic wisps: a wisp soul was released");
            w.Why = "released";
            Log(w, "released (" + (wasWorn ? "from the Wisp slot" : "from the bag") + "), flying to " + Fmt(w.Target));
        }

        /// <summary>
        /// Takes the worn soul out of the inventory and frees the bonded wisp in its colour.
        /// </summary>
        public static string Release()
        {
            var p = Player.m_localPlayer;
            var item = WispSoul.Worn(p);
            if (item == null) return "You have no Wisp Soul in your Wisp slot.";
            Color col = WispSoul.ColorOf(item);
            // The item is removed before Free, and Free clears Bonded, so Think's bonded branch
            // never sees the empty slot and fades the wisp as sleepy instead.
            p.GetInventory().RemoveItem(item);
            Free(p, col, true);
            return "Your wisp's soul drifts free.";
        }
    }
}
