/*
 * Fits ballistas onto a ship and runs them each frame. When a ship starts, ShipGunDeck lays out
 * rows of guns by casting rays at its own deck and builds each gun from a stripped copy of the
 * turret model. It also registers three RPCs: taking a bolt from storage, setting a gun's target
 * mode in the ZDO under "cb_gun_mode_" plus the gun's index, and sharing a gun's aim. Each
 * ShipGun's Update does one of three things: it follows the camera while this client mans it,
 * follows an aim sent by another client, or, on the ship's owner, picks a target every half
 * second, leads it and fires. The static ShipGuns.s_manned holds the one gun this client mans.
 * ShipGunTouch passes interaction and hover text from the gun's collider to its ShipGun.
 */
using System.Collections.Generic;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using static ItemDrop;

namespace Selnovia
{
    // A ship's ballistas: rows along the deck, one gun on each side per row. The model is the game's piece_turret,
    // cloned while inactive so none of its scripts wake, then stripped of scripts, bodies, colliders and particles
    // and hung under the hull. Each gun's spot is found by dropping rays across the beam and taking a level run of
    // deck to stand on.
    public class ShipGunDeck : MonoBehaviour
    {
        internal Ship m_ship;
        internal ZNetView m_nview;
        /// <summary>
        /// Guns in build order, so a gun's Index is its position here; rows add the port gun (side
        /// -1) first, then the starboard one.
        /// </summary>
        internal readonly List<ShipGun> m_guns = new List<ShipGun>();
        /// <summary>
        /// Set as Build begins, so a ship is laid out once even when Build returns early.
        /// </summary>
        bool m_built;
        /// <summary>
        /// The turret prefab, looked up once and shared by every deck; s_looked stays true even if
        /// the lookup found nothing, so a null result is kept.
        /// </summary>
        static GameObject s_look;
        static bool s_looked;
        /// <summary>
        /// Prefab names whose deck profile has been logged, so each ship type logs it only once.
        /// </summary>
        static readonly HashSet<string> s_profiled = new HashSet<string>();

        internal bool Enemy => EnemyShips.IsEnemy(m_ship);

        /// <summary>
        /// The bolt and mode handlers act only on the owner because the owner writes the ZDO and
        /// holds the storage; the other clients send these RPCs to the owner.
        /// </summary>
        void Awake()
        {
            m_ship = GetComponent<Ship>();
            m_nview = GetComponent<ZNetView>();
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.Register<int>("CB_ShipBoltTake", (_, tier) => { if (m_nview.IsOwner()) ShipGuns.TakeBolt(m_ship, tier); });
                m_nview.Register<int, int>("CB_ShipGunAuto", (_, idx, mode) =>
                {
                    if (m_nview.IsOwner()) m_nview.GetZDO().Set("cb_gun_mode_" + idx, mode);
                });
                // a ballista's aim, shown to the other players
                m_nview.Register<int, float, float>("CB_ShipGunAim", (s, idx, yaw, pitch) =>
                {
                    // The aim is sent to Everybody, which includes the sender, so a client ignores
                    // its own broadcast.
                    if (s == ZNet.GetUID()) return;
                    foreach (ShipGun g in m_guns)
                        if (g != null && g.Index == idx) { g.RemoteAim(yaw, pitch); break; }
                });
            }
        }

        void Start()
        {
            // Placement ghosts and ships without a live network view get no guns.
            if (m_nview == null || !m_nview.IsValid() || Player.IsPlacementGhost(gameObject)) return;
            if (!m_built) Build();
        }

        static GameObject Look()
        {
            if (!s_looked)
            {
                s_looked = true;
                s_look = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_turret") : null;
                Plugin.Log.LogInfo("ship guns: ballista look '" + (s_look != null ? s_look.name : "none") + "'");
            }
            return s_look;
        }

        /// <summary>
        /// Adding colliders under a Rigidbody can make Unity recompute its centre of mass and
        /// inertia. Saving them first and restoring them in the finally keeps the hull's handling
        /// the same, even if BuildGuns throws.
        /// </summary>
        void Build()
        {
            m_built = true;
            if (m_ship == null || m_ship.m_floatCollider == null) return;
            Rigidbody body = m_ship.m_body;
            Vector3 com = body != null ? body.centerOfMass : Vector3.zero;
            Vector3 inertia = body != null ? body.inertiaTensor : Vector3.one;
            Quaternion inertiaRot = body != null ? body.inertiaTensorRotation : Quaternion.identity;
            try { BuildGuns(); }
            finally
            {
                if (body != null) { body.centerOfMass = com; body.inertiaTensor = inertia; body.inertiaTensorRotation = inertiaRot; }
            }
        }

        void BuildGuns()
        {
            int perSide = ShipGuns.PerSide(m_ship);
            if (perSide <= 0) return;
            Transform root = transform;
            BoxCollider bc = m_ship.m_floatCollider;
            // The centre of the float box in ship space, moved onto the centreline.
            Vector3 deck = root.InverseTransformPoint(bc.transform.TransformPoint(bc.center));
            deck.x = 0;
            // The float box's size in world units, which serves as the hull's beam (x), height (y)
            // and length (z).
            Vector3 ext = Vector3.Scale(bc.size, bc.transform.lossyScale);
            float halfBeam = ext.x * 0.5f, halfLen = ext.z * 0.5f;
            int idx = 0;
            for (int row = 0; row < perSide; row++)
            {
                // rows spread from ahead to astern
                float z = deck.z + (perSide == 1 ? 0f : Mathf.Lerp(-halfLen * 0.42f, halfLen * 0.42f, (float)row / (perSide - 1)));
                var spots = new Vector3[2];
                float fit = float.MaxValue;
                for (int n = 0; n < 2; n++)
                {
                    int side = n == 0 ? -1 : 1;
                    // First guess: 42% of the half beam out from the centre, at the top of the
                    // float box.
                    Vector3 local = new Vector3(deck.x + side * halfBeam * 0.42f, deck.y + ext.y, z);
                    Vector3 from = root.TransformPoint(local + Vector3.up * 4f);
                    // The highest solid hit on the ship's own colliders becomes the deck height.
                    // It is never lower than the box centre, even if nothing was hit.
                    float strip = deck.y;
                    foreach (RaycastHit hit in Physics.RaycastAll(from, -root.up, 12f))
                        if (hit.collider.transform.IsChildOf(root) && !hit.collider.isTrigger)
                            strip = Mathf.Max(strip, root.InverseTransformPoint(hit.point).y);
                    local.y = strip;
                    // the floor height in steps from the middle outwards, ignoring the guns themselves
                    var samples = new List<float>();
                    // Samples every 0.15 m out to 1.6 half beams, and at least 3 m. A half beam of
                    // 2 m gives samples from 0 to 3.15 m, 22 in all. A sample with no hit keeps
                    // float.MinValue, which means "no floor".
                    for (float d = 0f; d < Mathf.Max(3f, halfBeam * 1.6f); d += 0.15f)
                    {
                        Vector3 f = root.TransformPoint(new Vector3(deck.x + side * d, strip + 3f, z));
                        float h = float.MinValue;
                        // Guns from earlier rows are already in place; skipping them stops their
                        // touch boxes from being read as floor.
                        foreach (RaycastHit hit in Physics.RaycastAll(f, -root.up, 8f))
                            if (!hit.collider.isTrigger && hit.collider.transform.IsChildOf(root)
                                && hit.collider.GetComponentInParent<ShipGun>() == null)
                                h = Mathf.Max(h, root.InverseTransformPoint(hit.point).y);
                        samples.Add(h);
                    }
                    // split the samples into level runs; the outermost run that is long enough and near the deck's
                    // height is the gun's band (a short run right before the floor ends doesn't count)
                    float bandIn = -1f, bandOut = -1f, here = strip;
                    bool pastLedge = false, ledge = false;
                    int start = 0;
                    // A run ends at a missing sample, at a step of more than 0.25 m from the run's
                    // first sample, or at the last sample.
                    for (int j = 1; j <= samples.Count; j++)
                        if (j == samples.Count || samples[j] == float.MinValue || samples[start] == float.MinValue
                            || Mathf.Abs(samples[j] - samples[start]) > 0.25f)
                        {
                            float h = samples[start];
                            // Remembers that a run well below the deck has been passed, so a later
                            // band can be reported as lying past a drop.
                            if (h != float.MinValue && h < strip - 0.3f) ledge = true;
                            // A run that starts away from the middle and ends at the floor's end
                            // or at a gap, at most 5 samples (0.75 m) long, is treated as a rail
                            // or lip.
                            bool shortAtEnd = start > 0 && (j == samples.Count || samples[j] == float.MinValue)
                                && (j - start) * 0.15f < 0.8f;
                            // A band needs at least 3 samples (0.45 m) and a height between 0.6 m
                            // below and 1.6 m above the deck. Later runs overwrite earlier ones,
                            // so the outermost one that qualifies wins.
                            if (h != float.MinValue && !shortAtEnd && (j - start) * 0.15f >= 0.45f
                                && h >= strip - 0.6f && h <= strip + 1.6f)
                            {
                                bandIn = start * 0.15f;
                                bandOut = (j - 1) * 0.15f;
                                here = h;
                                pastLedge = ledge;
                            }
                            start = j;
                        }
                    // bandOut stays -1 when no run qualified; a qualifying run always ends at
                    // least 0.3 m out.
                    if (bandOut > 0f)
                    {
                        // A band starting past 0.3 m is a separate strip: the gun stands 0.45 m in
                        // from its outer edge, but never inside its inner edge (1.2–2.4 m gives
                        // 1.95). A band from the middle is the open deck: the gun goes 0.7 m in
                        // from its edge unless the first guess is further out (half beam 2,
                        // bandOut 3.0 gives 2.3).
                        float outd = bandIn > 0.3f
                            ? Mathf.Max(bandIn, bandOut - 0.45f) : Mathf.Max(Mathf.Abs(local.x - deck.x), bandOut - 0.7f);
                        local.x = deck.x + side * outd;
                        local.y = here;
                        // The smaller outward distance of the row's two sides.
                        fit = Mathf.Min(fit, outd);
                    }
                    else
                    {
                        // No usable band: the first guess stays.
                        fit = Mathf.Min(fit, Mathf.Abs(local.x - deck.x));
                    }
                    // Logged only for the first row's starboard side, once per ship type.
                    if (n == 1 && row == 0 && s_profiled.Add(Utils.GetPrefabName(gameObject)))
                    {
                        var steps = new StringBuilder();
                        for (int s = 0; s < samples.Count; s++)
                            steps.Append(samples[s] == float.MinValue ? " -" : " " + (samples[s] - strip).ToString("0.0"));
                        Plugin.Log.LogInfo(string.Format("ship guns: {0} floor across from the middle (every {1} m, vs the deck):{2}; gun strip {3:0.0}-{4:0.0} m{5}",
                            Utils.GetPrefabName(gameObject), 0.15f, steps, bandIn, bandOut, pastLedge ? " (a ledge past a drop)" : ""));
                    }
                    spots[n] = local;
                }
                // both guns of a row stand at the narrower side's distance out
                for (int n = 0; n < 2; n++)
                {
                    int side = n == 0 ? -1 : 1;
                    Vector3 local = spots[n];
                    // A side that lies further out is pulled in to the narrower side's distance,
                    // so each row is mirrored about the centreline.
                    if (fit < Mathf.Abs(local.x - deck.x)) local.x = deck.x + side * fit;
                    // Row r gets indices 2r and 2r+1. These indices key the ZDO mode and the aim
                    // RPC, so the same layout on every client has to give the same numbering.
                    ShipGun gun = MakeGun(idx++, side, local);
                    if (gun != null) m_guns.Add(gun);
                }
            }
            Plugin.Log.LogInfo(string.Format("ship guns: {0} ballistas on {1} (ship {2:0.0} m long, {3:0.0} m wide; guns at {4} m out)",
                m_guns.Count, Utils.GetPrefabName(gameObject), ext.z, ext.x,
                string.Join(", ", m_guns.ConvertAll(g => Mathf.Abs(g.transform.localPosition.x).ToString("0.0")))));
        }

        ShipGun MakeGun(int idx, int side, Vector3 local)
        {
            // The holder stays fixed on the hull; only the pivot under it turns.
            GameObject holder = new GameObject("cb_ship_ballista_" + idx);
            holder.transform.SetParent(transform, false);
            holder.transform.localPosition = local;
            // facing outwards
            holder.transform.localRotation = Quaternion.LookRotation(new Vector3(side, 0f, 0f), Vector3.up);
            ShipGun gun = holder.AddComponent<ShipGun>();
            gun.Deck = this;
            gun.Index = idx;

            GameObject pivot = new GameObject("pivot");
            pivot.transform.SetParent(holder.transform, false);
            gun.Pivot = pivot.transform;

            GameObject look = Look();
            if (look != null)
            {
                // disable the prefab so Awake never runs on the clone, clone it, strip every one of its scripts,
                // keep the meshes
                bool wasActive = look.activeSelf;
                // Unity creates a clone with the active state of its source, so deactivating the
                // prefab first makes the clone start inactive. The finally restores the prefab
                // even if Instantiate throws.
                look.SetActive(false);
                GameObject part;
                try { part = GameObject.Instantiate(look); }
                finally { look.SetActive(wasActive); }
                Turret turret = part.GetComponent<Turret>();
                // the Turret's eye is looked up by name once the scripts are gone
                string eyeName = turret != null && turret.m_eye != null ? turret.m_eye.name : null;
                // DestroyImmediate removes the scripts before the clone is activated; Destroy
                // waits until the end of the frame, and the scripts would wake on SetActive(true).
                foreach (MonoBehaviour script in part.GetComponentsInChildren<MonoBehaviour>(true)) if (script != null) Object.DestroyImmediate(script);
                foreach (Rigidbody rb in part.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(rb);
                foreach (Collider col in part.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
                // The whole object carrying a particle renderer is removed, not only the renderer.
                foreach (ParticleSystemRenderer ps in part.GetComponentsInChildren<ParticleSystemRenderer>(true)) Object.DestroyImmediate(ps.gameObject);
                part.transform.SetParent(pivot.transform, false);
                part.transform.localPosition = Vector3.zero;
                part.transform.localRotation = Quaternion.identity;
                // about half the size of the standing ballista
                part.transform.localScale = Vector3.one * 0.55f;
                part.SetActive(true);
                // The first child with that name becomes the eye.
                if (eyeName != null)
                    foreach (Transform child in part.GetComponentsInChildren<Transform>(true))
                        if (child.name == eyeName) { gun.Eye = child; break; }
                // turn the model so its eye looks along the pivot's forward
                if (gun.Eye != null)
                {
                    // The eye's heading in pivot space, flattened. If the eye points nearly
                    // straight up or down, the model is left unturned.
                    Vector3 eyeFwd = pivot.transform.InverseTransformDirection(gun.Eye.forward);
                    eyeFwd.y = 0f;
                    if (eyeFwd.sqrMagnitude > 0.01f)
                        part.transform.localRotation = Quaternion.FromToRotation(eyeFwd.normalized, Vector3.forward);
                    Plugin.Log.LogInfo(string.Format("ship guns: model eye '{0}' faced {1}, turned to face out", gun.Eye.name, eyeFwd.normalized));
                }
            }
            // No model or no eye found: a plain eye 0.9 m up and 0.9 m ahead of the pivot.
            if (gun.Eye == null)
            {
                GameObject eye = new GameObject("eye");
                eye.transform.SetParent(pivot.transform, false);
                eye.transform.localPosition = new Vector3(0f, 0.9f, 0.9f);
                gun.Eye = eye.transform;
            }

            // the collider players hover and use
            GameObject touch = new GameObject("touch");
            touch.transform.SetParent(holder.transform, false);
            touch.layer = LayerMask.NameToLayer("piece_nonsolid");
            // A solid box on the holder, not on the pivot, so it stays still while the barrel
            // turns. ShipGunTouch on it receives the player's hover and use.
            BoxCollider bx = touch.AddComponent<BoxCollider>();
            bx.size = new Vector3(1f, 1f, 1.2f);
            bx.center = new Vector3(0f, 0.6f, 0.1f);
            bx.isTrigger = false;
            touch.AddComponent<ShipGunTouch>().Gun = gun;
            return gun;
        }
    }

    // One ballista: manned by the local player, following a remote aim, or aiming and firing by itself on the owner.
    public class ShipGun : MonoBehaviour
    {
        /// <summary>
        /// Stored as ints in the ZDO; ModeNames uses the same order.
        /// </summary>
        const int ModeOff = 0, ModeShips = 1, ModeMonsters = 2, ModeBoth = 3;

        internal ShipGunDeck Deck;
        internal int Index;
        // the point the barrel turns about, and where the bolt leaves from
        internal Transform Pivot, Eye;
        float m_nextShot, m_nextScan, m_nextWobble;
        Character m_target;
        Ship m_targetShip;
        /// <summary>
        /// The target the smoothed velocity, height and aim belong to; a different target resets
        /// them.
        /// </summary>
        UnityEngine.Object m_smoothFor;
        Vector3 m_smoothVel, m_smoothAim;
        Vector2 m_wobble;
        float m_smoothY;
        float m_yaw, m_pitch;
        // a remote aim: the barrel follows its owner's for this long
        float m_remoteYaw, m_remotePitch, m_remoteUntil;
        float m_nextSend;
        /// <summary>
        /// The last aim sent, compared against so that small changes aren't sent.
        /// </summary>
        float m_sentYaw, m_sentPitch;
        /// <summary>
        /// Static, so a single aiming log line per 5 s covers every gun on every ship.
        /// </summary>
        static float s_nextAimLog;
        bool m_haveRemote;

        internal static readonly string[] ModeNames = { "Off", "Ships", "Monsters", "Both" };

        /// <summary>
        /// Each message keeps the gun following for 0.6 s. The sender sends at most every 0.12 s,
        /// so a steady stream holds it without a break.
        /// </summary>
        internal void RemoteAim(float yaw, float pitch)
        {
            m_remoteYaw = yaw; m_remotePitch = pitch; m_haveRemote = true;
            m_remoteUntil = Time.time + 0.6f;
        }

        /// <summary>
        /// Sends at most every 0.12 s, and only when yaw or pitch has moved at least 0.5°. A yaw
        /// going from 10° to 10.3° with the same pitch sends nothing.
        /// </summary>
        void SendAim()
        {
            if (Time.time < m_nextSend || Deck == null || Deck.m_nview == null || !Deck.m_nview.IsValid()) return;
            if (Mathf.Abs(Mathf.DeltaAngle(m_yaw, m_sentYaw)) < 0.5f && Mathf.Abs(Mathf.DeltaAngle(m_pitch, m_sentPitch)) < 0.5f) return;
            m_nextSend = Time.time + 0.12f; m_sentYaw = m_yaw; m_sentPitch = m_pitch;
            Deck.m_nview.InvokeRPC(ZNetView.Everybody, "CB_ShipGunAim", Index, m_yaw, m_pitch);
        }

        void FollowRemote()
        {
            if (!m_haveRemote) return;       // no aim received yet: the barrel stays as it is
            m_yaw = Mathf.MoveTowardsAngle(m_yaw, m_remoteYaw, 160f * Time.deltaTime);
            m_pitch = Mathf.MoveTowardsAngle(m_pitch, m_remotePitch, 110f * Time.deltaTime);
            // Unity's positive x rotation tips forward downward, so pitch is negated to make
            // positive pitch raise the barrel.
            Pivot.localRotation = Quaternion.Euler(-m_pitch, m_yaw, 0f);
        }

        internal int Mode
        {
            // Guns with no valid view and all guns on enemy ships use Both. Otherwise the ZDO
            // decides, and a gun never set starts on Ships.
            get { return Deck.m_nview == null || !Deck.m_nview.IsValid() ? ModeBoth :
                Deck.Enemy ? ModeBoth : Deck.m_nview.GetZDO().GetInt("cb_gun_mode_" + Index, ModeShips); }
        }
        internal bool Auto { get { return Mode != ModeOff; } }

        // the barrel's swing (yaw up to 60 each way, pitch up to 30)
        void AimAt(Vector3 worldDir)
        {
            // Yaw is the heading from atan2(x, z) in the holder's frame and pitch is the asin of
            // the height; a local (1, 0, 1)/√2 gives 45° yaw and 0° pitch. Both callers pass unit
            // vectors.
            Vector3 local = transform.InverseTransformDirection(worldDir);
            float yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -ShipGuns.ArcYaw, ShipGuns.ArcYaw);
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -ShipGuns.ArcPitch, ShipGuns.ArcPitch);
            // elevation a little slower than the swing
            m_yaw = Mathf.MoveTowardsAngle(m_yaw, yaw, 140f * Time.deltaTime);
            m_pitch = Mathf.MoveTowardsAngle(m_pitch, pitch, 90f * Time.deltaTime);
            Pivot.localRotation = Quaternion.Euler(-m_pitch, m_yaw, 0f);
            SendAim();
        }

        bool InArc(Vector3 worldDir)
        {
            // The same limits AimAt clamps to, so any target chosen here can be reached by the
            // barrel.
            Vector3 local = transform.InverseTransformDirection(worldDir.normalized);
            if (local.z <= 0f) return false;     // behind its own mount
            if (Mathf.Abs(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg) > ShipGuns.ArcYaw) return false;
            return Mathf.Abs(Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg) <= ShipGuns.ArcPitch;
        }

        // the tip of the barrel, where its bolt comes from
        Vector3 Muzzle { get { return Eye.position + Eye.forward * 0.4f; } }

        /// <summary>
        /// Returns true only when a bolt was fired. Enemy ships fire without using stock, with a
        /// tier chosen by where they are at sea.
        /// </summary>
        internal bool TryFire(Character shooter)
        {
            if (Time.time < m_nextShot) return false;
            if (!Deck.Enemy && ShipGuns.Bolts(Deck.m_ship) <= 0)
            {
                if (shooter != null && shooter == Player.m_localPlayer)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "No Ship Bolts in the ship's storage");
                // A failed try with no bolts blocks tries for 1 s. Only the local player who tries
                // to fire is told; automatic fire passes null.
                m_nextShot = Time.time + 1f;   // not every update
                return false;
            }
            m_nextShot = Time.time + ShipGuns.Cooldown;
            int tier = Deck.Enemy ? ShipBolts.ForWaters(transform.position) : ShipBolts.Best(Deck.m_ship);
            // The bolt leaves along the barrel's actual heading, not the computed aim.
            ShipGuns.Fire(Muzzle, Pivot.forward, shooter, Deck.m_ship, tier);
            if (!Deck.Enemy) // the bolt comes out of the ship's storage, taken by the ship's owner
            {
                // A non-owner asks the owner, whose handler takes the bolt.
                if (Deck.m_nview.IsOwner()) ShipGuns.TakeBolt(Deck.m_ship, tier);
                else Deck.m_nview.InvokeRPC(Deck.m_nview.GetZDO().GetOwner(), "CB_ShipBoltTake", tier);
            }
            return true;
        }

        /// <summary>
        /// A gun manned here comes first, then a fresh remote aim, then the owner's own aiming.
        /// </summary>
        void Update()
        {
            if (Deck == null || Deck.m_nview == null || !Deck.m_nview.IsValid()) return;
            Player p = Player.m_localPlayer;
            if (ShipGuns.s_manned == this)
            {
                // Walking more than 3.5 m away, or dying, lets go of the gun.
                if (p == null || p.IsDead() || Vector3.Distance(p.transform.position, transform.position) > 3.5f)
                {
                    ShipGuns.s_manned = null;    // stepped away (or died)
                    return;
                }
                AimAt(GameCamera.instance != null ? GameCamera.instance.transform.forward : p.GetLookDir());
                return;
            }
            // A remote aim newer than 0.6 s wins even on the owner, so a player manning the gun
            // elsewhere overrides automatic aim. Non-owners only ever follow.
            if (Time.time < m_remoteUntil || !Deck.m_nview.IsOwner())   // only the owner aims it by itself
            {
                FollowRemote();
                return;
            }
            if (!Auto) return;                   // off: the barrel stays where it was
            // Targets are picked every 0.5 s; between scans the same target is tracked every
            // frame.
            if (Time.time > m_nextScan)
            {
                m_nextScan = Time.time + 0.5f;
                m_target = null; m_targetShip = null;
                bool enemyGun = Deck.Enemy;           // an enemy ship's gun goes after the players
                int mode = Mode;
                bool otherShips = mode == ModeShips || mode == ModeBoth;
                bool monsters = mode == ModeMonsters || mode == ModeBoth;
                float waterLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                // Starting at Range means only targets closer than Range can be chosen.
                float best = ShipGuns.Range;
                if (otherShips)
                {
                    foreach (Ship s in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
                    {
                        if (s == Deck.m_ship || s.m_body == null) continue;
                        // Our guns want enemy ships, and enemy guns want every ship that isn't an
                        // enemy.
                        bool wanted = enemyGun ? !EnemyShips.IsEnemy(s) : EnemyShips.IsEnemy(s);
                        if (!wanted || ShipSinkingCheck.Sinking(s)) continue;
                        if (enemyGun && !s.HasPlayerOnboard()) continue;    // only ships with players aboard
                        Vector3 d = s.m_body.worldCenterOfMass + Vector3.up * 0.4f - Muzzle;
                        if (d.magnitude < best && InArc(d)) { best = d.magnitude; m_targetShip = s; }
                    }
                }
                // Ships come first; characters are searched only when no ship was found. Enemy
                // guns always search for players.
                if (m_targetShip == null && (monsters || enemyGun))
                {
                    best = ShipGuns.Range;
                    foreach (Character c in Character.GetAllCharacters())
                    {
                        bool wanted = enemyGun
                            ? c is Player pl && !pl.IsDead() && !pl.InGhostMode() && EnemyShips.AtSea(pl)
                            : ShipGuns.IsTarget(c);
                        // Characters more than 1 m below the water level are passed over.
                        if (!wanted || c.GetCenterPoint().y < waterLevel - 1f) continue;
                        if (c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetInt(EnemyShips.ZCrew, 0) != 0)
                            continue;                                  // an enemy ship's crew
                        Vector3 d = c.GetCenterPoint() - Muzzle;
                        if (d.magnitude < best && InArc(d)) { best = d.magnitude; m_target = c; }
                    }
                }
                if (Time.time > s_nextAimLog)
                {
                    if (m_target != null || m_targetShip != null)
                    {
                        s_nextAimLog = Time.time + 5f;
                        Plugin.Log.LogInfo(string.Format("ship guns: {0} ballista {1} aiming at {2} ({3:0} m)",
                            enemyGun ? "enemy" : "our", Index,
                            m_target != null ? Utils.GetPrefabName(m_target.gameObject) : "enemy ship " + Utils.GetPrefabName(m_targetShip.gameObject),
                            Vector3.Distance(m_target != null ? m_target.transform.position : m_targetShip.transform.position, Muzzle)));
                    }
                }
            }
            // Between scans a ship that sinks or loses its body is dropped at once.
            if (m_targetShip != null && (m_targetShip.m_body == null || ShipSinkingCheck.Sinking(m_targetShip)))
                m_targetShip = null;
            // Settles slower than it aims, at 40°/s and 30°/s.
            if (m_target == null && m_targetShip == null)
            {
                m_smoothFor = null;
                m_yaw = Mathf.MoveTowardsAngle(m_yaw, 0, 40f * Time.deltaTime);   // nothing in sight: settle home
                m_pitch = Mathf.MoveTowardsAngle(m_pitch, 0, 30f * Time.deltaTime);
                Pivot.localRotation = Quaternion.Euler(-m_pitch, m_yaw, 0f);
                SendAim();
                return;
            }
            ItemData bolt = ShipGuns.BoltData();
            // The bolt's projectile speed, at least 10; 60 if no bolt item is found.
            float speed = bolt != null ? Mathf.Max(10f, bolt.m_shared.m_attack.m_projectileVel) : 60f;
            Vector3 want = m_target != null ? m_target.GetCenterPoint() : m_targetShip.m_body.worldCenterOfMass + Vector3.up * 0.4f;
            Vector3 wantV = m_target != null ? m_target.GetVelocity() : m_targetShip.m_body.linearVelocity;
            UnityEngine.Object targetObj = m_target;
            if (targetObj == null) targetObj = m_targetShip;
            wantV.y = 0f;
            // A new target starts from its own velocity and height, and the aim will snap rather
            // than swing.
            if (targetObj != m_smoothFor) { m_smoothFor = targetObj; m_smoothVel = wantV; m_smoothY = want.y; m_smoothAim = Vector3.zero; }
            float dt = Time.deltaTime;
            // Velocity eases at 2.5 per second. Height eases at 6 per second for characters and
            // 1.5 for ships, so a ship's bobbing doesn't drag the barrel.
            m_smoothVel = Vector3.Lerp(m_smoothVel, wantV, Mathf.Clamp01(2.5f * dt));      // ease the prediction
            m_smoothY = Mathf.Lerp(m_smoothY, want.y, Mathf.Clamp01((m_target != null ? 6f : 1.5f) * dt));
            wantV = m_smoothVel;
            want.y = m_smoothY;
            // lead the target relative to our own ship's motion, and lift for the bolt's drop
            Vector3 ownV = Deck.m_ship != null && Deck.m_ship.m_body != null ? Deck.m_ship.m_body.linearVelocity : Vector3.zero;
            ownV.y = 0f;
            Vector3 relV = wantV - ownV;
            float gravity = ShipGuns.BoltGravity();
            float flight = Vector3.Distance(want, Muzzle) / speed;
            Vector3 aim = want - Muzzle;
            // Three rounds of refining: lead by the relative velocity over the flight time, lift
            // by half g·t², then take the flight time again from the new length. At 60 m and speed
            // 60, the flight is 1 s. With 5 m/s across and a drop of 10 m/s², the aim is 5 m to
            // the side and 5 m up, about 60.4 m long, so the next flight is about 1.007 s.
            for (int k = 0; k < 3; k++)
            {
                aim = want + relV * flight - Muzzle + Vector3.up * (0.5f * gravity * flight * flight);
                flight = aim.magnitude / speed;
            }
            if (Deck.Enemy) // enemy guns wobble a little so they don't hit every time
            {
                // A fresh offset every 2.5 s: up to 1.5° sideways and 1° about the horizontal axis
                // across the aim.
                if (Time.time > m_nextWobble) { m_nextWobble = Time.time + 2.5f; m_wobble = new Vector2(Random.Range(-1.5f, 1.5f), Random.Range(-1f, 1f)); }
                aim = Quaternion.AngleAxis(m_wobble.x, Vector3.up) * Quaternion.AngleAxis(m_wobble.y, Vector3.Cross(aim, Vector3.up).normalized) * aim;
            }
            // smooth the aim direction
            m_smoothAim = m_smoothAim == Vector3.zero ? aim.normalized : Vector3.Slerp(m_smoothAim, aim.normalized, Mathf.Clamp01(8f * dt));
            AimAt(m_smoothAim);
            // Fires once the barrel is within 2.5° of the true aim. An aim more than 2.5° beyond
            // the swing limits leaves the barrel short, so no shot is fired.
            if (Vector3.Angle(Pivot.forward, aim) < 2.5f)
                TryFire(null);
        }

        internal string Hover()
        {
            if (Deck.Enemy) return "Enemy Ballista";
            int bolts = ShipGuns.Bolts(Deck.m_ship);
            string state = ShipGuns.s_manned == this ? "<color=#9be37a>manned by you</color>" : Auto ? "auto" : "off";
            // A negative tier means there is no bolt type to show.
            int tier = ShipBolts.Best(Deck.m_ship); // the type the next shot is made from
            if (tier >= 0) state += ", firing <color=#ffcc66>" + ShipBolts.Tiers[tier].Name + "s</color>";
            // Localize fills in the $KEY_ tokens with the player's bindings.
            return Localization.instance.Localize(string.Format("Ship Ballista ({0}, {1} Ship Bolt{2} in storage)\n", state, bolts, bolts == 1 ? "" : "s")
                + "[<color=yellow><b>$KEY_Use</b></color>] " + (ShipGuns.s_manned == this ? "Leave" : "Man it")
                + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Targets: <color=#ffcc66>" + ModeNames[Mode] + "</color>");
        }

        internal void Use(Player p, bool alt)
        {
            if (Deck.Enemy) return;
            // alt+use cycles the target mode on the ship's owner
            if (alt)
            {
                // Cycles Off, Ships, Monsters, Both and back to Off. The owner writes the new
                // value; the message shows it before the ZDO changes.
                int next = (Mode + 1) % ModeNames.Length;
                Deck.m_nview.InvokeRPC(Deck.m_nview.GetZDO().GetOwner(), "CB_ShipGunAuto", Index, next);
                p.Message(MessageHud.MessageType.Center, "Ballista targets: " + ModeNames[next]);
                return;
            }
            // manning is client-side: use mans the gun, or leaves it if it's already manned by you
            ShipGuns.s_manned = ShipGuns.s_manned == this ? null : this;
            if (ShipGuns.s_manned == this) p.Message(MessageHud.MessageType.Center, "Aim with the camera, attack to fire, E to leave");
        }
    }

    /// <summary>
    /// Sits on a gun's touch box and turns a plain use or alt+use by the local player into
    /// ShipGun.Use; holds and item use are refused.
    /// </summary>
    public class ShipGunTouch : MonoBehaviour, Interactable, Hoverable
    {
        internal ShipGun Gun;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player p) || p != Player.m_localPlayer || Gun == null) return false;
            Gun.Use(p, alt);
            return true;
        }
        public bool UseItem(Humanoid user, ItemData item) { return false; }
        public string GetHoverText() { return Gun != null ? Gun.Hover() : ""; }
        public string GetHoverName() { return "Ship Ballista"; }
        public float GetHoverOffset() { return 0f; }
    }
}
