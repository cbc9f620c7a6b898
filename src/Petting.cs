using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Selnovia;

/// <summary>
/// Tap your own pet to make it fond of you: hearts, a little healing and, at most once a minute,
/// a point of friendship.
/// </summary>
public static class Petting
{
    private static readonly string[] Lines =
    {
        "{0} leans into your hand.",
        "{0} rumbles happily.",
        "{0} nudges you back.",
        "{0} looks pleased with itself.",
        "{0} closes its eyes for a moment.",
        "{0} wiggles with joy.",
        "{0} gives you a gentle bump.",
    };

    private static readonly Dictionary<int, float> s_lastFriend = [];
    private static readonly Dictionary<int, float> s_lastPet = [];
    private static EffectList s_hearts;

    /// <summary>Only mine, only alive.</summary>
    public static bool CanPet(Character c) => c != null && !c.IsDead() && Progression.IsMine(c);

    /// <summary>Take the pets. False if this one is not a pet, so the taming dialog still opens.</summary>
    public static bool Pet(Character c, Humanoid user)
    {
        if (!(CanPet(c) && user is Player p)) return false;

        // Both timers are keyed by this loaded object's instance ID, not by the saved creature.
        int id = c.GetInstanceID();
        // A second press within 1 s of the last one on this creature still returns true, so the
        // taming dialog stays shut. It gives no hearts, heal or message.
        if (s_lastPet.TryGetValue(id, out float last) && Time.time - last < 1f) return true;
        s_lastPet[id] = Time.time;

        // Your hand, your heart.
        if (p == Player.m_localPlayer) MythicWisps.OnPetted();
        Hearts().Create(c.transform.position, c.transform.rotation);

        // Heal and friendship change only on the machine that owns the creature's network object.
        // Hearts, the message and the turn run wherever this is called.
        if (c.m_nview.IsOwner())
        {
            // Heals 3% of max health per pet, e.g. 6 on a 200-health creature.
            c.Heal(c.GetMaxHealth() * 0.03f, true);
            // The first pet always grants a point. After that, one is granted only once more than
            // 60 s have passed.
            if (!s_lastFriend.TryGetValue(id, out float friendAt) || Time.time - friendAt > 60f)
            {
                s_lastFriend[id] = Time.time;
                Progression.AddFriendship(c, 1f);
            }
        }

        string line = string.Format(Lines[Random.Range(0, Lines.Length)], Progression.DisplayName(c));
        // Friendship is rounded to a whole number, e.g. 37.6 shows as 38/100.
        p.Message(MessageHud.MessageType.Center, $"{line}  <color=#ff8fb1>♥ {Progression.Friend(c):0}/100</color>");

        Vector3 d = p.transform.position - c.transform.position;
        // Flattened so the creature only turns about the vertical axis.
        d.y = 0f;
        // Within 0.1 m horizontally (0.01 squared) there is no usable direction to turn toward.
        if (d.sqrMagnitude > 0.01f)
        {
            BaseAI ai = c.GetBaseAI();
            ai?.LookTowards(d.normalized);
        }
        return true;
    }

    // Borrows the pet effect of a tameable creature; falls back to a healing effect.
    private static EffectList Hearts()
    {
        // Whatever is found first, the fallback included, is kept for the rest of the session.
        if (s_hearts != null) return s_hearts;
        foreach (string name in new[] { "Wolf", "Boar", "Lox", "Hen", "Asksvin" })
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            Tameable t = prefab != null ? prefab.GetComponent<Tameable>() : null;
            // The first species in list order with a non-empty pet effect wins.
            if (t != null && t.m_petEffect != null && t.m_petEffect.m_effectPrefabs is { Length: > 0 })
                return s_hearts = t.m_petEffect;
        }
        EffectList made = new();
        GameObject heal = AspectFx.Find("vfx_HealthUpgrade");
        // Left as an empty array, not null, when the healing prefab isn't found.
        made.m_effectPrefabs = heal != null ? [new EffectList.EffectData { m_prefab = heal, m_enabled = true }] : [];
        return s_hearts = made;
    }
}

/// <summary>
/// Lets creatures without a Tameable component be petted with a plain use press.
/// </summary>
public class PetSpot : MonoBehaviour, Interactable
{
    private Character m_character;
    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>
    /// Hold and alternate presses do nothing here and report false.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && !alt && Petting.Pet(m_character, user);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

[HarmonyPatch(typeof(Character), "Awake")]
public static class PetSpotAttach
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance)
    {
        // Creatures with a Tameable are handled by the prefix on Tameable.Interact instead.
        if (__instance.IsPlayer() || __instance.GetComponent<Tameable>() != null) return;
        // Guards against a second PetSpot on the same object.
        if (__instance.GetComponent<PetSpot>() == null) __instance.gameObject.AddComponent<PetSpot>();
    }
}

/// <summary>Your hand does the work when it is your pet; anyone else's still gets the dialog.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
public static class PetTameable
{
    [HarmonyPrefix]
    private static bool Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
    {
        // Hold and alternate presses fall through to the vanilla Interact.
        if (hold || alt) return true;
        Character c = __instance.GetComponent<Character>();
        if (!Petting.CanPet(c)) return true;
        __result = Petting.Pet(c, user);
        // This skips the vanilla Interact, and the caller gets Pet's answer instead.
        return false;
    }
}
