using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Selnovia {
  // What they give you, by kind. Each soul is born with one or two.
  public static class WispPowers {
    /// <summary>
    /// Perks are saved by name, as text, so renaming a member drops it from existing souls.
    /// </summary>
    public enum Perk {
      Lantern,      // brighter light, and more mist cleared
      Guardian,     // your revive recharges faster
      Mender,       // health regeneration
      Breath,       // stamina regeneration
      Hearth,       // resistant to frost
      Featherfall,  // fall damage halved
      Hush,         // sneaking
      Fleet,        // movement
    }
    public const string PerksKey = "cb_wisp_perks";
    const string SoulSE = "SE_CB_WispSoul";
    const string RestSE = "SE_CB_WispResting";

    /// <summary>
    /// Zero means inactive: Downed and Reviving test for a value above zero.
    /// </summary>
    internal static float s_shieldUntil, s_downUntil, s_downSince, s_reviveStart;
    public const float ReviveSeconds = 5f; // how long the standing takes
    static Ragdoll s_ragdoll; // your body, on the ground where you fell
    const string UpRpc = "CB_WispUp";
    /// <summary>
    /// Keyed by world, so the cooldown in one world doesn't carry into another.
    /// </summary>
    static string ReadyKey { get {
      return "cb_wisp_revive_ready_" + (ZNet.instance ? ZNet.instance.GetWorldUID() : 0);
    }}
    public static bool Reviving { get { return s_reviveStart > 0f; } }

    // End the downed limbo right away and start the standing: for when the
    // wisp still isn't coming, you were taken out of combat, or it's gone.
    internal static void BeginRevive(string why) {
      // Does nothing unless downed, and never restarts a standing already under way.
      if (!Downed || Reviving) return;
      s_reviveStart = Time.time;
      s_downUntil = Time.time + ReviveSeconds;
      // The shield outlasts the standing by 2 s.
      s_shieldUntil = s_downUntil + 2f;
      Plugin.Log.LogInfo($"wisp soul: revive starting ({why}, {Time.time - s_downSince:0.0} s after falling)");
    }
    // Down in the body, you stay where you fell: your body on the ground.
    public static Vector3 DownAt(Player p) {
      return s_ragdoll ? s_ragdoll.GetAverageBodyPosition() : p.transform.position;
    }
    public static bool Downed { get { return s_downUntil > 0f; } }

    static UnityEngine.Sprite s_icon;
    public static void Register(UnityEngine.Sprite icon) {
      s_icon = icon;
      var se = ScriptableObject.CreateInstance<SE_Stats>();
      se.name = SoulSE;
      se.m_name = "Wisp Soul";
      se.m_icon = icon;
      se.m_tooltip = "Your wisp is with you.";
      Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
        new Jotunn.Entities.CustomStatusEffect(se, false));
      var rest = ScriptableObject.CreateInstance<SE_Stats>();
      rest.name = RestSE;
      rest.m_name = "Wisp resting";
      rest.m_icon = icon;
      rest.m_tooltip = "Your wisp spent itself to save you. It can't do so again until it has rested.";
      Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
        new Jotunn.Entities.CustomStatusEffect(rest, false));
    }

    public static List<Perk> Perks(ItemDrop.ItemData soul) {
      var list = new List<Perk>();
      string s;
      if (soul == null || !soul.m_customData.TryGetValue(PerksKey, out s)) return list;
      foreach (var p in s.Split(',')) {
        Perk perk;
        if (Enum.TryParse(p, out perk)) list.Add(perk);
      }
      return list;
    }
    public static bool Has(ItemDrop.ItemData soul, Perk p) {
      return Perks(soul).Contains(p);
    }
    public static void Roll(ItemDrop.ItemData soul) {
      // A soul rolls once; Reroll has to remove the key before rolling again.
      if (soul == null || soul.m_customData.ContainsKey(PerksKey)) return;
      var all = ((Perk[])Enum.GetValues(typeof(Perk))).ToList();
      var pick = new List<Perk>();
      // 30% of souls get two perks; removing each pick from the pool keeps them distinct.
      int n = UnityEngine.Random.value < 0.3f ? 2 : 1;
      for (int i = 0; i < n; i++) {
        var p = all[UnityEngine.Random.Range(0, all.Count)];
        all.Remove(p);
        pick.Add(p);
      }
      soul.m_customData[PerksKey] = string.Join(",", pick);
      Plugin.Log.LogInfo("wisp soul: born with " + string.Join(", ", pick));
    }

    static readonly Dictionary<Perk, string> s_desc = new Dictionary<Perk, string> {
      { Perk.Lantern, "a brighter, wider light, and more mist cleared" },
      { Perk.Guardian, "its revive recharges twice as fast" },
      { Perk.Mender, "health regeneration +20%" },
      { Perk.Breath, "stamina regeneration +15%" },
      { Perk.Hearth, "resistant to frost" },
      { Perk.Featherfall, "fall damage halved" },
      { Perk.Hush, "sneaking +20%" },
      { Perk.Fleet, "movement +4%" },
    };
    public static string Describe(ItemDrop.ItemData soul) {
      var sb = new System.Text.StringBuilder();
      foreach (var p in Perks(soul))
        sb.Append($"\n<color=#ffd27a>{p}</color>: {s_desc[p]}");
      return sb.ToString();
    }

    // The worn soul's perks live as a status that shows on the HUD like any
    // other effect, and goes the moment the soul does.
    static string s_appliedFor;
    internal static void Tick(Player p) {
      if (!p || p.IsDead()) return;
      var soul = WispSoul.Worn(p);
      if (soul != null) Roll(soul);
      // They can be gifted more than one wisp; each one rolls its own gifts.
      foreach (var it in p.GetInventory().GetAllItems())
        if (WispSoul.Is(it)) Roll(it);
      var sem = p.GetSEMan();
      int hash = SoulSE.GetStableHashCode();
      string key = soul != null ? soul.m_customData[PerksKey] : null;
      // Rebuilt when the worn perk set changes or when the status was removed by anything else.
      if (key != s_appliedFor || (key != null && !sem.GetStatusEffect(hash))) {
        // Removed first so the old set's stats never stack with the new.
        sem.RemoveStatusEffect(hash, true);
        s_appliedFor = key;
        if (key != null) {
          var proto = ObjectDB.instance.GetStatusEffect(hash) as SE_Stats;
          if (proto != null) {
            var stats = sem.AddStatusEffect(proto, true) as SE_Stats;
            if (stats) Apply(stats, soul);
          }
        }
      }
      float left = ReviveLeft(p);
      int restHash = RestSE.GetStableHashCode();
      var rest = sem.GetStatusEffect(restHash);
      if (left > 1f && soul != null && !rest) {
        var restProto = ObjectDB.instance.GetStatusEffect(restHash);
        if (restProto != null) {
          var se = sem.AddStatusEffect(restProto, true);
          // The HUD timer counts down from what is left of the cooldown.
          if (se) { se.m_ttl = left; se.m_time = 0f; }
        }
      } else if ((left <= 1f || soul == null) && rest) {
        sem.RemoveStatusEffect(restHash, true);
      }
    }
    static void Apply(SE_Stats s, ItemDrop.ItemData soul) {
      var perks = Perks(soul);
      s.m_name = "Wisp Soul: " + string.Join(", ", perks);
      s.m_tooltip = "Your wisp is with you." + Describe(soul)
        + (ReviveDays() > 0 ? "\nIt will pull you back from a killing blow once it's rested." : "");
      s.m_icon = s_icon;
      s.m_hidden = true; // on the bar, not in Character > Active Effects
      s.m_healthRegenMultiplier = perks.Contains(Perk.Mender) ? 1.2f : 1f;
      s.m_staminaRegenMultiplier = perks.Contains(Perk.Breath) ? 1.15f : 1f;
      // -0.5 halves fall damage.
      s.m_fallDamageModifier = perks.Contains(Perk.Featherfall) ? -0.5f : 0f;
      s.m_stealthModifier = perks.Contains(Perk.Hush) ? 0.2f : 0f;
      s.m_speedModifier = perks.Contains(Perk.Fleet) ? 0.04f : 0f;
      s.m_mods = perks.Contains(Perk.Hearth)
        ? new List<HitData.DamageModPair> { new HitData.DamageModPair {
            m_type = HitData.DamageType.Frost,
            m_modifier = HitData.DamageModifier.Resistant } }
        : new List<HitData.DamageModPair>();
    }

    static float ReviveDays() {
      // One day when the setting is absent; zero or less turns the save off in TrySave.
      return Plugin.WispReviveDays == null ? 1f : Plugin.WispReviveDays.Value;
    }
    static double Now() {
      return ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0d;
    }
    public static float ReviveLeft(Player p) {
      string s;
      double readyAt;
      if (!p || !p.m_customData.TryGetValue(ReadyKey, out s)
          || !double.TryParse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture, out readyAt)) return 0f;
      float left = (float)Math.Max(0d, readyAt - Now());
      float full = FullCooldown(WispSoul.Worn(p));
      if (left > full + 1f) { // too long is corrupt or left over from before; never punish
        // E.g. with a 1200 s cooldown and 1500 s stored, the timer is reset to 1200 s from now.
        p.m_customData[ReadyKey] = (Now() + full).ToString(CultureInfo.InvariantCulture);
        Plugin.Log.LogInfo($"wisp soul: revive timer was {left / 60:0} min, capped to {full / 60:0} min");
        left = full;
      }
      return left;
    }

    // Back on your feet: the wisp gathers you and brings you to yours. Anyone
    // standing by sees it; the lying-down the others saw goes at once.
    internal static void GetUp(Player p) {
      // State is cleared before the death check, so a death still ends the downed limbo.
      s_downUntil = 0f;
      s_reviveStart = 0f;
      s_shieldUntil = Time.time + 2f;
      if (p.IsDead()) return; // the standing animation lost to a death; let it lie
      // The body goes; if it lies near you, you're put back on solid ground
      // where it lay.
      if (s_ragdoll) {
        var sp = s_ragdoll.GetAverageBodyPosition();
        float gh;
        // The player is moved only if the body lies within 6 m and solid ground is found under it,
        // and is set 0.05 above it.
        if (Vector3.Distance(sp, p.transform.position) < 6f
            && ZoneSystem.instance && ZoneSystem.instance.GetSolidHeight(sp, out gh, 1000)) {
          sp.y = gh + 0.05f;
          p.transform.position = sp;
          p.m_body.position = sp;
        }
        // A networked body goes through ZNetScene so it goes for everyone; otherwise it's
        // destroyed locally.
        if (s_ragdoll.m_nview && s_ragdoll.m_nview.IsValid())
          ZNetScene.instance.Destroy(s_ragdoll.gameObject);
        else UnityEngine.Object.Destroy(s_ragdoll.gameObject);
        s_ragdoll = null;
      }
      // Everybody nearby sees you stand up, not just those after the heal.
      p.m_nview.InvokeRPC(ZNetView.Everybody, UpRpc);
      p.m_animator.SetBool("wakeup", true);
      p.m_wakeupTimer = 0f;
      p.Heal(p.GetMaxHealth() * 0.3f);
      MythicWisps.Flare();
      p.Message(MessageHud.MessageType.Center, "Your wisp pulled you back!");
      Plugin.Log.LogInfo("wisp soul: back on your feet");
    }

    // God tool: ready it now, whatever the timer says.
    public static string ResetRevive(Player p) {
      if (!p) return "No player.";
      p.m_customData.Remove(ReadyKey);
      // Both the per-world key and the key without a world suffix are cleared.
      p.m_customData.Remove("cb_wisp_revive_ready");
      return "Your wisp's revive is ready.";
    }
    // God tool: the soul you carry gets a fresh set of gifts.
    public static string Reroll(Player p) {
      var soul = WispSoul.Worn(p);
      if (soul == null) return "No soul in your Wisp slot.";
      soul.m_customData.Remove(PerksKey);
      Roll(soul);
      s_appliedFor = null; // Tick puts the new set up
      return "Your soul's gifts: " + soul.m_customData[PerksKey];
    }

    // Lying down where you fell, the way dying would: your death ragdoll and
    // deathsound, without touching your health or running a death penalty.
    static void Collapse(Player p) {
      p.StopEmote();
      try {
        GameObject prefab = null;
        foreach (var fx in p.m_deathEffects.m_effectPrefabs)
          if (fx.m_prefab && fx.m_prefab.GetComponent<Ragdoll>()) { prefab = fx.m_prefab; break; }
        if (!prefab) {
          Plugin.Log.LogWarning("wisp soul: no death ragdoll found, staying on your feet");
          return;
        }
        var rd = UnityEngine.Object.Instantiate(prefab,
          p.transform.position, p.transform.rotation).GetComponent<Ragdoll>();
        var v = p.m_body.linearVelocity; // falling with you, toppling where you stop
        // A push stronger than twice the current velocity sets the topple instead, halved.
        if (p.m_pushForce.magnitude * 0.5f > v.magnitude) v = p.m_pushForce * 0.5f;
        rd.Setup(v, 0f, 0f, 0f, null, 1, false);
        p.OnRagdollCreated(rd);
        rd.CancelInvoke("DestroyNow"); // they come back; the body stays until they're up
        s_ragdoll = rd;
        p.m_nview.InvokeRPC(ZNetView.Everybody, "OnDeath"); // their death sound, to everyone near
      } catch (Exception e) { Plugin.Log.LogWarning("wisp soul: ragdoll: " + e.Message); }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    public static class RegisterUp {
      [HarmonyPostfix]
      static void Postfix(Player __instance) {
        // Only players with a network object can take the RPC.
        if (!__instance.m_nview || __instance.m_nview.GetZDO() == null) return;
        var pl = __instance;
        __instance.m_nview.Register(UpRpc, (long sender) => {
          // Every client shows the player's model again on stand-up.
          if (pl && pl.m_visual) pl.m_visual.SetActive(true);
        });
      }
    }

    static float FullCooldown(ItemDrop.ItemData soul) {
      float day = EnvMan.instance ? EnvMan.instance.m_dayLengthSec : 1200f;
      // E.g. a 1200 s day, 1 revive day and Guardian give 600 s.
      return ReviveDays() * day * (soul != null && Has(soul, Perk.Guardian) ? 0.5f : 1f);
    }
    // Called the moment a blow would kill you: if the worn soul is rested, it
    // spends itself and you go down instead of dying.
    internal static bool TrySave(Player p) {
      if (ReviveDays() <= 0f) return false;
      var soul = WispSoul.Worn(p);
      // Needs a worn soul and a finished cooldown.
      if (soul == null || ReviveLeft(p) > 0f) return false;
      float full = FullCooldown(soul);
      // The cooldown starts at the save itself, stored as invariant text so ReviveLeft parses it
      // in any culture.
      p.m_customData[ReadyKey] = (Now() + full).ToString(CultureInfo.InvariantCulture);
      s_downSince = Time.time;
      s_reviveStart = 0f;
      s_downUntil = Time.time + 60f; // downed, and shielded, for at most a minute
      s_shieldUntil = s_downUntil;
      Collapse(p); // lying down where it happened, not just flattened in place
      p.Message(MessageHud.MessageType.Center, "You fall... your wisp rushes to you");
      Plugin.Log.LogInfo($"wisp soul: revive used, back in {full / 60:0} min");
      return true;
    }
  }
}
