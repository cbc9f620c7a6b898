// Plain stand-in of Valheim's own classes: creature AI (targets, movement, attacks), taming and loot drops.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Base of every creature brain: senses, moves, alert state, patrol point.</summary>
public partial class BaseAI : MonoBehaviour
{
    public static List<BaseAI> m_instances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public float m_viewAngle = 90f;
    public float m_hearRange = 9999f;
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_randomFly;
    public float m_chanceToTakeoff = 1f;
    public float m_chanceToLand = 1f;
    public float m_groundDuration = 10f;
    public float m_airDuration = 10f;
    public bool m_avoidWater = true;
    public string m_spawnMessage = "";
    public string m_deathMessage = "";
    public string m_alertedMessage = "";

    public Character m_character;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Tameable m_tamable;
    public bool m_alerted;
    public bool m_aggravated;
    public bool m_patrol;
    public Vector3 m_patrolPoint = Vector3.zero;
    public Vector3 m_spawnPoint = Vector3.zero;
    public Vector3 m_randomMoveTarget = Vector3.zero;
    public float m_randomMoveUpdateTimer;
    public float m_timeSinceHurt = 99999f;
    public float m_flyTimer;
    public Character m_lastAttacker;

    public virtual void Awake()
    {
        if (!m_instances.Contains(this))
        {
            m_instances.Add(this);
        }
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_tamable = GetComponent<Tameable>();
        m_spawnPoint = transform.position;
        m_randomMoveTarget = transform.position;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            m_alerted = zdo.GetBool(ZDOVars.s_alert, false);
            m_patrol = zdo.GetBool(ZDOVars.s_patrol, false);
            m_patrolPoint = zdo.GetVec3(ZDOVars.s_patrolPoint, transform.position);
            m_spawnPoint = zdo.GetVec3(ZDOVars.s_spawnPoint, transform.position);
            zdo.Set(ZDOVars.s_spawnPoint, m_spawnPoint);
        }
        if (!string.IsNullOrEmpty(m_spawnMessage) && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_spawnMessage);
        }
    }

    public virtual void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public ZDO Zdo()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    public void FixedUpdate()
    {
        if (m_character == null)
        {
            m_character = GetComponent<Character>();
        }
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        float dt = Time.fixedDeltaTime;
        m_timeSinceHurt += dt;
        UpdateAI(dt);
    }

    /// <summary>One step of thinking; false when the creature can't think now.</summary>
    public virtual bool UpdateAI(float dt)
    {
        if (m_character == null || m_character.IsDead())
        {
            return false;
        }
        if (m_randomFly && m_character.m_flying)
        {
            UpdateTakeoffLanding(dt);
        }
        return true;
    }

    /// <summary>Flying creatures land now and then and take off again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTakeoffLanding(float dt)
    {
        m_flyTimer += dt;
        if (m_character.IsFlying())
        {
            if (m_flyTimer > m_airDuration && Random.value < m_chanceToLand)
            {
                m_flyTimer = 0f;
                m_character.Land();
            }
        }
        else if (m_flyTimer > m_groundDuration && Random.value < m_chanceToTakeoff)
        {
            m_flyTimer = 0f;
            m_character.TakeOff();
        }
    }

    // ---- alert and aggravation --------------------------------------------------

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public virtual void SetAlerted(bool alert)
    {
        if (m_alerted == alert)
        {
            return;
        }
        m_alerted = alert;
        Zdo()?.Set(ZDOVars.s_alert, alert);
        if (alert)
        {
            m_alertedEffects?.Create(transform.position, Quaternion.identity);
            if (!string.IsNullOrEmpty(m_alertedMessage) && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_alertedMessage);
            }
        }
    }

    public bool IsAggravated()
    {
        return m_aggravated;
    }

    /// <summary>The creature was hit.</summary>
    public virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        m_lastAttacker = attacker;
        SetAlerted(true);
    }

    // ---- friend or foe -----------------------------------------------------------

    public bool IsEnemy(Character other)
    {
        return IsEnemy(m_character, other);
    }

    /// <summary>Whether two characters fight each other (faction rules; tamed creatures side with players).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b)
        {
            return false;
        }
        // creatures of one group (a pack) never fight each other, tamed or not
        if (a.GetGroup().Length > 0 && a.GetGroup() == b.GetGroup())
        {
            return false;
        }
        Character.Faction fa = a.GetFaction();
        Character.Faction fb = b.GetFaction();
        bool aTamed = a.IsTamed();
        bool bTamed = b.IsTamed();
        if (aTamed || bTamed)
        {
            if (aTamed && bTamed)
            {
                return false;
            }
            if (aTamed && (fb == Character.Faction.Players || fb == Character.Faction.PlayerSpawned))
            {
                return false;
            }
            if (bTamed && (fa == Character.Faction.Players || fa == Character.Faction.PlayerSpawned))
            {
                return false;
            }
            Character wild = aTamed ? b : a;
            BaseAI wildAi = wild.GetBaseAI();
            if (wild.GetFaction() == Character.Faction.AnimalsVeg && (wildAi == null || !wildAi.IsAggravated()))
            {
                return true;
            }
            return wild.GetFaction() != Character.Faction.Dverger || (wildAi != null && wildAi.IsAggravated());
        }
        if (fa == fb)
        {
            return false;
        }
        if (fa == Character.Faction.AnimalsVeg || fb == Character.Faction.AnimalsVeg)
        {
            return false;
        }
        if (fa == Character.Faction.Dverger || fb == Character.Faction.Dverger)
        {
            Character d = fa == Character.Faction.Dverger ? a : b;
            Character other = d == a ? b : a;
            BaseAI ai = d.GetBaseAI();
            return other.GetFaction() == Character.Faction.Players && ai != null && ai.IsAggravated();
        }
        if ((fa == Character.Faction.Players && fb == Character.Faction.PlayerSpawned)
            || (fb == Character.Faction.Players && fa == Character.Faction.PlayerSpawned))
        {
            return false;
        }
        if (fa == Character.Faction.TrainingDummy || fb == Character.Faction.TrainingDummy)
        {
            return fa == Character.Faction.Players || fb == Character.Faction.Players;
        }
        if (fa == Character.Faction.Players || fb == Character.Faction.Players
            || fa == Character.Faction.PlayerSpawned || fb == Character.Faction.PlayerSpawned)
        {
            return true;
        }
        // different monster factions leave each other alone
        return false;
    }

    // ---- senses ------------------------------------------------------------

    public bool CanSeeTarget(Character target)
    {
        if (target == null)
        {
            return false;
        }
        Player p = target as Player;
        if (p != null && p.InGhostMode())
        {
            return false;
        }
        float dist = Vector3.Distance(target.transform.position, transform.position);
        if (dist > m_viewRange)
        {
            return false;
        }
        Vector3 to = target.transform.position - transform.position;
        to.y = 0f;
        return dist < 5f || to.sqrMagnitude < 0.0001f || m_alerted || Vector3.Angle(transform.forward, to) <= m_viewAngle;
    }

    public bool CanHearTarget(Character target)
    {
        if (target == null)
        {
            return false;
        }
        Player p = target as Player;
        if (p != null && p.InGhostMode())
        {
            return false;
        }
        return Vector3.Distance(target.transform.position, transform.position) < Mathf.Min(m_hearRange, 10f);
    }

    public bool CanSenseTarget(Character target)
    {
        return CanSeeTarget(target) || CanHearTarget(target);
    }

    /// <summary>The nearest enemy this creature can sense.</summary>
    public Character FindEnemy()
    {
        Character best = null;
        float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == m_character || c.IsDead() || !IsEnemy(c) || !CanSenseTarget(c))
            {
                continue;
            }
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }

    // ---- movement ----------------------------------------------------------

    /// <summary>Walks towards a point; true once within dist of it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        if (m_character == null || !m_character.IsFlying())
        {
            to.y = 0f;
        }
        if (to.magnitude <= Mathf.Max(dist, 0.05f))
        {
            StopMoving();
            return true;
        }
        MoveTowards(to.normalized, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        if (m_character == null)
        {
            return;
        }
        dir = dir.normalized;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir);
        LookTowards(dir);
    }

    public void LookTowards(Vector3 dir)
    {
        if (m_character != null)
        {
            m_character.SetLookDir(dir);
        }
    }

    public void StopMoving()
    {
        if (m_character != null)
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    /// <summary>Wanders around a point now and then.</summary>
    public void RandomMovement(float dt, Vector3 centerPoint)
    {
        m_randomMoveUpdateTimer += dt;
        if (m_randomMoveUpdateTimer > m_randomMoveInterval)
        {
            m_randomMoveUpdateTimer = 0f;
            Vector2 r = Random.insideUnitCircle * m_randomMoveRange;
            m_randomMoveTarget = centerPoint + new Vector3(r.x, 0f, r.y);
        }
        MoveTo(dt, m_randomMoveTarget, 0.5f, false);
    }

    public void SetPatrolPoint()
    {
        SetPatrolPoint(transform.position);
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            zdo.Set(ZDOVars.s_patrol, true);
            zdo.Set(ZDOVars.s_patrolPoint, point);
        }
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
        Zdo()?.Set(ZDOVars.s_patrol, false);
    }
}

/// <summary>A monster's brain: finds enemies, chases and attacks them; followers follow.</summary>
public partial class MonsterAI : BaseAI
{
    public bool m_attackPlayerObjects = true;
    public float m_minAttackInterval;
    public bool m_sleeping;
    public float m_wakeupRange = 5f;
    public EffectList m_wakeupEffects = new EffectList();

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public GameObject m_follow;
    public Vector3 m_lastKnownTargetPos = Vector3.zero;
    public float m_updateTargetTimer;
    public float m_timeSinceAttacking;
    public float m_timeSinceSensedTargetCreature;

    public override void Awake()
    {
        base.Awake();
        ZDO zdo = Zdo();
        if (zdo != null)
        {
            m_sleeping = m_sleeping && zdo.GetBool("sleeping", true);
        }
    }

    /// <summary>One step: target, chase and attack, else follow, else wander.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_sleeping)
        {
            UpdateSleep(dt);
            return true;
        }
        Humanoid humanoid = m_character as Humanoid;
        m_timeSinceAttacking += dt;
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        if (m_targetCreature != null && (canHearTarget || canSeeTarget || m_timeSinceSensedTargetCreature < 10f))
        {
            ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            if (humanoid != null && weapon == null)
            {
                weapon = humanoid.EquipBestWeapon(m_targetCreature, null, null, null);
            }
            float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
            float interval = weapon != null ? Mathf.Max(m_minAttackInterval, weapon.m_shared.m_aiAttackInterval) : 2f;
            Vector3 targetPos = m_targetCreature.transform.position;
            m_lastKnownTargetPos = targetPos;
            float dist = Vector3.Distance(targetPos, transform.position) - m_targetCreature.GetRadius();
            if (dist > range)
            {
                MoveTo(dt, targetPos, range * 0.8f, IsAlerted());
            }
            else
            {
                StopMoving();
                LookTowards(targetPos - transform.position);
                if (m_timeSinceAttacking >= interval && humanoid != null && !humanoid.InAttack())
                {
                    m_timeSinceAttacking = 0f;
                    humanoid.StartAttack(m_targetCreature, false);
                }
            }
            return true;
        }
        if (m_targetStatic != null && m_attackPlayerObjects && humanoid != null)
        {
            Vector3 at = m_targetStatic.GetCenter();
            if (!MoveTo(dt, at, 2f, true))
            {
                return true;
            }
            LookTowards(at - transform.position);
            if (m_timeSinceAttacking > 2f && !humanoid.InAttack())
            {
                m_timeSinceAttacking = 0f;
                humanoid.StartAttack(null, false);
            }
            return true;
        }
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    /// <summary>Picks and keeps a target; tells whether it can be heard or seen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_updateTargetTimer -= dt;
        if (m_updateTargetTimer <= 0f && (m_character == null || !m_character.InAttack()))
        {
            m_updateTargetTimer = Player.IsPlayerInRange(transform.position, 50f) ? 2f : 6f;
            Character enemy = FindEnemy();
            if (enemy != null)
            {
                m_targetCreature = enemy;
                m_targetStatic = null;
            }
        }
        if (m_targetCreature != null && (m_targetCreature.IsDead() || !IsEnemy(m_targetCreature)))
        {
            m_targetCreature = null;
        }
        canHearTarget = false;
        canSeeTarget = false;
        if (m_targetCreature != null)
        {
            canHearTarget = CanHearTarget(m_targetCreature);
            canSeeTarget = CanSeeTarget(m_targetCreature);
            if (canHearTarget || canSeeTarget)
            {
                m_timeSinceSensedTargetCreature = 0f;
                SetAlerted(true);
            }
            else
            {
                m_timeSinceSensedTargetCreature += dt;
                if (m_timeSinceSensedTargetCreature > 30f)
                {
                    m_targetCreature = null;
                }
            }
        }
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && m_targetCreature == null && IsEnemy(attacker))
        {
            m_targetCreature = attacker;
        }
    }

    public override void SetAlerted(bool alert)
    {
        if (alert)
        {
            m_timeSinceSensedTargetCreature = 0f;
        }
        base.SetAlerted(alert);
    }

    public void UpdateSleep(float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != m_character && IsEnemy(c) && Vector3.Distance(c.transform.position, transform.position) < m_wakeupRange)
            {
                Wakeup();
                return;
            }
        }
    }

    public void Wakeup()
    {
        m_sleeping = false;
        Zdo()?.Set("sleeping", false);
        m_wakeupEffects?.Create(transform.position, Quaternion.identity);
    }

    public void IdleMovement(float dt)
    {
        Vector3 center = m_patrol ? m_patrolPoint : m_spawnPoint;
        if (m_character != null && m_character.IsTamed() && !m_patrol)
        {
            StopMoving();
            return;
        }
        RandomMovement(dt, center);
    }

    /// <summary>Keeps close to the followed object.</summary>
    public void Follow(GameObject go, float dt)
    {
        float dist = Vector3.Distance(go.transform.position, transform.position);
        bool run = dist > 10f;
        if (dist < 3f)
        {
            StopMoving();
            return;
        }
        MoveTo(dt, go.transform.position, 0f, run);
    }

    /// <summary>Makes the creature a tame companion.</summary>
    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
        m_targetCreature = null;
        m_targetStatic = null;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public Character GetTargetCreature()
    {
        return m_targetCreature;
    }
}

/// <summary>An animal's brain: flees from what hurts it, otherwise wanders.</summary>
public partial class AnimalAI : BaseAI
{
    public float m_timeToSafe = 4f;

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        if (m_lastAttacker != null && m_timeSinceHurt < m_timeToSafe)
        {
            Vector3 away = transform.position - m_lastAttacker.transform.position;
            away.y = 0f;
            MoveTowards(away.sqrMagnitude > 0.0001f ? away.normalized : transform.forward, true);
            return true;
        }
        SetAlerted(false);
        RandomMovement(dt, m_spawnPoint);
        return true;
    }
}

/// <summary>Taming, petting, following and naming of a creature.</summary>
public partial class Tameable : MonoBehaviour, Interactable, Hoverable, TextReceiver
{
    public bool m_startsTamed;
    public EffectList m_petEffect = new EffectList();
    public bool m_commandable;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;

    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;
    public float m_lastPetTime;

    /// <summary>
    /// The only ways to tame a creature here are m_startsTamed and MonsterAI.MakeTame. This stub
    /// tracks no feeding or tameness progress, unlike the game, where a wild creature becomes tame
    /// after it has been fed for a while.
    /// </summary>
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_startsTamed && m_character != null)
        {
            m_character.SetTamed(true);
        }
    }

    public bool IsTamed()
    {
        return m_character != null && m_character.IsTamed();
    }

    public string GetHoverName()
    {
        string baseName = m_character != null
            ? (Localization.instance != null ? Localization.instance.Localize(m_character.m_name) : m_character.m_name) : "";
        if (!IsTamed())
        {
            return baseName;
        }
        string text = GetText();
        return string.IsNullOrEmpty(text) ? baseName : text;
    }

    public string GetHoverText()
    {
        if (m_character == null)
        {
            return "";
        }
        string s = m_character.GetHoverName();
        if (IsTamed())
        {
            s += " ( $hud_tame )";
            s += "\n[<color=yellow><b>$KEY_Use</b></color>] " + (m_commandable ? "$hud_tamefollow" : "$hud_pet");
            s += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $hud_rename";
        }
        return s;
    }

    /// <summary>Pets a tame creature (commandable ones start or stop following).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed())
        {
            return false;
        }
        if (alt)
        {
            if (TextInput.instance != null)
            {
                TextInput.instance.RequestText(this, "$hud_rename", 10);
            }
            return true;
        }
        if (Time.time - m_lastPetTime > 1f)
        {
            m_lastPetTime = Time.time;
            m_petEffect?.Create(transform.position, transform.rotation);
            if (m_commandable)
            {
                Command(user);
            }
            else
            {
                user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamelove");
            }
            return true;
        }
        return false;
    }

    /// <summary>Follow me / stay here.</summary>
    public void Command(Humanoid user, bool message = true)
    {
        if (m_monsterAI == null || user == null)
        {
            return;
        }
        if (m_monsterAI.GetFollowTarget() == null)
        {
            m_monsterAI.SetFollowTarget(user.gameObject);
            m_monsterAI.ResetPatrolPoint();
            if (m_nview != null && m_nview.IsValid() && user is Player p)
            {
                m_nview.GetZDO().Set(ZDOVars.s_follow, p.GetPlayerName());
            }
            if (message)
            {
                user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
            }
        }
        else
        {
            m_monsterAI.SetFollowTarget(null);
            m_monsterAI.SetPatrolPoint();
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.GetZDO().Set(ZDOVars.s_follow, "");
            }
            if (message)
            {
                user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
            }
        }
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public string GetText()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";
    }

    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_tamedName, text ?? "");
        }
    }
}

/// <summary>What a creature drops when it dies.</summary>
public partial class CharacterDrop : MonoBehaviour
{
    [System.Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;
    public Character m_character;

    public void Awake()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>Rolls the drops: (prefab, amount) pairs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop d in m_drops)
        {
            if (d == null || d.m_prefab == null)
            {
                continue;
            }
            float chance = d.m_chance;
            if (d.m_levelMultiplier)
            {
                chance *= level;
            }
            if (Random.value > chance)
            {
                continue;
            }
            int amount = Random.Range(d.m_amountMin, d.m_amountMax + 1);
            if (d.m_levelMultiplier)
            {
                amount *= level;
            }
            if (d.m_onePerPlayer)
            {
                amount = Mathf.Max(1, Player.GetAllPlayers().Count);
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
            }
        }
        return list;
    }

    /// <summary>Called when the character dies: drops its loot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        Vector3 at = (m_character != null ? m_character.GetCenterPoint() : transform.position) + m_spawnOffset;
        DropItems(GenerateDropList(), at, 0.5f);
    }

    /// <summary>Spawns the drops around a point (items in stacks).</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> kv in drops)
        {
            GameObject prefab = kv.Key;
            int left = kv.Value;
            ItemDrop proto = prefab.GetComponent<ItemDrop>();
            int stack = proto != null ? Mathf.Max(1, proto.m_itemData.m_shared.m_maxStackSize) : 1;
            while (left > 0)
            {
                Vector2 r = Random.insideUnitCircle * dropArea;
                Vector3 at = centerPos + new Vector3(r.x, 0f, r.y);
                GameObject go = Object.Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0, 360), 0f));
                ItemDrop drop = go.GetComponent<ItemDrop>();
                int n = Mathf.Min(left, stack);
                if (drop != null)
                {
                    drop.SetStack(n);
                    left -= n;
                }
                else
                {
                    left--;
                }
            }
        }
    }
}

/// <summary>A weighted loot table (chests, pickables, rocks, trees).</summary>
[System.Serializable]
public partial class DropTable
{
    [System.Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;

        public DropData()
        {
            m_item = null;
            m_stackMin = 1;
            m_stackMax = 1;
            m_weight = 1f;
            m_dontScale = false;
        }
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public DropTable()
    {
    }

    public DropTable Clone()
    {
        DropTable copy = (DropTable)MemberwiseClone();
        copy.m_drops = new List<DropData>(m_drops);
        return copy;
    }

    public bool IsEmpty()
    {
        return m_drops == null || m_drops.Count == 0;
    }

    /// <summary>Rolls the table: each picked entry once (oneOfEach) or weighted picks with repeats.</summary>
    public List<DropData> Roll()
    {
        List<DropData> result = new List<DropData>();
        if (IsEmpty() || Random.value > m_dropChance)
        {
            return result;
        }
        List<DropData> pool = new List<DropData>(m_drops);
        int count = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (DropData d in pool)
            {
                total += d.m_weight;
            }
            float pick = Random.Range(0f, total);
            int index = pool.Count - 1;
            float acc = 0f;
            for (int k = 0; k < pool.Count; k++)
            {
                acc += pool[k].m_weight;
                if (pick <= acc)
                {
                    index = k;
                    break;
                }
            }
            result.Add(pool[index]);
            if (m_oneOfEach)
            {
                pool.RemoveAt(index);
            }
        }
        return result;
    }

    public List<GameObject> GetDropList()
    {
        List<GameObject> list = new List<GameObject>();
        foreach (DropData d in Roll())
        {
            if (d.m_item == null)
            {
                continue;
            }
            int n = Random.Range(d.m_stackMin, d.m_stackMax + 1);
            for (int i = 0; i < n; i++)
            {
                list.Add(d.m_item);
            }
        }
        return list;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> list = new List<ItemDrop.ItemData>();
        foreach (DropData d in Roll())
        {
            ItemDrop drop = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = d.m_item;
            item.m_stack = Mathf.Min(Random.Range(d.m_stackMin, d.m_stackMax + 1), Mathf.Max(1, item.m_shared.m_maxStackSize));
            if (item.m_stack > 0)
            {
                list.Add(item);
            }
        }
        return list;
    }
}
