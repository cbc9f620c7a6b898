using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Selnovia
{
    // Lets a larger companion be ridden: steer with W and mouse, and the companion keeps its
    // own AI otherwise.
    public class CoreMount : MonoBehaviour, IDoodadController
    {
        public bool Ridden { get; private set; }
        private Character m_character;
        private MonsterAI m_ai;
        private ZNetView m_nview;
        private Transform m_seat;
        private Vector3 m_dir;
        private bool m_moving;
        private bool m_run;

        // the player riding it
        public static readonly int ZRider = StringExtensionMethods.GetStableHashCode("cb_rider");

        public static bool Rideable(Character c)
        {
            // Steering drives MonsterAI, so any other AI cannot be ridden.
            if (c == null || !Progression.IsCompanion(c) || !(c.GetBaseAI() is MonsterAI)) return false;
            // fliers count as mounts once they are big enough to hang on to, whatever their
            // height bar says when hovering
            if (c.m_flying || c.IsFlying()) return c.GetHeight() >= 0.6f;
            // serpents have no legs to carry a rider, but their long body is the mount
            string full = Utils.GetPrefabName(c.gameObject);
            if (full == "Serpent" || full == "BonemawSerpent" || full == "Leviathan") return true;
            // Scaled height counts here: height 1 at scale 1.5 is 1.5, which rides. Fliers above
            // use the unscaled height against 0.6.
            return c.GetHeight() * c.transform.lossyScale.y >= 1.4f;
        }

        public static CoreMount For(Character c)
        {
            CoreMount m = c.GetComponent<CoreMount>();
            // One component per creature. AddComponent runs Awake at once, so the seat exists
            // before Mount uses it.
            return m != null ? m : c.gameObject.AddComponent<CoreMount>();
        }

        private void Awake()
        {
            m_character = GetComponent<Character>();
            m_ai = GetComponent<MonsterAI>();
            m_nview = GetComponent<ZNetView>();

            var seat = new GameObject("cb_seat");
            seat.transform.SetParent(transform, false);
            float height = Mathf.Max(0.6f, m_character.GetHeight());
            bool tall = height > 2.2f && !m_character.m_flying;
            // Local position, so it follows the creature. Height 3 gives (0, 2.76, -0.15). Height
            // 1.5 gives (0, 1.275, -0.12). Height is floored at 0.6 first.
            seat.transform.localPosition = new Vector3(0f, height * (tall ? 0.92f : 0.85f), tall ? -0.05f * height : -0.08f * height);
            m_seat = seat.transform;
        }

        private static bool RidesOnHead(Character c)
        {
            string full = Utils.GetPrefabName(c.gameObject);
            return full == "Serpent" || full == "BonemawSerpent";
        }

        // find where the rider actually sits on the creature, so a boar, a goat or a serpent does
        // not have a person floating in the air next to it
        private void PlaceSeat()
        {
            if (m_character.m_visual == null) return;
            m_seatBone = null;

            // a serpent has no saddle, its rider holds on to its head
            if (RidesOnHead(m_character))
            {
                foreach (Transform t in m_character.m_visual.GetComponentsInChildren<Transform>(true))
                {
                    string n = t.name.ToLowerInvariant();
                    if (!n.Contains("head") || n.EndsWith("_end")) continue;
                    m_seatBone = t; break;
                }
                if (m_seatBone != null)
                {
                    m_onShoulder = false; m_onBack = false;
                    FollowBone();
                    return;
                }
            }
            // anything but a big walker with a shoulder rides on its back
            if (m_character.m_flying || !(m_character.GetHeight() > 2.2f) || FindShoulder(m_character.m_visual.transform) == null)
            {
                m_seatBone = FindBack(m_character.m_visual.transform);
                // -1 tells FollowBone to use the height-based lift for a spine bone. BodyBone
                // replaces it with a measured offset of at least 0.2.
                m_backOffset = -1f;
                if (m_seatBone == null) m_seatBone = BodyBone(out m_backOffset);
                if (m_seatBone != null)
                {
                    m_onShoulder = false; m_onBack = true;
                    FollowBone();
                    Plugin.Log.LogInfo($"mount {Utils.GetPrefabName(gameObject)}: riding on bone {m_seatBone.name}");
                    return;
                }
            }
            // a big walking creature like a dvergr master rides on its shoulder, like Freya on Thor
            if (!m_character.m_flying && m_character.GetHeight() > 2.2f)
            {
                m_seatBone = FindShoulder(m_character.m_visual.transform);
                if (m_seatBone != null)
                {
                    m_onShoulder = true; m_onBack = false;
                    FollowBone();
                    Plugin.Log.LogInfo($"mount {Utils.GetPrefabName(gameObject)}: riding on bone {m_seatBone.name}");
                    return;
                }
            }
            bool found = false;
            Bounds b = new Bounds();
            foreach (SkinnedMeshRenderer smr in m_character.m_visual.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!smr.enabled || smr.name.StartsWith("cb_")) continue;
                if (AspectFx.IsEquipment(smr.transform, m_character.m_visual.transform)) continue;
                if (!found) { b = smr.bounds; found = true; }
                else b.Encapsulate(smr.bounds);
            }
            // With no enabled body renderer the seat keeps whatever position it had.
            if (!found) return;

            // back, front and width of its own making
            Vector3 fwd = transform.forward;
            fwd.y = 0f; fwd.Normalize();
            // The bounds are world-aligned, so depth is their extent along the flat facing. Facing
            // +z with size (1, 2, 3) gives 3. Facing diagonally gives (x + z) × 0.707.
            float depth = Mathf.Abs(Vector3.Dot(b.size, new Vector3(Mathf.Abs(fwd.x), 0f, Mathf.Abs(fwd.z))));
            float width = Mathf.Max(b.size.x, b.size.z);

            // a tall upright creature rides high up behind the neck; a ground mount rides
            // up high over the barrel
            bool wyvern = !m_character.m_flying && b.size.y > Mathf.Max(depth, width * 0.8f) * 1.15f;
            // Y is zeroed because b.min.y and b.max.y are already world heights.
            Vector3 ground = new Vector3(transform.position.x, 0f, transform.position.z);
            Vector3 seat;
            if (wyvern) seat = ground + Vector3.up * (b.max.y - 0.2f * b.size.y) - fwd * 0.12f * depth;
            else seat = ground + Vector3.up * (b.min.y + 0.74f * b.size.y) - fwd * 0.08f * depth;

            m_seat.position = seat;
            // Kept in local space so LateUpdate can carry the seat along as the creature moves and
            // turns.
            m_baseLocal = transform.InverseTransformPoint(seat);
        }

        public void Mount(Player p)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            PlaceSeat();
            // Ownership comes first so the ZDO write below is made by the owner. ZRider holds the
            // player ID and goes back to 0 on dismount.
            m_nview.ClaimOwnership();
            m_nview.GetZDO().Set(ZRider, p.GetPlayerID());
            Ridden = true;
            m_moving = false;
            // The steering direction starts at the current facing, so mounting does not turn the
            // creature toward an old heading.
            m_dir = transform.forward;
            p.StartDoodadControl(this);
            p.AttachStart(m_seat, gameObject, false, false, false, "attach_lox", new Vector3(0f, 0.5f, 0f), null);
            p.Message(MessageHud.MessageType.TopLeft, CanLand
                ? $"Riding {Progression.DisplayName(m_character)}. Space to take off / land, {Plugin.RideKey.Value} to get off."
                : $"Riding {Progression.DisplayName(m_character)}. Jump or press {Plugin.RideKey.Value} to get off.");
        }

        public void OnUseStop(Player player)
        {
            Ridden = false;
            m_moving = false;
            // Only the owner clears ZRider. A non-owner stopping leaves the rider ID in place.
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZRider, 0L);
            if (player != null && player.IsAttached()) player.AttachStop();
            if (m_ai != null) m_ai.StopMoving();
        }

        // the rider's input; the creature keeps its own AI for fighting and following when unridden
        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            Vector3 want = lookDir;
            if (!m_character.m_flying && !m_character.IsFlying()) want.y = 0f;   // ground mounts only turn level
            // A near-zero look vector keeps the last direction rather than normalising noise.
            if (want.sqrMagnitude > 0.001f) m_dir = want.normalized;
            // `|` does not short-circuit, but both sides are plain bools. Forward input above 0.3
            // or autorun moves. Anything from -0.5 to 0.3 without autorun stops.
            m_moving = moveDir.z > 0.3f | autoRun;
            // Pulling back past -0.5 stops the mount even with autorun on.
            if (moveDir.z < -0.5f) m_moving = false;
            m_run = run && m_moving;
        }

        private Transform m_seatBone;
        private bool m_onShoulder;
        private bool m_onBack;
        private float m_backOffset = -1f;
        private Vector3 m_baseLocal;
        private bool m_hasBase;

        // the seat follows its bone, or keeps its place on the body, plus any tuning for the creature
        private void LateUpdate()
        {
            if (!Ridden) return;
            if (m_seatBone != null) FollowBone();
            else
            {
                // The fallback offset is captured once, then reapplied in the creature's frame
                // every frame.
                if (!m_hasBase) { m_baseLocal = transform.InverseTransformPoint(m_seat.position); m_hasBase = true; }
                m_seat.position = transform.TransformPoint(m_baseLocal);
            }
            // Tuning is added after placement each frame: x to the right, since Cross(up, fwd)
            // points right, y up, and z forward on the level.
            Vector3 tune = SeatTuning.Get(Utils.GetPrefabName(gameObject));
            if (tune != Vector3.zero)
            {
                Vector3 fwd = new Vector3(transform.forward.x, 0f, transform.forward.z).normalized;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                m_seat.position += fwd * tune.z + Vector3.up * tune.y + side * tune.x;
            }
        }

        // the mount the local player is riding, if any
        public static CoreMount LocalRide()
        {
            if (Player.m_localPlayer == null) return null;
            return Player.m_localPlayer.GetDoodadController() as CoreMount;
        }

        // with no spine to sit on: the bone closest to the middle of the body, with the rider
        // raised to the surface above it
        private Transform BodyBone(out float offset)
        {
            offset = -1f;
            bool any = false;
            Bounds b = new Bounds();
            foreach (SkinnedMeshRenderer smr in m_character.m_visual.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (!smr.enabled || smr.name.StartsWith("cb_")) continue;
                if (!any) { b = smr.bounds; any = true; } else b.Encapsulate(smr.bounds);
            }
            if (!any) return null;

            Transform best = null;
            float bestD = float.MaxValue;
            // bones that just fan out from the feet or the head are not something to sit on,
            // so keep to the ones that make up the body
            string[] skip = { "leg", "arm", "foot", "hand", "claw", "toe", "finger", "wing", "tail",
                "_end", "cb_", "eye", "jaw", "mandible", "antenna" };
            foreach (Transform t in m_character.m_visual.GetComponentsInChildren<Transform>(true))
            {
                // Objects carrying a renderer are meshes, not bones.
                if (t.GetComponent<Renderer>() != null) continue;
                string n = t.name.ToLowerInvariant();
                bool skipped = false;
                foreach (string s in skip) if (n.Contains(s)) { skipped = true; break; }
                if (skipped) continue;
                Vector3 off = t.position - b.center;
                // Halving the vertical part favours bones level with the centre. One 1 m above
                // counts like 0.5 m.
                off.y *= 0.5f;
                if (off.sqrMagnitude < bestD) { bestD = off.sqrMagnitude; best = t; }
            }
            if (best == null) return null;

            // the rider stands on whatever the saddle is resting on, and sits on the bone
            float sit = best.position.y + 0.5f;
            Collider col = m_character.GetComponent<Collider>() ?? m_character.GetComponentInChildren<Collider>();
            if (col != null)
            {
                Ray ray = new Ray(new Vector3(best.position.x, b.max.y + 5f, best.position.z), Vector3.down);
                if (col.Raycast(ray, out RaycastHit hit, b.size.y + 10f)) sit = hit.point.y;
            }
            offset = Mathf.Max(0.2f, sit - best.position.y);
            Plugin.Log.LogInfo($"mount {Utils.GetPrefabName(gameObject)}: no spine, riding above {best.name} (+{offset:0.00} m)");
            return best;
        }

        // the best bone to sit on: the spine, working down from the chest to the body
        private static Transform FindBack(Transform root)
        {
            Transform best = null;
            int bestScore = -1;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name.ToLowerInvariant();
                if (n.EndsWith("_end") || n.StartsWith("cb_")) continue;
                // A higher score wins. On a tie the first bone found is kept. Names scoring -1 are
                // never picked, so the result is null when nothing matches.
                int s = n.Contains("spine2") || n.Contains("spine_2") || n.Contains("spine.002") ? 5
                    : n.Contains("chest") || n.Contains("thorax") || n.Contains("torso") ? 4
                    : n.Contains("spine1") || n.Contains("spine_1") || n.Contains("spine.001") ? 3
                    : n.Contains("spine") ? 2
                    : n.Contains("pelvis") || n.Contains("hips") || n == "body" ? 1 : -1;
                if (s > bestScore) { bestScore = s; best = t; }
            }
            return best;
        }

        // a proper shoulder is the clavicle, the shoulder or the upper arm, the right one first
        private static Transform FindShoulder(Transform root)
        {
            Transform right = null, left = null;
            string[] want = { "clavicle", "shoulder", "upperarm", "upper_arm" };
            foreach (string w in want)
            {
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                {
                    // Spaces and dots become underscores so names like "Clavicle.R" or "R
                    // Clavicle" hit the side patterns. Bones with no side marker are ignored.
                    string n = t.name.ToLowerInvariant().Replace(" ", "_").Replace(".", "_");
                    if (!n.Contains(w) || n.EndsWith("_end")) continue;
                    bool r = n.StartsWith("r_") || n.Contains("_r_") || n.EndsWith("_r") || n.Contains("right");
                    bool l = n.StartsWith("l_") || n.Contains("_l_") || n.EndsWith("_l") || n.Contains("left");
                    if (r && right == null) right = t;
                    if (l && left == null) left = t;
                }
                // Stops at the first kind that yields a sided bone, so a clavicle beats an upper
                // arm.
                if (right != null || left != null) break;
            }
            return right != null ? right : left;
        }

        // the rider sits on its bone, on a shoulder, on the back or behind the head
        private void FollowBone()
        {
            if (m_seatBone == null || m_seat == null) return;
            // Scale is floored at 0.5 so tiny creatures still lift the rider clear.
            float s = Mathf.Max(0.5f, transform.lossyScale.y);
            // This points backwards, so the offsets below move the seat behind the bone.
            Vector3 fwd = -transform.forward;
            if (m_onShoulder)
            {
                m_seat.position = m_seatBone.position + Vector3.up * (0.12f * m_character.GetHeight() * s) + fwd * 0.1f * s;
            }
            else if (m_onBack)
            {
                // a body bone already sits at the surface, so the extra height is only what
                // frees the legs
                m_seat.position = m_seatBone.position + Vector3.up * (m_backOffset >= 0f ? m_backOffset : 0.08f * m_character.GetHeight() * s);
            }
            else m_seat.position = m_seatBone.position + Vector3.up * 0.55f * s + fwd * 0.9f * s;
            // Yaw only, so the rider stays upright when the bone tilts.
            m_seat.rotation = Quaternion.LookRotation(new Vector3(transform.forward.x, 0f, transform.forward.z).normalized, Vector3.up);
        }

        // taking off and landing only makes sense on creatures with RandomFly on the AI
        public bool CanLand => m_ai != null && m_ai.m_randomFly;

        public void ToggleFlight()
        {
            if (!CanLand || m_nview == null || !m_nview.IsOwner()) return;
            if (m_character.IsFlying()) m_character.Land(); else m_character.TakeOff();
        }

        public Component GetControlledComponent() => m_character;
        // seat position rather than the root's, since serpents and wyverns root at their tail
        public Vector3 GetPosition() => m_seat != null ? m_seat.position : transform.position;

        public bool IsValid()
        {
            // `this != null` uses Unity's check, so a destroyed component reports invalid.
            return this != null && m_character != null && !m_character.IsDead() && m_nview != null && m_nview.IsValid();
        }

        private static float s_lastSpecialPress;

        // the companion's special while it is ridden. It is handed the hostile it is already
        // facing, otherwise it aims itself close ahead.
        public void Special()
        {
            // The 0.4 s debounce is static, so it is shared by every mount, not kept per creature.
            if (m_nview == null || !m_nview.IsOwner() || Time.time - s_lastSpecialPress < 0.4f) return;
            s_lastSpecialPress = Time.time;

            AspectHolder ah = GetComponent<AspectHolder>();
            Player p = Player.m_localPlayer;
            if (ah == null || ah.MainAspect == Aspect.None)
            {
                if (p != null) p.Message(MessageHud.MessageType.TopLeft, "It has no aspect to call on.");
                return;
            }

            Character target = TargetAhead();
            if (target != null && m_ai != null)
            {
                Vector3 to = target.transform.position - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f) { m_ai.LookTowards(to.normalized); m_dir = to.normalized; }
            }

            // aimed from the rider's own facing when nothing hostile is ahead, so a beam or a wave
            // has somewhere to go
            Vector3 look = p != null ? p.GetLookDir() : transform.forward;
            // A found target leaves the aim null. Otherwise the aim point is 18 m along the
            // rider's look direction from the creature's centre.
            Specials.RiderAim = target != null ? (Vector3?)null : m_character.GetCenterPoint() + look.normalized * 18f;
            // RiderAim is static and read during RiderSpecial. The finally clears it even if the
            // special throws, so a later call never sees an aim left over from this one.
            float cd = default;
            try
            {
                cd = ah.RiderSpecial(target);
            }
            finally
            {
                Specials.RiderAim = null;
            }

            if (cd > 0f && p != null) p.Message(MessageHud.MessageType.TopLeft, $"Special ready in {cd:0} s");
        }

        // nearest hostile in front, close enough for the swing reaching them
        private Character TargetAhead()
        {
            Character best = null;
            // The reach is measured to the target's surface. With radius 1 it is 9 + 2 + 12 = 23
            // m, against 11 m for Attack. The cone is 60° either side of the flat facing. A target
            // almost straight above or below passes the angle test.
            float bestDist = 9f + m_character.GetRadius() * 2f + 12f;
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            foreach (Character c in Companions.Snapshot())
            {
                if (c == null || c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
                Vector3 to = c.transform.position - transform.position;
                float d = to.magnitude - c.GetRadius();
                if (d > bestDist) continue;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f && Vector3.Angle(fwd, to) > 60f) continue;
                bestDist = d; best = c;
            }
            return best;
        }

        // swing what it is holding at the nearest hostile in front, or at whatever it is facing,
        // same as F while following
        public void Attack()
        {
            Humanoid h = m_character as Humanoid;
            if (h == null || m_nview == null || !m_nview.IsOwner()) return;

            Character target = null;
            // With radius 1 the reach is 9 + 2 = 11 m, in a 75° half-cone on the level. The
            // closest one wins because bestDist shrinks as it goes.
            float bestDist = 9f + m_character.GetRadius() * 2f;
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            foreach (Character c in Companions.Snapshot())
            {
                if (c == null || c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c)) continue;
                Vector3 to = c.transform.position - transform.position;
                float d = to.magnitude - c.GetRadius();
                if (d > bestDist) continue;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f && Vector3.Angle(fwd, to) > 75f) continue;
                bestDist = d;
                target = c;
            }
            // The weapon is picked for the target, or for null. Nothing equipped means no swing at
            // all.
            h.EquipBestWeapon(target, null, null, null);
            if (h.GetCurrentWeapon() == null) return;

            if (target != null && m_ai != null)
            {
                Vector3 to = target.transform.position - transform.position;
                to.y = 0f;
                if (to.sqrMagnitude > 0.01f) { m_ai.LookTowards(to.normalized); m_dir = to.normalized; }
            }
            m_character.StartAttack(target, false);
        }

        // keeps the creature's own AI going while it is ridden, so its legs and wings work
        public void Drive()
        {
            if (m_ai == null) return;
            if (m_moving) m_ai.MoveTowards(m_dir, m_run);
            else { m_ai.StopMoving(); m_ai.LookTowards(new Vector3(m_dir.x, 0f, m_dir.z)); }
        }

        private void Update()
        {
            if (!Ridden) return;
            Player p = Player.m_localPlayer;
            // Leaving doodad control from anywhere else ends the ride here. Passing null skips
            // AttachStop, because the player has already been released. The cast to Object makes
            // the comparison use Unity's ==, so a destroyed controller counts as not this.
            if (p == null || (p.GetDoodadController() as Object) != this) { OnUseStop(null); return; }
            // Mount claims ownership once, but Special, Attack, ToggleFlight and clearing ZRider
            // all need the rider's machine to own the creature, so it is claimed back every frame
            // while ridden.
            if (m_nview.IsValid() && !m_nview.IsOwner()) m_nview.ClaimOwnership();
        }

        private void OnDestroy()
        {
            Player p = Player.m_localPlayer;
            // If the creature goes away mid-ride, the local player is released and detached.
            if (Ridden && p != null && (p.GetDoodadController() as Object) == this)
            {
                p.StopDoodadControl();
                if (p.IsAttached()) p.AttachStop();
            }
        }

        public static void HandleInput()
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Plugin.RideKey.Value.IsDown() || Progression.InputBlocked()) return;

            // The key dismounts first, before the attached check below would reject a rider.
            if (p.GetDoodadController() is CoreMount) { p.StopDoodadControl(); return; }
            if (p.IsAttached() || p.InPlaceMode()) return;

            Character c = p.GetHoverCreature();
            if (!Progression.IsMine(c)) return;
            // Size is checked before distance, so a small companion answers even from out of
            // reach.
            if (!Rideable(c)) { p.Message(MessageHud.MessageType.Center, Progression.DisplayName(c) + " is too small to ride."); return; }
            // Reach grows with size: radius 2 gives 8 m.
            if (Vector3.Distance(p.transform.position, c.transform.position) > 6f + c.GetRadius()) return;
            For(c).Mount(p);
        }
    }
}
