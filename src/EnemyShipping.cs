using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia {
  // A ship built by adversaries under way: a skeleton crew aboard and AI at the helm.
  public class EnemyShip : MonoBehaviour {
    private Ship m_ship;
    /// <summary>
    /// Time at which the crew spawns; 0 means none is due.
    /// </summary>
    internal float CrewDue;
    private bool m_crewChecked;
    private float m_nextCrewCheck;
    private float m_nextThink;
    private Vector3 m_heading;
    internal float m_throttle;
    private float m_nextLog;
    internal float Rudder;          // -1 starboard .. 1 port
    internal Vector3 SavedVel;      // velocity before the game's own ship update
    internal int Ticks;
    internal float LastTick;
    private string m_touching = "nothing";
    internal bool Far = true;     // kinematic while no player is near
    internal bool NoWater;
    internal bool Unsticking => Time.time < m_unstickUntil;

    private void OnCollisionStay(Collision c) {
      if (c.collider == null) return;
      var ally = c.collider.GetComponentInParent<Character>();
      // Contact with this ship's own crew is left out of the "touching" report.
      if (ally != null && ally.m_nview != null && ally.m_nview.IsValid()
          && ally.m_nview.GetZDO().GetInt(EnemyShips.ZCrew) == EnemyShips.Key(m_ship)) return;
      m_touching = (ally != null ? "creature " : "") + c.collider.name
                 + " (layer " + LayerMask.LayerToName(c.collider.gameObject.layer) + ")";
    }

    private float m_farSpeed;
    private float m_turnSide;
    internal float TurnNeed;
    private Vector3 m_logFrom;
    private float m_stuckFor;
    private float m_unstickUntil;

    private void Awake() {
      m_ship = GetComponent<Ship>();
      m_heading = transform.forward;
    }

    private void Update() {
      // All crew and steering logic runs only on the owner.
      if (m_ship == null || m_ship.m_nview == null || !m_ship.m_nview.IsValid() || !m_ship.m_nview.IsOwner()) return;
      if (!m_crewChecked) {
        m_crewChecked = true;
        // A crew is scheduled only when none is due and the ship records no crew, so a reloaded
        // ship with crew gets no second set.
        if (CrewDue <= 0f && m_ship.m_nview.GetZDO().GetInt(EnemyShips.ZCrewCount) == 0) CrewDue = Time.time + 1.5f;
      }
      // CrewDue is cleared before spawning, so a failed spawn is not retried every frame.
      if (CrewDue > 0f && Time.time > CrewDue) { CrewDue = 0f; SpawnCrew(); }
      if (Time.time > m_nextCrewCheck) { m_nextCrewCheck = Time.time + 1f; KeepCrewAboard(); }
      if (Time.time > m_nextThink) { m_nextThink = Time.time + 0.5f; Think(); }
      if (Time.time > m_nextLog) {
        m_nextLog = Time.time + 6f;
        float moved = Vector3.Distance(m_logFrom, transform.position);
        m_logFrom = transform.position;
        string where = NoWater ? ", NO WATER (self-sailing)" : ", in water";
        float above = transform.position.y - ZoneSystem.instance.m_waterLevel;
        Plugin.Log.LogInfo($"navy: {Utils.GetPrefabName(this.gameObject)} at {transform.position:F0} moved {moved:0} m, touching {m_touching}{(Unsticking ? ", BACKING OFF" : "")}, owner {m_ship.m_nview.IsOwner()}, throttle {m_throttle:0.0}, speed {m_ship.m_body.linearVelocity.magnitude:0.0} m/s, heading off by {Vector3.SignedAngle(transform.forward, m_heading, Vector3.up):0} deg, kinematic {m_ship.m_body.isKinematic}{where}, {above:0.0} m from the water line, depth {Depth(transform.position):0}, sailing ticks {Ticks}");
        // Ticks is counted in EnemyShipSail's postfix, so the log shows physics ticks per 6 s.
        Ticks = 0;
        m_touching = "nothing";
      }
    }

    private void SpawnCrew() {
      GameObject prefab = ZNetScene.instance.GetPrefab("Skeleton") ?? ZNetScene.instance.GetPrefab("Skeleton_NoArcher");
      if (prefab == null) return;
      BoxCollider box = m_ship.m_floatCollider;
      // Half the hull length in world units. A hull over 16 m long gets 4 crew.
      float halfLength = box.size.z * box.transform.lossyScale.z * 0.5f;
      int crew = halfLength > 8f ? 4 : 3;
      int key = EnemyShips.Key(m_ship);
      int spawned = 0;
      for (int i = 0; i < crew; i++) {
        // Crew are spread over the middle 90% of the length. halfLength 10 with 4 crew gives -4.5,
        // -1.5, 1.5, 4.5. The crew == 1 case avoids dividing by zero.
        float along = Mathf.Lerp(-halfLength * 0.45f, halfLength * 0.45f, crew == 1 ? 0.5f : (float)i / (crew - 1));
        // Crew alternate sides, 0.4 m off the centre line.
        Vector3 spot = new(((i % 2 == 0) ? -1f : 1f) * 0.4f, 0f, along);
        Vector3 top = transform.TransformPoint(spot + Vector3.up * 5f);
        Vector3 deckWorld = transform.TransformPoint(spot);
        // The ray keeps the highest solid hit on this ship's own colliders, so crew stand on the
        // uppermost surface below the drop point.
        foreach (RaycastHit hit in Physics.RaycastAll(top, Vector3.down, 10f)) {
          if (!hit.collider.transform.IsChildOf(transform) || hit.collider.isTrigger || hit.point.y <= deckWorld.y) continue;
          deckWorld = hit.point;
        }
        // Stored in ship-local space, 0.1 m above the surface, for KeepCrewAboard to restore.
        spot = transform.InverseTransformPoint(deckWorld + Vector3.up * 0.1f);
        Character c = UnityEngine.Object.Instantiate(prefab, transform.TransformPoint(spot), transform.rotation).GetComponent<Character>();
        if (c == null) continue;
        c.m_nview.GetZDO().Set(EnemyShips.ZCrew, key);
        c.m_nview.GetZDO().Set(EnemyShips.ZSpot, spot);
        // Ids are stored by spawned count, so a skipped spawn leaves no gap before ZCrewCount.
        m_ship.m_nview.GetZDO().Set(EnemyShips.CrewIdKey(spawned), c.m_nview.GetZDO().m_uid);
        spawned++;
        c.SetLevel(2);
        var ai = c.GetBaseAI();
        if (ai != null) ai.m_randomMoveRange = 0.5f;
        // Crew do not go for player structures.
        if (ai is MonsterAI m) m.m_attackPlayerObjects = false;
      }
      m_ship.m_nview.GetZDO().Set(EnemyShips.ZCrewCount, spawned);
      Plugin.Log.LogInfo($"navy: {spawned} skeleton crew aboard");
    }

    // Keeps the crew with the hull: unloaded crew are carried along with it, loaded crew are owned
    // here, cannot walk, and are put back on their spot when they drift off or end up swimming.
    private void KeepCrewAboard() {
      int key = EnemyShips.Key(m_ship);
      ZDO own = m_ship.m_nview.GetZDO();
      int expected = own.GetInt(EnemyShips.ZCrewCount);
      for (int i = 0; i < expected; i++) {
        ZDO czdo = ZDOMan.instance.GetZDO(own.GetZDOID(EnemyShips.CrewIdKey(i)));
        if (czdo == null || !czdo.IsValid()) continue;
        // Loaded crew are handled by the character loop below.
        if (ZNetScene.instance.FindInstance(czdo) != null) continue;
        // An unowned record is claimed so its position can be written.
        if (!czdo.HasOwner()) czdo.SetOwner(ZDOMan.GetSessionID());
        if (czdo.IsOwner()) czdo.SetPosition(transform.TransformPoint(czdo.GetVec3(EnemyShips.ZSpot, Vector3.zero)) + Vector3.up * 0.2f);
      }
      foreach (Character c in Character.GetAllCharacters()) {
        if (c == null || c.IsDead() || c.m_nview == null) continue;
        if (!c.m_nview.IsValid() || c.m_nview.GetZDO().GetInt(EnemyShips.ZCrew) != key) continue;
        // This client takes ownership so its position writes hold.
        if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
        if (c.GetBaseAI() is MonsterAI m) { m.m_attackPlayerObjects = false; m.m_targetStatic = null; }
        // The speeds are re-zeroed on every check, so crew cannot walk.
        c.m_walkSpeed = c.m_runSpeed = c.m_speed = c.m_swimSpeed = 0f;
        Vector3 want = transform.TransformPoint(c.m_nview.GetZDO().GetVec3(EnemyShips.ZSpot, Vector3.zero));
        // Crew are put back when more than 4 m off their spot or swimming. They get the hull's
        // velocity so they do not slide off again.
        if (Vector3.Distance(c.transform.position, want) > 4f || c.IsSwimming()) {
          c.transform.position = want + Vector3.up * 0.2f;
          if (c.m_body != null) {
            c.m_body.position = c.transform.position;
            c.m_body.linearVelocity = m_ship.m_body.linearVelocity;
          }
        }
      }
    }

    // Water depth at a position (negative on land).
    private static float Depth(Vector3 p) {
      float water = ZoneSystem.instance.m_waterLevel;
      // Uses the loaded ground height where available, otherwise the generator height.
      return water - (ZoneSystem.instance.GetGroundHeight(p, out float h) ? h : WorldGenerator.instance.GetHeight(p.x, p.z));
    }

    // Is there enough water along this direction, sampled every 8 m up to the reach?
    private bool Clear(Vector3 dir, float reach) {
      Vector3 at = transform.position;
      for (float d = 8f; d <= reach; d += 8f)
        if (Depth(at + dir * d) < 2.5f) return false;
      return true;
    }

    // Steer around land the way a ship's feeler rays do: sample several directions ahead and turn
    // toward open water, so the hull can no longer drive into embankments and peaked rocks.
    private void AvoidLand() {
      Vector3 fwd = m_heading; fwd.y = 0f;
      if (fwd.sqrMagnitude < 0.01f) return;
      fwd.Normalize();
      float speed = m_ship.m_body != null ? m_ship.m_body.linearVelocity.magnitude : 0f;
      // At rest the reach is 30 m, at 5 m/s it is 55 m, and from 7.5 m/s it is 70 m.
      float reach = Mathf.Clamp(25f + speed * 6f, 30f, 70f);

      if (Depth(transform.position) < 2f) {
        // Already at shore: back off toward the deepest direction.
        Vector3 best = -transform.forward; float bestDepth = float.MinValue;
        for (int deg = 0; deg < 360; deg += 30) {
          Vector3 d = Quaternion.Euler(0f, deg, 0f) * Vector3.forward;
          float v = Depth(transform.position + d * 20f);
          if (v > bestDepth) { bestDepth = v; best = d; }
        }
        m_heading = best; m_throttle = Mathf.Min(m_throttle, 0.5f);
        return;
      }
      if (Clear(fwd, reach)) return;

      // The ship tries 20° steps out to 160°, port before starboard at each angle. Turns of 80° or
      // more cut throttle to 0.6.
      for (int deg = 20; deg <= 160; deg += 20)
        for (int sign = 1; sign >= -1; sign -= 2) {
          Vector3 d = Quaternion.Euler(0f, deg * sign, 0f) * fwd;
          if (!Clear(d, reach)) continue;
          m_heading = d;
          if (deg >= 80) m_throttle = Mathf.Min(m_throttle, 0.6f);
          return;
        }
      // When nothing is clear the ship reverses its heading at low throttle.
      m_heading = -fwd; m_throttle = Mathf.Min(m_throttle, 0.4f);
    }

    // Decide whether a player is near, plot the course, and back off when stuck.
    private void Think() {
      float nearest = float.MaxValue;
      foreach (Player p in Player.GetAllPlayers())
        if (p != null) nearest = Mathf.Min(nearest, Vector3.Distance(p.transform.position, transform.position));
      // Far when no player is within 100 m, or when there is no water under the hull.
      Far = nearest > 100f || NoWater;
      // While backing off, the unstick heading is kept.
      if (Unsticking) return;
      ThinkCourse();
      // If AvoidLand throws, the heading from ThinkCourse stands.
      try { AvoidLand(); } catch { }
      float speed = m_ship.m_body != null ? m_ship.m_body.linearVelocity.magnitude : 0f;
      // Each think adds 0.5 s, so 8 slow thinks in a row (4 s) count as stuck.
      if (!Far && m_throttle > 0.1f && speed < 0.6f) m_stuckFor += 0.5f; else m_stuckFor = 0f;
      if (m_stuckFor >= 4f) {
        m_stuckFor = 0f;
        m_unstickUntil = Time.time + 3f;
        // The ship turns 100° to a random side and backs off for 3 s; the speed code reads
        // Unsticking as -2.5 m/s.
        m_heading = Quaternion.Euler(0f, (UnityEngine.Random.value < 0.5f ? -1f : 1f) * 100f, 0f)
                  * transform.forward;
        m_throttle = 0.5f;
        Plugin.Log.LogInfo($"navy: {Utils.GetPrefabName(this.gameObject)} is stuck (touching {m_touching}), backing off");
      }
    }

    // How far the hunt reaches.
    private const float HuntRange = 500f;

    // Aim at the nearest thing worth sinking within hunting range: a ship with players aboard
    // first, then a player at sea; patrol otherwise. Within gun range it circles the quarry.
    private void ThinkCourse() {
      Vector3 from = transform.position;
      float nearest = HuntRange;
      Vector3 target = Vector3.zero;
      bool hunting = false;
      foreach (Ship other in UnityEngine.Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)) {
        // Skips itself, other enemy ships, ships with no player aboard, and sinking ships.
        if (other == m_ship || EnemyShips.IsEnemy(other) || !other.HasPlayerOnboard()
            || ShipSinkingCheck.Sinking(other)) continue;
        float d = Vector3.Distance(other.transform.position, from);
        if (d >= nearest) continue;
        nearest = d;
        target = other.transform.position;
        hunting = true;
      }
      // Players are considered only when no ship is in range, still within HuntRange.
      if (!hunting)
        foreach (Player p in Player.GetAllPlayers()) {
          if (p == null || p.IsDead() || p.InGhostMode() || !EnemyShips.AtSea(p)) continue;
          float d = Vector3.Distance(p.transform.position, from);
          if (d >= nearest) continue;
          nearest = d;
          target = p.transform.position;
          hunting = true;
        }
      if (!hunting) { Patrol(); return; }
      // Dropping the waypoint makes Patrol pick a fresh one after the hunt.
      m_hasWaypoint = false;
      Vector3 to = target - from; to.y = 0f;
      // Beyond 45 m the ship heads straight at the quarry at full throttle.
      if (nearest > 45f) { m_heading = to.normalized; m_throttle = 1f; return; }
      // Broaden on the quarry instead of pointing at it and driving across it: a gradual
      // circle-the-victim steer within cannon range.
      Vector3 tangent = Vector3.Cross(Vector3.up, to.normalized);
      // The tangent keeps the side the bow already faces, so the circle does not flip direction.
      if (Vector3.Dot(tangent, transform.forward) < 0f) tangent = -tangent;
      // Stand-off is 28 m. At 48 m it steers 0.6 inward, at 28 m it circles purely, and at 16 m it
      // steers 0.6 outward.
      float want = Mathf.Clamp((nearest - 28f) / 20f, -0.6f, 0.6f);
      m_heading = (tangent + to.normalized * want).normalized; m_throttle = 0.6f;
    }

    // Nothing in sight: sail toward a picked waypoint at patrol speed, picking a new one on
    // arrival or after a long leg.
    private Vector3 m_waypoint;
    private bool m_hasWaypoint;
    private float m_waypointUntil;
    private void Patrol() {
      float arrived = 35f;
      Vector3 toward = transform.position - m_waypoint; toward.y = 0f;
      if (!m_hasWaypoint || Time.time > m_waypointUntil || toward.magnitude < arrived) {
        m_waypoint = PickWaypoint();
        m_hasWaypoint = true;
        // A leg lasts at most 150 s.
        m_waypointUntil = Time.time + 150f;
      }
      Vector3 dir = m_waypoint - transform.position; dir.y = 0f;
      if (dir.sqrMagnitude > 1f) m_heading = dir.normalized;
      m_throttle = 0.55f;
    }

    // A point the hull can reach: at least 6 m of water with no shallows on the way there,
    // preferring ahead and staying within about 700 m of where this hull was built.
    private Vector3 PickWaypoint() {
      Vector3 p = transform.position;
      // With no home stored, home is the current position.
      Vector3 home = m_ship.m_nview.GetZDO().GetVec3(EnemyShips.ZHome, p);
      Vector3 fwd = transform.forward; fwd.y = 0f; fwd.Normalize();
      // Used when no candidate is deep enough or reachable.
      Vector3 best = p + fwd * 250f;
      float bestScore = float.MinValue;
      float offset = UnityEngine.Random.Range(0f, 360f);
      for (int deg = 0; deg < 360; deg += 20) {
        Vector3 dir = Quaternion.Euler(0f, offset + deg, 0f) * Vector3.forward;
        for (float d = 120f; d <= 520f; d += 50f) {
          Vector3 cand = p + dir * d;
          float depth = Depth(cand);
          if (depth < 6f) continue;
          bool blocked = false;
          // Shallows under 3 m on the way end this bearing, since farther candidates pass them
          // too.
          for (float s = 20f; s < d && !blocked; s += 25f) if (Depth(p + dir * s) < 3f) blocked = true;
          if (blocked) break;
          // For example, 10 m deep scores 2, dead ahead adds 0.7, 900 m from home takes off 1.33,
          // and a random part adds up to 0.9.
          float score = (depth < 22f ? 1f : depth < 40f ? 0.45f : 0f) * 2f + Vector3.Dot(dir, fwd) * 0.7f
                      - Mathf.Max(0f, Vector3.Distance(cand, home) - 700f) / 150f
                      + UnityEngine.Random.value * 0.9f;
          if (score > bestScore) { bestScore = score; best = cand; }
        }
      }
      return best;
    }

    // Player near: real buoyant physics and the mod's own sail handling. Far: steady kinematic
    // motion, so nothing goes solid enough to trip the creatures physics fault over when nobody
    // can see this hull anyway.
    private void FixedUpdate() {
      if (m_ship == null || m_ship.m_body == null
          || m_ship.m_nview == null || !m_ship.m_nview.IsValid() || !m_ship.m_nview.IsOwner()) return;
      // A sinking hull is left entirely to the game.
      if (ShipSinkingCheck.Sinking(m_ship)) return;
      Rigidbody body = m_ship.m_body;
      float water = ZoneSystem.instance.m_waterLevel;

      if (!Far) {
        if (body.isKinematic) {
          body.isKinematic = false;
          // Hand the kinematic hull's speed back as real thrust so the release is continuous.
          body.linearVelocity = transform.forward * m_farSpeed;
          Plugin.Log.LogInfo($"navy: {Utils.GetPrefabName(this.gameObject)} floating (a player is near)");
        } else if (transform.position.y < water - 4f) {
          // A hull found deep under the surface is put straight back on it.
          Vector3 lift = transform.position;
          lift.y = water + 0.3f;
          body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
          transform.position = lift; body.position = lift;
          Plugin.Log.LogInfo($"navy: {Utils.GetPrefabName(this.gameObject)} was under water: lifted to the surface");
        }
        // Forward speed is tracked so a switch to kinematic carries on at the same speed.
        m_farSpeed = Vector3.Dot(body.linearVelocity, transform.forward);
        return;
      }

      // No player near: this hull goes kinematic.
      {
        WaterVolume _w = null;
        // A water level below -1000 counts as no water.
        NoWater = Floating.GetWaterLevel(transform.position, ref _w) < -1000f;
      }
      // Velocities are zeroed before going kinematic.
      if (!body.isKinematic) {
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
      }
      // No real physics happens without a player near, so move it deliberately instead: turn toward
      // the heading and settle at the water line.
      float dt = Time.fixedDeltaTime;
      Vector3 fwd = transform.forward; fwd.y = 0f; fwd.Normalize();
      float turn = Vector3.SignedAngle(fwd, m_heading, Vector3.up);
      // The hull turns at most 24° per second.
      float turnStep = Mathf.Clamp(turn, -24f * dt, 24f * dt);
      // Speed is 7 m/s above 0.8 throttle and 4.5 above 0.1; turns up to 30° keep full speed, 90°
      // gives about 67% and 150° or more gives 35%.
      float targetSpeed = m_throttle > 0.8f ? 7f : m_throttle > 0.1f ? 4.5f : 0f;
      targetSpeed *= Mathf.Lerp(1f, 0.35f, Mathf.InverseLerp(30f, 150f, Mathf.Abs(turn)));
      if (Unsticking) targetSpeed = -2.5f;
      // Speed changes by at most 0.8 m/s per second.
      m_farSpeed = Mathf.MoveTowards(m_farSpeed, targetSpeed, 0.8f * dt);
      Quaternion rot = Quaternion.Euler(0f, transform.eulerAngles.y + turnStep, 0f);
      Vector3 pos = transform.position + rot * Vector3.forward * m_farSpeed * dt;
      // More than 2 m under the surface it jumps straight to its float level, otherwise it eases there.
      float level = water + Mathf.Clamp(FloatOffset, -1.2f, 0.8f);
      pos.y = transform.position.y < water - 2f ? level : Mathf.Lerp(transform.position.y, level, 2f * dt);
      transform.SetPositionAndRotation(pos, rot);
      body.position = pos; body.rotation = rot;
    }

    // Turn the rudder toward the course.
    internal void Steer() {
      if (m_ship == null || m_ship.m_body == null) return;
      Vector3 fwd = transform.forward; fwd.y = 0f; fwd.Normalize();
      float turn = Vector3.SignedAngle(fwd, m_heading, Vector3.up);
      // Near dead astern, keep turning the way already chosen instead of flipping sides.
      if (Mathf.Abs(turn) > 140f && m_turnSide != 0f) turn = Mathf.Abs(turn) * m_turnSide;
      // The side is remembered only for turns over 20°.
      m_turnSide = Mathf.Abs(turn) > 20f ? Mathf.Sign(turn) : 0f;
      TurnNeed = Mathf.Abs(turn);
      float yawRate = m_ship.m_body.angularVelocity.y * Mathf.Rad2Deg;
      // A positive (clockwise) turn gives negative, starboard rudder. 40° of error saturates it,
      // and 0.6 of the current yaw rate is taken off to damp overshoot.
      float wanted = Mathf.Clamp(-(turn - yawRate * 0.6f) / 40f, -1f, 1f);
      // The rudder moves at most 2 units per second.
      Rudder = Mathf.MoveTowards(Rudder, wanted, Time.fixedDeltaTime * 2f);
    }

    /// <summary>
    /// The starting guess, pulled toward the real float height by EnemyShipSail.
    /// </summary>
    internal float FloatOffset = -0.8f;
  }

  // The crew of an enemy ship cannot damage their own hull.
  [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
  public static class EnemyCrewNoSelfDamage {
    [HarmonyPrefix]
    private static bool Prefix(WearNTear __instance, HitData hit) {
      Ship ship = (__instance != null) ? __instance.GetComponent<Ship>() : null;
      if (ship == null || !EnemyShips.IsEnemy(ship)) return true;
      Character attacker = hit != null ? hit.GetAttacker() : null;
      if (attacker == null || attacker.m_nview == null || !attacker.m_nview.IsValid()) return true;
      // Returning false skips the damage for this ship's own crew only.
      return attacker.m_nview.GetZDO().GetInt(EnemyShips.ZCrew) != EnemyShips.Key(ship);
    }
  }

  // Before the game's owner-only ship update: sail into near water, or glide far away.
  [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
  public static class EnemyShipSail {
    [HarmonyPrefix]
    private static bool Prefix(Ship __instance) {
      if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return true;
      EnemyShip mine = __instance.GetComponent<EnemyShip>();
      if (mine == null) return true;
      // A far kinematic hull skips the game's update; FixedUpdate moves it instead.
      if (mine.Far && __instance.m_body != null && __instance.m_body.isKinematic) { mine.Steer(); return false; }
      mine.Steer();
      // Saved before the game's update so the postfix can restore the horizontal part.
      if (__instance.m_body != null) mine.SavedVel = __instance.m_body.linearVelocity;
      // Throttle maps to the game's speed steps at the same 0.8 and 0.1 thresholds used elsewhere.
      __instance.m_speed = mine.m_throttle > 0.8f ? Ship.Speed.Full
                         : mine.m_throttle > 0.1f ? Ship.Speed.Half : Ship.Speed.Stop;
      __instance.m_rudderValue = mine.Rudder;
      return true;
    }

    [HarmonyPostfix]
    private static void Postfix(Ship __instance, float fixedDeltaTime) {
      if (__instance.m_nview == null || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
      EnemyShip mine = __instance.GetComponent<EnemyShip>();
      Rigidbody body = __instance.m_body;
      // Only a hull with live physics is adjusted.
      if (mine == null || body == null || body.isKinematic) return;
      mine.Ticks++;
      mine.LastTick = Time.time;
      {
        WaterVolume _w = null;
        mine.NoWater = Floating.GetWaterLevel(body.worldCenterOfMass, ref _w) < -1000f;
      }
      // Track the height the water actually lifts it to so the far-position lift does not fight the water.
      if (!mine.NoWater)
        mine.FloatOffset = Mathf.Lerp(mine.FloatOffset, __instance.transform.position.y - ZoneSystem.instance.m_waterLevel, 0.02f);
      // Keep the horizontal velocity from before the game's update and damp the sideways slide.
      Vector3 fwd = __instance.transform.forward; fwd.y = 0f; fwd.Normalize();
      Vector3 v = body.linearVelocity;
      v.x = mine.SavedVel.x; v.z = mine.SavedVel.z; // vertical owned by buoyancy, not the save
      Vector3 right = Vector3.Cross(Vector3.up, fwd);
      float side = Vector3.Dot(v, right);
      // The sideways slide is removed at 1.5 per second, about 3% a tick at 50 Hz.
      v -= right * side * Mathf.Clamp01(1.5f * fixedDeltaTime);
      body.linearVelocity = v;
      float maxSpeed = mine.m_throttle > 0.8f ? 7f : mine.m_throttle > 0.1f ? 4.5f : 0f;
      maxSpeed *= Mathf.Lerp(1f, 0.35f, Mathf.InverseLerp(30f, 150f, mine.TurnNeed));
      if (mine.Unsticking) maxSpeed = -2.5f;
      float speed = Vector3.Dot(body.linearVelocity, fwd);
      // Forward speed changes by at most 0.8 m/s per second.
      float push = Mathf.Clamp(maxSpeed - speed, -1f, 1f) * 0.8f * fixedDeltaTime;
      body.AddForce(fwd * push, ForceMode.VelocityChange);
      // Yaw toward the rudder's offered heading, matching the far hull's turn rate.
      float yaw = Mathf.Clamp(-mine.Rudder, -1f, 1f) * 24f * Mathf.Deg2Rad;
      Vector3 wv = body.angularVelocity;
      // The yaw rate changes by at most 0.9 rad/s per second.
      wv.y = Mathf.MoveTowards(wv.y, yaw, 0.9f * fixedDeltaTime);
      body.angularVelocity = wv;
    }
  }

  // Enemy hulls near a peer keep an owner so they go on sailing, crew included, and wild ones
  // vanish once nobody has been near for a while.
  [HarmonyPatch(typeof(ZDOMan), "ReleaseNearbyZDOS")]
  public static class EnemyShipKeepOwner {
    private static readonly List<ZDO> s_ships = new();
    private static readonly List<ZDO> s_tmp = new();
    private static readonly Dictionary<ZDOID, float> s_alone = new();
    private static float s_nextScan;

    // The ownership ring, tied to the world's synced simulation distance and clamped.
    internal static float KeepRange() {
      try {
        var d = ZNet.instance.GetSyncedSimulationDistance();
        // 4 zones gives 217.6 m and 10 zones gives 544 m, kept within 200-1000 m.
        return Mathf.Clamp(d.TotalSimulationDistance * 64f * 0.85f, 200f, 1000f);
      } catch { return 500f; }
    }

    // Collate the world's enemy-flagged hulls and drop the wild ones where nobody is looking.
    private static void Scan() {
      s_ships.Clear();
      foreach (string prefab in new[] { "Karve", "VikingShip" }) {
        s_tmp.Clear();
        for (int done = 0, tries = 0; tries < 10000 && !ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, s_tmp, ref done); tries++) { }
        foreach (var z in s_tmp)
          if (z != null && z.GetBool("cb_enemy_ship")) s_ships.Add(z);
      }
      CleanUp();
    }

    private static void CleanUp() {
      var refs = new List<Vector3>();
      foreach (var peer in ZNet.instance.GetPeers()) refs.Add(peer.m_refPos);
      // A listen host's own position also counts, besides the connected peers'.
      if (!ZNet.instance.IsDedicated()) refs.Add(ZNet.instance.GetReferencePosition());
      // Iterates over a copy, since ships are removed inside the loop.
      foreach (var z in new List<ZDO>(s_ships)) {
        if (z == null || !z.IsValid() || !z.GetBool("cb_enemy_wild")) continue;
        Vector3 at = z.GetPosition();
        float near = float.MaxValue;
        foreach (var r in refs) near = Mathf.Min(near, new Vector2(r.x - at.x, r.z - at.z).magnitude);
        // Anyone within 1.3 km resets the 3-minute timer.
        if (near < 1300f) s_alone.Remove(z.m_uid);
        else if (!s_alone.TryGetValue(z.m_uid, out float alone)) s_alone[z.m_uid] = Time.time;
        else if (Time.time - alone < 180f) { }
        else {
          s_alone.Remove(z.m_uid);
          int total = z.GetInt(EnemyShips.ZCrewCount);
          for (int i = 0; i < total; i++) {
            ZDO c = ZDOMan.instance.GetZDO(z.GetZDOID(EnemyShips.CrewIdKey(i)));
            // Crew go first. Each record is taken over before it is destroyed.
            if (c != null && c.IsValid()) { c.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(c); }
          }
          z.SetOwner(ZDOMan.GetSessionID());
          ZDOMan.instance.DestroyZDO(z);
          s_ships.Remove(z);
          Plugin.Log.LogInfo($"navy: a wild ship sailed off (no one within 1.3 km for 3 minutes) at {at:F0}");
        }
      }
    }

    [HarmonyPostfix]
    private static void Postfix(Vector3 refPosition, long uid) {
      try {
        // Runs once per peer; the scan is limited to every 10 s.
        if (Time.time > s_nextScan) { s_nextScan = Time.time + 10f; Scan(); }
        float range = KeepRange();
        foreach (var z in s_ships) {
          if (z == null || !z.IsValid()) continue;
          Vector3 at = z.GetPosition();
          Vector2 d = new(at.x - refPosition.x, at.z - refPosition.z);
          if (d.magnitude > range) continue;
          // Only ownerless ships are claimed; a ship another peer owns is left alone, crew
          // included.
          if (!z.HasOwner()) z.SetOwner(uid);
          if (z.GetOwner() != uid) continue;
          // Unowned crew go to the hull's owner.
          int total = z.GetInt(EnemyShips.ZCrewCount);
          for (int i = 0; i < total; i++) {
            ZDO c = ZDOMan.instance.GetZDO(z.GetZDOID(EnemyShips.CrewIdKey(i)));
            if (c != null && c.IsValid() && !c.HasOwner()) c.SetOwner(uid);
          }
        }
      } catch (Exception e) { Plugin.Log.LogWarning("navy: keep owner: " + e.Message); }
    }

    // Called where enemy ships are spawned, so a ship of the session is known at once.
    internal static void Track(ZDO z) {
      // Contains keeps a ship from being tracked twice.
      if (z != null && !s_ships.Contains(z)) s_ships.Add(z);
    }
  }
}
