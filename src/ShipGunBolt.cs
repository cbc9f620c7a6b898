/*
 * Registers the ship bolts, draws bolts from a ship's container, and fires them as turret-type
 * projectiles with recoil, smoke, flash and impact effects. Fire looks up the bolt item, fills the
 * cached firing and impact effect prefabs through Fx, spawns the projectile and configures its hit
 * data; impact, splash and explosion visuals go through Impact, Bubbles, Burst and Burst1. Effect
 * lookups and the smoke texture are static caches that are built once and shared by every shot. A
 * Harmony postfix on Ship.Awake adds the gun deck and self-righting components to each ship, plus
 * extra behaviour for enemy vessels.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia
{
    /// <summary>Ship guns: bolt registration, ammunition from the ship's storage, firing and impact effects.</summary>
    public static class ShipGuns
    {
        /// <summary>
        /// Item prefab name that BoltData looks up in ObjectDB; every shot's damage, velocity and
        /// projectile come from this item.
        /// </summary>
        public const string BoltPrefab = "CB_ShipBolt";
        public const float ArcYaw = 60f, ArcPitch = 30f, Range = 110f, Cooldown = 2.5f;

        /// <summary>
        /// Meant as a one-shot handler for PrefabManager.OnVanillaPrefabsAvailable.
        /// </summary>
        public static void RegisterBolt()
        {
            // The finally block unsubscribes even when Register throws, so a failed registration
            // is logged once and is not retried on later events.
            try { ShipBolts.Register(); }
            catch (Exception e) { Plugin.Log.LogError("ship guns: " + e); }
            finally { PrefabManager.OnVanillaPrefabsAvailable -= RegisterBolt; }
        }

        internal static ShipGun s_manned;
        internal const string TakeRpc = "CB_ShipBoltTake", AutoRpc = "CB_ShipGunAuto", AimRpc = "CB_ShipGunAim";
        static readonly List<GameObject> s_waterBoom = new List<GameObject>();

        /// <summary>
        /// Returns the number of guns per side. Known hull names decide first, checked in this
        /// order; otherwise the float collider's scaled length decides.
        /// </summary>
        internal static int PerSide(Ship ship)
        {
            string n = Utils.GetPrefabName(ship.gameObject).ToLowerInvariant();
            if (n.Contains("ashlands") || n.Contains("drakkar")) return 3;
            if (n.Contains("karve")) return 1;
            if (n.Contains("vikingship") || n.Contains("longship")) return 2;
            BoxCollider col = ship.m_floatCollider;
            // Example: a collider 8 long on a transform scaled 1.5 gives 12, which is over 11, so
            // 2 guns. With no collider, 10 is assumed, which gives 1.
            float len = col != null ? col.size.z * col.transform.lossyScale.z : 10f;
            return len > 18f ? 3 : len > 11f ? 2 : len > 6f ? 1 : 0;
        }

        /// <summary>
        /// The ship's storage is the first Container found on the ship or its children; Bolts and
        /// TakeBolt both read ammunition from it.
        /// </summary>
        internal static Container Storage(Ship ship) { return ship.GetComponentInChildren<Container>(); }

        /// <summary>
        /// Sums the stack sizes of every item whose drop prefab name is one of the bolt tiers, so
        /// all tiers count together. Returns 0 with no storage.
        /// </summary>
        internal static int Bolts(Ship ship)
        {
            Container pile = Storage(ship);
            Inventory inv = pile != null ? pile.GetInventory() : null;
            if (inv == null) return 0;
            int n = 0;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it.m_dropPrefab != null && ShipBolts.IndexOf(it.m_dropPrefab.name) >= 0) n += it.m_stack;
            return n;
        }

        /// <summary>
        /// Removes one bolt, preferring the requested tier and otherwise the tier ShipBolts.Best
        /// picks. Returns false when nothing could be taken.
        /// </summary>
        internal static bool TakeBolt(Ship ship, int tier = -1)
        {
            Container pile = Storage(ship);
            Inventory inv = pile != null ? pile.GetInventory() : null;
            if (inv == null) return false;
            // An out-of-range tier, including the default -1, falls back to the best tier on
            // board. A negative result from Best means no usable bolt.
            if (tier < 0 || tier >= ShipBolts.Tiers.Length) tier = ShipBolts.Best(ship);
            if (tier < 0) return false;
            // One bolt is taken from the first matching stack, and the loop is left at once, so it
            // never continues over the inventory it just changed.
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == ShipBolts.Tiers[tier].Prefab)
                { inv.RemoveItem(it, 1); return true; }
            // The requested tier wasn't found, so the best available tier is tried instead.
            int any = ShipBolts.Best(ship);
            if (any < 0) return false;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it.m_dropPrefab != null && it.m_dropPrefab.name == ShipBolts.Tiers[any].Prefab)
                { inv.RemoveItem(it, 1); return true; }
            return false;
        }

        /// <summary>
        /// Returns the shared item data of the bolt prefab, or null before ObjectDB exists or when
        /// the prefab isn't registered.
        /// </summary>
        internal static ItemDrop.ItemData BoltData()
        {
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(BoltPrefab) : null;
            return p != null ? p.GetComponent<ItemDrop>().m_itemData : null;
        }

        static EffectList s_shoot;       // ballista firing sound
        static GameObject[] s_boom;      // valheim_catapult's stone-break sounds
        /// <summary>
        /// Set before any lookup is made, so Fx runs its search only once per session, even when
        /// some effects aren't found.
        /// </summary>
        static bool s_lookedFx;
        /// <summary>
        /// Fills the effect caches. The firing sound comes from the turret piece, and the land and
        /// water hit effects come from the first catapult prefab that has a projectile.
        /// </summary>
        static void Fx()
        {
            if (s_lookedFx) return;
            s_lookedFx = true;
            GameObject turret = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_turret") : null;
            s_shoot = turret != null && turret.GetComponent<Turret>() != null ? turret.GetComponent<Turret>().m_shootEffect : null;
            var impacts = new List<GameObject>();
            foreach (GameObject p in ZNetScene.instance.m_prefabs)
            {
                Catapult c = p != null ? p.GetComponent<Catapult>() : null;
                if (c == null || c.m_projectile == null) continue;
                foreach (var e in c.m_projectile.m_hitEffects.m_effectPrefabs)
                    if (e != null && e.m_prefab != null) impacts.Add(e.m_prefab);   // stone break, sparks, the works
                foreach (var e in c.m_projectile.m_hitWaterEffects.m_effectPrefabs)
                    if (e != null && e.m_prefab != null) s_waterBoom.Add(e.m_prefab);
                // Only one catapult is used, so its effects are not added twice.
                break;
            }
            // Extra named impact prefabs are added where the scene has them; missing names are
            // skipped.
            foreach (string n in new[] { "vfx_RockHit", "vfx_rock_destroyed", "sfx_rock_destroyed", "vfx_HitSparks",
                                         "sfx_bomb_explode", "vfx_bomb_explode", "fx_catapult_hit", "sfx_ballista_hit", "vfx_explosion" })
            {
                GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(n) : null;
                if (g != null) impacts.Add(g);
            }
            s_boom = impacts.ToArray();
            Plugin.Log.LogInfo("ship guns: firing effect " + (s_shoot != null ? "found" : "missing")
                + ", impact effects: " + string.Join(", ", impacts.ConvertAll(g => g.name)));
        }

        /// <summary>
        /// Returns the bolt projectile's gravity, for aim prediction elsewhere, or 0 when the item
        /// or projectile is missing.
        /// </summary>
        internal static float BoltGravity()
        {
            ItemDrop.ItemData it = BoltData();
            var p = it != null && it.m_shared.m_attack.m_attackProjectile != null ? it.m_shared.m_attack.m_attackProjectile.GetComponent<Projectile>() : null;
            return p != null ? p.m_gravity : 0f;
        }

        /// <summary>
        /// Spawns one bolt and the firing feedback. The tier is clamped into range, so 7 with four
        /// tiers becomes 3 and -1 becomes 0. Nothing happens without bolt item data.
        /// </summary>
        internal static void Fire(Vector3 from, Vector3 dir, Character shooter, Ship ship = null, int tier = 1)
        {
            ItemDrop.ItemData it = BoltData();
            ShipBolts.Tier st = ShipBolts.Tiers[Mathf.Clamp(tier, 0, ShipBolts.Tiers.Length - 1)];
            if (it == null || it.m_shared.m_attack.m_attackProjectile == null) return;
            // Must run before s_shoot and s_boom are read, because they stay empty until Fx has
            // filled them.
            Fx();
            Quaternion rot = Quaternion.LookRotation(dir);
            if (s_shoot != null) s_shoot.Create(from, rot);
            Smoke(from, dir);
            if (GameCamera.instance != null) GameCamera.instance.AddShake(from, 25f, 2.2f, false);
            // The hull rocks on recoil: torque across the shot.
            if (ship != null && ship.m_nview != null && ship.m_nview.IsOwner() && ship.m_body != null)
            {
                // The flattened reverse of the shot crossed with up gives a horizontal axis, so
                // the hull rolls away from the shot. A near-vertical shot leaves too little
                // sideways length and gives no recoil.
                Vector3 side = -dir; side.y = 0f;
                if (side.sqrMagnitude > 0.01f) Rock(ship.m_body, Vector3.Cross(Vector3.up, side.normalized) * 0.015f);
            }

            // The projectile comes from the bolt item's attack, placed at the muzzle and facing
            // the shot.
            GameObject go = UnityEngine.Object.Instantiate(it.m_shared.m_attack.m_attackProjectile, from, rot);
            Projectile p = go.GetComponent<Projectile>();
            if (p != null)
            {
                // Raises the area of effect to at least 1.8 but never lowers a larger one.
                p.m_aoe = Mathf.Max(p.m_aoe, 1.8f);
                if (s_boom != null)
                    foreach (GameObject g in s_boom)    // in their own lists, so impact() runs them too
                        p.m_hitEffects.m_effectPrefabs = Append(p.m_hitEffects.m_effectPrefabs, g);
                foreach (GameObject g in s_waterBoom)   // the splash, where it lands in the drink
                    p.m_hitWaterEffects.m_effectPrefabs = Append(p.m_hitWaterEffects.m_effectPrefabs, g);
                // Records the tier on the spawned bolt so later code can tell which kind of bolt
                // it is.
                go.AddComponent<ShipBoltMark>().Tier = tier;    // paints the heavier tiers' feedback
            }

            // hit data: a bolt-shaped turret hit
            var hit = new HitData
            {
                m_toolTier = (short)it.m_shared.m_toolTier,
                m_pushForce = it.m_shared.m_attackForce,
                m_backstabBonus = it.m_shared.m_backstabBonus,
                m_staggerMultiplier = it.m_shared.m_attack.m_staggerMultiplier,
                m_blockable = it.m_shared.m_blockable,
                m_dodgeable = it.m_shared.m_dodgeable,
                m_skill = it.m_shared.m_skillType,
                m_itemWorldLevel = (byte)Game.m_worldLevel,
                m_hitType = HitData.HitType.Turret,
            };
            // Starts from the item's own damage, then scales all of it by 1.6 times the tier
            // multiplier.
            hit.m_damage.Add(it.GetDamage(), 1);
            hit.m_damage.Modify(1.6f * st.Mult);
            // The bonuses below all use this total taken before any of them is added, so they
            // don't build on each other. Example: a total of 100 gives pierce +20, spirit +50 and
            // fire +30.
            float tot = hit.m_damage.GetTotalDamage();
            // Each heavier bolt is its own thing, not just more of the same.
            if (st.Pierce) { hit.m_damage.m_pierce += tot * 0.2f; hit.m_toolTier = (short)Mathf.Max(hit.m_toolTier, 3); }
            if (st.Spirit) hit.m_damage.m_spirit += tot * 0.5f;
            if (st.Fire) hit.m_damage.m_fire += tot * 0.3f;   // ignition lives in the impact
            if (st.Heavy) hit.m_pushForce *= 1.5f;
            // The push force is tripled for every tier, so a heavy bolt ends at 1.5 × 3 = 4.5
            // times the item's attack force.
            hit.m_pushForce *= 3f;
            hit.m_staggerMultiplier *= 3f;

            // The bolt inherits only the ship's horizontal velocity, so the ship bobbing up and
            // down doesn't lift or drop the shot.
            Vector3 lin = ship != null && ship.m_body != null ? new Vector3(ship.m_body.linearVelocity.x, 0f, ship.m_body.linearVelocity.z) : Vector3.zero;
            IProjectile ip = go.GetComponent<IProjectile>();
            if (ip != null) ip.Setup(shooter, dir * it.m_shared.m_attack.m_projectileVel + lin, 10f, hit, null, it);
        }

        /// <summary>
        /// Adds an instant spin change that ignores mass. The spin is skipped while the body is
        /// already rolling faster than 0.12 rad/s about a horizontal axis or tilted more than 8°,
        /// so recoil and impacts can't keep adding to each other.
        /// </summary>
        static void Rock(Rigidbody rb, Vector3 spin)
        {
            Vector3 w = rb.angularVelocity;
            float roll = new Vector2(w.x, w.z).magnitude;
            float tilt = Vector3.Angle(rb.transform.up, Vector3.up);
            if (roll > 0.12f || tilt > 8f) return;   // no pogo-sticking the ship up or over
            rb.AddTorque(spin, ForceMode.VelocityChange);
        }

        /// <summary>
        /// Returns a new array with one enabled entry for g added; a null array counts as empty,
        /// and a null prefab returns the input unchanged.
        /// </summary>
        static EffectList.EffectData[] Append(EffectList.EffectData[] arr, GameObject g)
        {
            if (g == null) return arr;
            var l = new List<EffectList.EffectData>(arr ?? new EffectList.EffectData[0]);
            l.Add(new EffectList.EffectData { m_prefab = g, m_enabled = true });
            return l.ToArray();
        }

        static Texture2D s_puff;
        /// <summary>Smoke and a muzzle flash, burst at the ballista itself.</summary>
        static void Smoke(Vector3 at, Vector3 dir)
        {
            // The puff texture is built once: a white disc whose alpha falls from the centre to 0
            // at the edge and is broken up by Perlin noise. Burst reuses this texture as well.
            if (s_puff == null)
            {
                s_puff = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                Color[] cs = new Color[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Maps the pixel centre to -1..1. For example x = 31 gives 0.96875, so the
                        // corners have d > 1 and clamp to alpha 0.
                        float dx = (x + 0.5f) / 32f * 2f - 1f, dy = (y + 0.5f) / 32f * 2f - 1f;
                        float d = dx * dx + dy * dy;
                        cs[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) * (0.6f + 0.4f * Mathf.PerlinNoise(x * 0.3f, y * 0.3f))));
                    }
                s_puff.SetPixels(cs); s_puff.Apply();
            }

            var go = new GameObject("cb_ship_gun_smoke");
            go.transform.position = at;
            go.transform.rotation = Quaternion.LookRotation(dir);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped first because the added system starts playing, and Unity refuses some
            // main-module changes, such as the duration, while a system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.73f, 0.7f, 0.7f), new Color(0.45f, 0.44f, 0.42f, 0.6f));
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.05f);   // smoke doesn't fall; it drifts
            main.maxParticles = 40;
            // No steady emission: all 26 particles come out in a single burst at time 0.
            var emission = ps.emission; emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)26) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 22f; shape.radius = 0.15f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 2.4f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = s_puff };
            ps.Play();
            // Three seconds is longer than the 2.4 s longest particle life, so the object is only
            // removed after the smoke is gone.
            UnityEngine.Object.Destroy(go, 3f);

            // A flash at the muzzle, for the instant the smoke hasn't climbed yet.
            var fl = new GameObject("cb_ship_gun_flash") { transform = { position = at } };
            Light l = fl.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(1f, 0.75f, 0.4f); l.range = 9f; l.intensity = 4f;
            UnityEngine.Object.Destroy(fl, 0.12f);
        }

        /// <summary>Where the bolt hits: shake, burst, flash and a push on the bodies nearby.</summary>
        internal static void Impact(Vector3 at, Vector3 normal, bool water, int tier = 1)
        {
            var st = ShipBolts.Tiers[Mathf.Clamp(tier, 0, ShipBolts.Tiers.Length - 1)];
            if (GameCamera.instance != null) GameCamera.instance.AddShake(at, 30f, 3f, false);
            Burst(at, normal, water);

            // A hot core, then a wave of pressure: ships nearby rock (and burn, for fire bolts), loose bodies are thrown.
            var fl = new GameObject("cb_bolt_flash") { transform = { position = at + normal * 0.5f } };
            Light l = fl.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(1f, 0.7f, 0.35f); l.range = 12f; l.intensity = 5f;
            UnityEngine.Object.Destroy(fl, 0.15f);
            foreach (Collider c in Physics.OverlapSphere(at, 6f))
            {
                Rigidbody rb = c.attachedRigidbody;
                // Only non-kinematic rigidbodies react, because forces do nothing on kinematic
                // ones.
                if (rb == null || rb.isKinematic) continue;
                var z = rb.GetComponent<ZNetView>();
                if (z != null && !z.IsOwner()) continue;   // that owner's in here too; local forces on a remote body do nothing
                if (rb.GetComponent<Ship>() != null)
                {
                    Vector3 side = rb.worldCenterOfMass - at; side.y = 0f;
                    // Closeness runs from 1 at the hull's bounds to 0 at 6 m. Example: bounds 1.5
                    // m away give 0.75, so a normal bolt spins by 0.04 × 0.75 = 0.03.
                    float near = 1f - Mathf.Clamp01(Vector3.Distance(rb.ClosestPointOnBounds(at), at) / 6f);
                    if (side.sqrMagnitude > 0.01f)
                        Rock(rb, Vector3.Cross(Vector3.up, side.normalized) * (st.Heavy ? 0.07f : 0.04f) * near);
                    // Fire bolts set a ship alight only on land hits and only within about 4.2 m,
                    // where near is above 0.3.
                    if (st.Fire && !water && near > 0.3f) ShipBolts.Ignite(rb.GetComponent<Ship>(), at, 12f);
                }
                else
                    rb.AddExplosionForce(rb.mass * 4f, at, 6f, 0.5f, ForceMode.Impulse);
            }
        }

        /// <summary>One instant of particles from a fixed angle: used for the puff, the splash, and each debris lump.</summary>
        static ParticleSystem Burst1(GameObject go, Material mat, int count, float life0, float life1, float sp0, float sp1,
            float sz0, float sz1, Color c0, Color c1, float grav, float angle)
        {
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(sp0, sp1);
            main.startSize = new ParticleSystem.MinMaxCurve(sz0, sz1);
            main.startColor = new ParticleSystem.MinMaxGradient(c0, c1);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = new ParticleSystem.MinMaxCurve(grav);
            // Ten spare slots beyond the burst count, so no particle of the burst is dropped.
            main.maxParticles = count + 10;
            var em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = angle; shape.radius = 0.4f;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            return ps;
        }

        /// <summary>
        /// Keeps the colour white and fades alpha from 0.9 to 0, so the start colour shows and then
        /// fades out.
        /// </summary>
        static Gradient Fade()
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        static void Burst(Vector3 at, Vector3 normal, bool water)
        {
            // Smoke is the only place that builds the puff texture, so calling it here also sets
            // off a smoke puff and muzzle flash at the impact point.
            if (s_puff == null) Smoke(at, normal);   // the puff texture

            var go = new GameObject("cb_bolt_impact");
            go.transform.position = at;
            // A near-zero normal falls back to straight up, because LookRotation needs a
            // direction.
            go.transform.rotation = Quaternion.LookRotation(normal.sqrMagnitude > 0.01f ? normal : Vector3.up);
            var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = s_puff };

            // Water throws more, faster particles in a narrow 18° cone, like a column of spray;
            // land gives a wider 38° brown dust cloud with less gravity.
            ParticleSystem puff = water
                ? Burst1(go, mat, 60, 0.8f, 2f, 5f, 13f, 0.6f, 1.8f,
                    new Color(0.85f, 0.93f, 1f, 0.85f), new Color(0.6f, 0.75f, 0.85f, 0.7f), 1.2f, 18f)
                : Burst1(go, mat, 45, 0.9f, 2.2f, 4f, 11f, 0.7f, 2f,
                    new Color(0.55f, 0.47f, 0.38f, 0.85f), new Color(0.35f, 0.3f, 0.25f, 0.8f), 0.6f, 38f);
            var szp = puff.sizeOverLifetime;
            szp.enabled = true;
            szp.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 2f)));
            var colp = puff.colorOverLifetime;
            colp.enabled = true;
            colp.color = Fade();
            puff.Play();

            // Chunks fly off on land only: a splash is the splash.
            if (!water)
            {
                var d = new GameObject("debris");
                d.transform.SetParent(go.transform, false);
                // The debris uses an untextured material of its own, so the chunks draw as small
                // solid squares that fall quickly under 2.2 gravity.
                Burst1(d, new Material(Shader.Find("Sprites/Default")), 30, 0.8f, 1.6f, 6f, 14f, 0.08f, 0.25f,
                    new Color(0.3f, 0.26f, 0.22f), new Color(0.22f, 0.2f, 0.18f), 2.2f, 45f).Play();
            }

            // The shockwave: one quad laid flat, thrown wide while it fades. World simulation, so it
            // stays where the bolt hit.
            var ring = new GameObject("ring");
            ring.transform.position = at + Vector3.up * 0.1f;
            // Keeping the world position keeps the 0.1 m lift above the hit point, and the parent
            // lets the root's destruction remove the ring too.
            ring.transform.SetParent(go.transform, true);
            var ringPs = Burst1(ring, mat, 1, 0.5f, 0.5f, 0f, 0f, 1f, 1f,
                water ? new Color(0.9f, 0.95f, 1f, 0.6f) : new Color(0.7f, 0.62f, 0.5f, 0.6f),
                water ? new Color(0.9f, 0.95f, 1f, 0.6f) : new Color(0.7f, 0.62f, 0.5f, 0.6f), 0f, 0f);
            // With the shape off, the single particle starts at the emitter's origin instead of
            // somewhere in a cone.
            var ringShape = ringPs.shape; ringShape.enabled = false;
            var ringSz = ringPs.sizeOverLifetime;
            ringSz.enabled = true;
            // Grows from 14 × 0.1 = 1.4 to 14 units over its 0.5 s life, laid flat by the
            // horizontal billboard.
            ringSz.size = new ParticleSystem.MinMaxCurve(14f, new AnimationCurve(new Keyframe(0f, 0.1f), new Keyframe(1f, 1f)));
            var ringCol = ringPs.colorOverLifetime;
            ringCol.enabled = true;
            ringCol.color = Fade();
            ring.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            ringPs.Play();

            // Destroying the root after 3 s also removes the debris and ring children.
            UnityEngine.Object.Destroy(go, 3f);
        }

        /// <summary>A splash on the water's surface above the given point.</summary>
        internal static void Bubbles(Vector3 at)
        {
            // Fx must have run, or s_waterBoom is still empty.
            Fx();
            at.y = ZoneSystem.instance.m_waterLevel;   // the splash sits on the surface
            // Each cached water-hit effect has an independent 50% chance to play, so repeated
            // splashes vary.
            foreach (GameObject g in s_waterBoom)
                if (g != null && UnityEngine.Random.value < 0.5f)
                    UnityEngine.Object.Instantiate(g, at, Quaternion.identity);  // splash sound and puffs
            // Reuses the water version of the impact burst, facing straight up.
            Burst(at, Vector3.up, true);
        }

        /// <summary>Living, untamed monsters; players and animals don't count as foes.</summary>
        internal static bool IsTarget(Character c)
        {
            // Dead, player, tamed and AnimalsVeg characters are rejected, and only characters
            // whose base AI is a MonsterAI pass.
            return c != null && !c.IsDead() && !c.IsPlayer() && !c.IsTamed()
                && (c.GetBaseAI() is MonsterAI) && c.m_faction != Character.Faction.AnimalsVeg;
        }
    }

    /// <summary>Every ship gets a gun deck and self-righting; enemy vessels get their own behaviour.</summary>
    [HarmonyPatch(typeof(Ship), "Awake")]
    public static class ShipGunsAdd
    {
        /// <summary>
        /// Runs after every Ship.Awake. Each component is added only if missing, so a ship never
        /// ends up with two copies.
        /// </summary>
        [HarmonyPostfix]
        static void Postfix(Ship __instance)
        {
            if (__instance.GetComponent<ShipGunDeck>() == null) __instance.gameObject.AddComponent<ShipGunDeck>();
            if (__instance.GetComponent<ShipUpright>() == null) __instance.gameObject.AddComponent<ShipUpright>();
            if (EnemyShips.IsEnemy(__instance))
            {
                if (__instance.GetComponent<EnemyShip>() == null) __instance.gameObject.AddComponent<EnemyShip>();
                if (__instance.GetComponent<EnemyShipGhost>() == null) __instance.gameObject.AddComponent<EnemyShipGhost>();
                // Only ships that EnemyShips.IsEnemy accepts get the enemy components and this
                // extra setup.
                EnemyShips.MakeDistant(__instance);
            }
        }
    }
}
