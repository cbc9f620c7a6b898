/*
 * Builds the visible side of creature aspects and hooks three Character methods. Attach puts a
 * holder object under the character holding a looping copy of an element effect, an optional aura
 * and, for shiny creatures, a gold light. AttachLoop and Puff make loose copies of effects in the
 * same way, with network views switched off around instantiation and removed afterwards. The two
 * Tint overloads swap each body renderer's shared materials for cached tinted copies made by
 * TintedCopy, and s_original maps every copy back to its source. The Harmony patches add an
 * AspectHolder on Awake, rewrite the hover name and adjust damage in RPC_Damage on the victim's
 * owner.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Selnovia
{
    /// <summary>
    /// The visible side of creature Aspects: looping element effects, auras,
    /// the shiny light, and tinted body materials (plain or staged).
    /// </summary>
    public static class AspectFx
    {
    /// <summary>
    /// Restart every particle system under an effect so it loops and never
    /// stops or destroys itself.
    /// </summary>
    public static void KeepLooping(GameObject fx)
    {
        // The true argument also includes inactive children, so systems that are switched off are
        // set to loop before they are ever enabled.
        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Stopping and clearing first makes each system restart from empty with the new
            // settings. Play(false) is enough because the loop already visits every child system.
            ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            // With no stop action, a system that finishes a cycle is not disabled or destroyed, so
            // the copy lives as long as its parent.
            main.stopAction = ParticleSystemStopAction.None;
            ps.Play(false);
        }
    }

    /// <summary>
    /// Make the effect read as dark violet smoke: recolored, larger and
    /// denser particles.
    /// </summary>
    internal static void Darken(GameObject fx)
    {
        // Start colour becomes a random pick between violet and a pale lilac. The alphas are
        // max(old, 0.4) times 0.9 and times 0.6. An old alpha of 0.2 gives 0.36 and 0.24, and an
        // old alpha of 1 gives 0.9 and 0.6.
        Color smoke = new Color(0.55f, 0.2f, 0.85f);
        foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            Color a = main.startColor.color;
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(smoke.r, smoke.g, smoke.b, Mathf.Clamp01(Mathf.Max(a.a, 0.4f) * 0.9f)),
                new Color(0.78f, 0.6f, 1f, Mathf.Clamp01(Mathf.Max(a.a, 0.4f) * 0.6f)));
            // These are in-place multipliers, so running Darken twice on one object compounds them
            // to 1.96 times the size and 4 times the emission rate.
            main.startSizeMultiplier *= 1.4f;
            var emit = ps.emission;
            emit.rateOverTimeMultiplier *= 2f;
        }
    }

    /// <summary>
    /// A copy of a spawned VFX, parented so it follows and loops at scale.
    /// ZNetView children are nested ZNet objects, so their ZNetViews are
    /// stripped.
    /// </summary>
    public static GameObject AttachLoop(string name, Transform parent, float scale)
    {
        var src = Find(name);
        if (src == null)
        {
            return null;
        }
        // The flag is true only for the Instantiate call. It is then restored to its earlier value
        // rather than to false, so a caller that had already set it keeps it.
        bool prev = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        var go = Object.Instantiate(src, parent, false);
        ZNetView.m_forceDisableInit = prev;
        foreach (ZNetView zn in go.GetComponentsInChildren<ZNetView>(true))
        {
            // The copy's ZNetViews and TimedDestruction components are removed, so the copy stays
            // local and lasts until its parent is destroyed.
            Object.Destroy(zn);
        }
        foreach (TimedDestruction td in go.GetComponentsInChildren<TimedDestruction>(true))
        {
            Object.Destroy(td);
        }
        // Because the copy was instantiated with worldPositionStays false, a zero local position
        // pins it to the parent's origin.
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = Vector3.one * scale;
        KeepLooping(go);
        return go;
    }

    /// <summary>
    /// Looks in the scene's prefab registry first, if a scene exists, then in Jotunn's
    /// PrefabManager. When both miss it logs a warning and returns null, which callers treat as "no
    /// effect".
    /// </summary>
    public static GameObject Find(string name)
    {
        GameObject src = null;
        if (ZNetScene.instance)
        {
            src = ZNetScene.instance.GetPrefab(name);
        }
        if (src == null)
        {
            src = PrefabManager.Instance.GetPrefab(name);
        }
        if (src == null)
        {
            Plugin.Log.LogWarning($"aspect vfx not found: {name}");
        }
        return src;
    }

    /// <summary>
    /// A one-shot effect at a position, scaled, removed after a few seconds.
    /// </summary>
    public static void Puff(string name, Vector3 pos, float scale)
    {
        var src = Find(name);
        if (src == null)
        {
            return;
        }
        // Same instantiate-and-strip sequence as AttachLoop, but TimedDestruction is kept. The
        // copy is unparented, unrotated and placed in world space.
        bool prev = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        var go = Object.Instantiate(src, pos, Quaternion.identity);
        ZNetView.m_forceDisableInit = prev;
        foreach (ZNetView zn in go.GetComponentsInChildren<ZNetView>(true))
        {
            Object.Destroy(zn);
        }
        go.transform.localScale = Vector3.one * scale;
        // The copy is destroyed after four seconds whether or not its particles have finished.
        Object.Destroy(go, 4f);
    }

    // =========================================================================
    // VISUALS: growable elemental auras on the creature
    // =========================================================================

    /// <summary>A parented copy of an element's status VFX, the optional aura,
    /// and a gold light for shiny creatures.</summary>
    public static GameObject Attach(Character c, Aspect a, bool shiny)
    {
        // Everything is built under this one holder, and the holder is returned, so destroying it
        // removes the effect, aura and light together.
        var holder = new GameObject("cb_aspect_aura");
        holder.transform.SetParent(c.transform, false);
        holder.transform.localPosition = Vector3.zero;

        // Source precedence: Electric always takes the lightning status effect, even when that
        // lookup returns null. Frost prefers the freezing status effect and falls back to the
        // named prefab. Other aspects use the name table. An aspect with neither gets no effect
        // copy but can still get the aura and the light.
        GameObject src = null;
        if (Vfx.TryGetValue(a, out string fx))
        {
            src = Find(fx);
        }
        if (a == Aspect.Electric)
        {
            src = StatusVfx(SEMan.s_statusEffectLightning);
        }
        if (a == Aspect.Frost)
        {
            src = StatusVfx(SEMan.s_statusEffectFreezing) ?? src;
        }
        if (src != null)
        {
            bool prev = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true; // nested ZNet objects in status VFX
            var go = Object.Instantiate(src, holder.transform, false);
            ZNetView.m_forceDisableInit = prev;
            foreach (ZNetView zn in go.GetComponentsInChildren<ZNetView>(true))
            {
                Object.Destroy(zn);
            }
            foreach (TimedDestruction td in go.GetComponentsInChildren<TimedDestruction>(true))
            {
                Object.Destroy(td);
            }
            go.transform.localPosition = Vector3.zero;
            // Match the creature, with a sane cap. Smaller than the stock
            // burn/wet effects on purpose: an aura should flow, not engulf.
            float r = Mathf.Max(0.4f, c.GetRadius());
            // The radius is floored at 0.4, divided by 0.5, clamped to 0.6–3 and multiplied by
            // 0.6. A radius of 0.2 gives 0.48, a radius of 0.5 gives 0.6, and a radius of 2 is
            // capped at 1.8.
            go.transform.localScale = Vector3.one * Mathf.Clamp(r / 0.5f, 0.6f, 3f) * 0.6f;
            KeepLooping(go);
            // Darken runs after KeepLooping, so it changes multipliers on systems that are already
            // playing.
            if (a == Aspect.Dark)
            {
                Darken(go);
            }
        }

        if (Plugin.Auras.Value)
        {
            AuraFx.Build(holder.transform, c, a, shiny);
        }

        if (shiny)
        {
            GameObject l = new GameObject("cb_aspect_light");
            l.transform.SetParent(holder.transform, false);
            // The light sits at 60% of the creature's height. It has no shadows, which keeps an
            // extra per-creature light cheap.
            l.transform.localPosition = Vector3.up * c.GetHeight() * 0.6f;
            var light = l.AddComponent<Light>();
            ColorUtility.TryParseHtmlString("#ffd700", out Color gold);
            light.color = gold;
            light.range = 4f;
            light.intensity = 2f;
            light.shadows = LightShadows.None;
        }
        return holder;
    }

    /// <summary>Multiplicative element tint. Near white at 0, strong at 1.</summary>
    private static Color TintMul(Color col, float strength)
    {
        // Strength is scaled by 1.6 and clamped, so full colour is reached at 0.625. Colour
        // channels are boosted by 1.7, so channels above about 0.59 brighten past white. For
        // example, colour (0.5, 0.2, 0.1) at strength 0.5 gives k = 0.8 and a multiplier of (0.88,
        // 0.472, 0.336).
        float k = Mathf.Clamp01(strength * 1.6f);
        Color b = col * 1.7f;
        b.a = 1f;
        return Color.Lerp(Color.white, b, k);
    }

    internal static bool IsEquipment(Transform t, Transform stop)
    {
        // Walks from t up to, but not including, stop. If stop is not an ancestor, the walk goes
        // on to the scene root. Any attach-prefixed name, ItemStyle or Cloth on the way marks the
        // renderer as equipment.
        for (; t != null && t != stop; t = t.parent)
        {
            if (t.name.StartsWith("attach") || t.GetComponent<ItemStyle>() != null || t.GetComponent<Cloth>() != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The staged coat: a tinted copy per body material, per stage,
    /// with veined (or alpha) skin textures and recolored eyes. Stage 1 of a
    /// non-alpha creature falls back to the plain tint.</summary>
    public static void Tint(Character c, Aspect a, bool shiny, int stage)
    {
        // Without a visual root or a colour entry for the aspect, nothing is tinted, in either
        // overload.
        if (c.m_visual == null || !Aspects.Color.ContainsKey(a))
        {
            return;
        }
        bool alpha = Genes.IsAlpha(c);
        if (stage <= 1 && !alpha)
        {
            Tint(c, a, shiny);
            return;
        }
        // Alpha stages are keyed apart from ordinary ones.
        int key = alpha ? 100 + stage : stage;
        foreach (Renderer r in c.m_visual.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || IsEquipment(r.transform, c.m_visual.transform))
            {
                continue;
            }
            // sharedMaterials hands back an array, so edits only take effect when it is assigned
            // back. That is done only when a slot actually changed.
            Material[] mats = r.sharedMaterials;
            bool changed = false;
            for (int j = 0; j < mats.Length; j++)
            {
                if (mats[j] == null)
                {
                    continue;
                }
                // A slot already wearing a copy from either cache is traced back to its source, so
                // tints never stack on tints.
                Material baseMat = s_original.TryGetValue(mats[j], out Material o) ? o : mats[j];
                // For a Thunder Stag the material passed through ThunderStag.BaseMaterial with the
                // stage becomes the cache key and the base for the copy.
                if (ThunderStag.Is(c))
                {
                    baseMat = ThunderStag.BaseMaterial(baseMat, stage);
                }
                // The copy, texture work and eye colouring run only the first time a key is seen.
                // Later creatures with the same key reuse the copy.
                if (!s_staged.TryGetValue((baseMat, a, shiny, key), out Material staged))
                {
                    staged = TintedCopy(baseMat, a, shiny);
                    staged.name = baseMat.name + "_cb_" + a + "_s" + key;
                    if (staged.HasProperty(s_mainTex))
                    {
                        // The texture is read from the fresh copy, which still holds the base
                        // material's main texture at this point.
                        Texture2D maps = alpha
                            ? Evolution.AlphaSkin(staged.GetTexture(s_mainTex), a, stage)
                            : Evolution.Veined(staged.GetTexture(s_mainTex), a, stage);
                        if (!Evolution.HasOwnGlowingEyes(c))
                        {
                            EyeGlow.Apply(staged, r, c, alpha ? AlphaFx.EyeYellow : EyeGlow.ColorFor(a));
                        }
                        else
                        {
                            EyeGlow.RecolorOwnGlow(staged, c,
                                alpha ? AlphaFx.EyeYellow : EyeGlow.ColorFor(a), false);
                        }
                        // If no texture comes back, the copy keeps the base texture but still
                        // carries the tint and eye changes.
                        if (maps != null)
                        {
                            staged.SetTexture(s_mainTex, maps);
                        }
                    }
                    s_staged[(baseMat, a, shiny, key)] = staged;
                    // Only the reverse mapping is recorded for staged copies. A renderer wearing
                    // one is traced back through s_original on the next call.
                    s_original[staged] = baseMat;
                }
                if (mats[j] != staged)
                {
                    mats[j] = staged;
                    changed = true;
                }
            }
            if (changed)
            {
                r.sharedMaterials = mats;
            }
        }
    }

    /// <summary>A copy of a material, tinted toward the element's color and
    /// glowing with it (gold, and twice as strong, when shiny).</summary>
    private static Material TintedCopy(Material source, Aspect a, bool shiny)
    {
        ColorUtility.TryParseHtmlString(Aspects.Color[a], out Color col);
        // Shiny creatures glow gold instead of in their element colour.
        Color glow = shiny ? new Color(1f, 0.84f, 0f) : col;
        float strength = Mathf.Clamp01(Plugin.TintStrength.Value);
        // With GlowStrength at 0.5, a shiny copy adds the full gold colour to its emission, while
        // a plain copy adds half the element colour.
        float emit = Mathf.Max(0f, Plugin.GlowStrength.Value) * (shiny ? 2f : 1f);
        var copy = new Material(source);
        if (copy.HasProperty(s_color))
        {
            Color baseColor = copy.GetColor(s_color);
            Color tinted = baseColor * TintMul(col, strength);
            // The original alpha is kept, so transparent materials stay as transparent as before.
            tinted.a = baseColor.a;
            copy.SetColor(s_color, tinted);
        }
        // Glow is added only where the emission keyword is already on, so materials drawn without
        // emission are not lit up.
        if (emit > 0f && copy.HasProperty(s_emission) && copy.IsKeywordEnabled("_EMISSION"))
        {
            copy.SetColor(s_emission, copy.GetColor(s_emission) + glow * emit);
        }
        return copy;
    }

    /// <summary>The plain element tint: one cached tinted copy per body
    /// material, with recolored eyes.</summary>
    public static void Tint(Character c, Aspect a, bool shiny)
    {
        if (c.m_visual == null || !Aspects.Color.ContainsKey(a))
        {
            return;
        }
        foreach (Renderer r in c.m_visual.GetComponentsInChildren<Renderer>(true))
        {
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || IsEquipment(r.transform, c.m_visual.transform))
            {
                continue;
            }
            Material[] mats = r.sharedMaterials;
            bool changed = false;
            for (int j = 0; j < mats.Length; j++)
            {
                Material baseMat = mats[j];
                if (baseMat == null)
                {
                    continue;
                }
                // A slot already wearing a tinted copy is mapped back to its source before the
                // lookup, so switching aspect or shininess tints the original.
                if (s_original.TryGetValue(baseMat, out Material o))
                {
                    baseMat = o;
                }
                if (ThunderStag.Is(c))
                {
                    // The plain tint uses the Thunder Stag's stage 1 base material.
                    baseMat = ThunderStag.BaseMaterial(baseMat, 1);
                }
                if (!s_tinted.TryGetValue((baseMat, a, shiny), out Material tinted))
                {
                    tinted = TintedCopy(baseMat, a, shiny);
                    tinted.name = baseMat.name + "_cb_" + a + (shiny ? "_shiny" : "");
                    if (!Evolution.HasOwnGlowingEyes(c))
                    {
                        EyeGlow.Apply(tinted, r, c, EyeGlow.ColorFor(a));
                    }
                    else
                    {
                        EyeGlow.RecolorOwnGlow(tinted, c, EyeGlow.ColorFor(a), false);
                    }
                    s_tinted[(baseMat, a, shiny)] = tinted;
                    // The copy is also stored under its own key, so a lookup made with the copy
                    // returns the copy itself.
                    s_tinted[(tinted, a, shiny)] = tinted;
                    s_original[tinted] = baseMat;
                }
                if (mats[j] != tinted)
                {
                    mats[j] = tinted;
                    changed = true;
                }
            }
            if (changed)
            {
                r.sharedMaterials = mats;
            }
        }
    }

    /// <summary>
    /// Electric has no entry here, because Attach takes its effect from the lightning status effect
    /// instead.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<Aspect, string> Vfx = new System.Collections.Generic.Dictionary<Aspect, string>
    {
        { Aspect.Fire, "vfx_Burning" },
        { Aspect.Frost, "vfx_Frost" },
        { Aspect.Water, "vfx_Wet" },
        { Aspect.Poison, "vfx_Poison" },
        { Aspect.Dark, "vfx_Smoked" },
    };

    /// <summary>Cached tinted copies, so one renderer serves every member.</summary>
    private static readonly Dictionary<(Material, Aspect, bool), Material> s_tinted
        = new Dictionary<(Material, Aspect, bool), Material>();

    /// <summary>
    /// Property IDs are resolved once and reused for every material lookup.
    /// </summary>
    private static readonly int s_color = Shader.PropertyToID("_Color");

    private static readonly int s_emission = Shader.PropertyToID("_EmissionColor");

    /// <summary>The staged tints, keyed (base, aspect, shiny, stage). Distinct
    /// from s_tinted, so a baseline roll is untouched.</summary>
    private static readonly Dictionary<(Material, Aspect, bool, int), Material> s_staged
        = new Dictionary<(Material, Aspect, bool, int), Material>();

    /// <summary>Tinted copy -> the material it was made from, so a renderer
    /// already wearing a copy is re-tinted from its original.</summary>
    private static readonly Dictionary<Material, Material> s_original
        = new Dictionary<Material, Material>();

    /// <summary>
    /// The status VFXs the game itself uses for wet / frozen, drawn from the
    /// status effect rather than guessed by name (vfx_Freezing does not exist).
    /// </summary>
    private static GameObject StatusVfx(int hash)
    {
        // Returns null when the object database is absent, the status effect is unknown or it has
        // no start effects.
        StatusEffect se = ObjectDB.instance?.GetStatusEffect(hash);
        if (se == null || se.m_startEffects == null)
        {
            return null;
        }
        foreach (var fx in se.m_startEffects.m_effectPrefabs)
        {
            // The first enabled start effect that has a prefab and is marked to attach is used.
            // Any later matching entries are ignored.
            if (fx.m_enabled && fx.m_prefab != null && fx.m_attach)
            {
                return fx.m_prefab;
            }
        }
        return null;
    }

    private static readonly int s_mainTex = Shader.PropertyToID("_MainTex");

    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    public static class AspectAttach
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // The component check keeps a character from getting a second AspectHolder.
            if (Aspects.Eligible(__instance) && __instance.GetComponent<AspectHolder>() == null)
            {
                __instance.gameObject.AddComponent<AspectHolder>();
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    public static class AspectName
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, ref string __result)
        {
            Aspects.Get(__instance, out bool shiny);
            if (Progression.IsCompanion(__instance))
            {
                // A companion's card: owner, level, stage title, genes, then
                // species. A fully grown Thunder Stag shows its earned name.
                string owner = __instance.m_nview.GetZDO().GetString(ZDOVars.s_tamedName);
                // Species is shown as the fixed name "Thunder Stag" only for a Thunder Stag at
                // stage 3 or higher. Otherwise the localized creature name is used.
                string species = ThunderStag.Is(__instance) && Evolution.StageOf(__instance) >= 3
                    ? "Thunder Stag" : Capture.Localize(__instance.m_name);
                string genes = Genes.Label(__instance);
                string genoTag = genes.Length > 0 ? genes + " " : "";
                string level = $"<color=#cfcfcf>Lv {Progression.Level(__instance)}</color> ";
                string title = Evolution.Title(Evolution.StageOf(__instance));
                if (title.Length > 0)
                {
                    title = "<color=#ffe08a>" + title + "</color> ";
                }
                // The owner tag, followed by two spaces, appears only when a tamed name is stored,
                // giving owner, level, title, genes, species.
                __result = (string.IsNullOrEmpty(owner) ? "" : "<color=orange>" + owner + "</color>  ")
                    + level + title + genoTag + species;
            }
            else
            {
                string geno = Genes.Label(__instance);
                if (geno.Length > 0)
                {
                    __result = geno + " " + __result;
                }
                // Creature level 1 has no stars, so level minus one is the star count. Only three
                // or more stars are appended: level 4 shows "3*".
                int star = __instance.GetLevel() - 1;
                if (star >= 3)
                {
                    __result = __result + $" <color=#ffcc33>{star}*</color>";
                }
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class AspectDamage
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only the owner of the victim's network view changes the hit, so the modifiers are
            // applied once and not once per client.
            if (!__instance.m_nview.IsOwner())
            {
                return;
            }
            Character attacker = hit.GetAttacker();
            // Attacker-side changes apply only to non-player attackers. Caps come first, then the
            // aspect offence, frenzy and stat multipliers.
            if (attacker != null && !attacker.IsPlayer())
            {
                if (ThunderStag.Is(attacker))
                {
                    ThunderStag.CapHit(hit);
                }
                if (DragonQueen.Is(attacker))
                {
                    DragonQueen.CapHit(hit);
                }
                BossForms.CapHit(attacker, hit);
                Aspect a = Aspects.Get(attacker, out bool shiny);
                if (a != Aspect.None)
                {
                    Aspect b = Genes.Second(attacker);
                    // A second gene that differs from the main aspect switches to the dual
                    // offence. A matching or missing second gene uses the single-aspect offence.
                    if (b != Aspect.None && b != a)
                    {
                        Genes.ApplyDualOffence(hit, a, b, shiny);
                    }
                    else
                    {
                        Aspects.ApplyOffence(hit, a, shiny);
                    }
                    Aspects.SoftenImmunity(hit, __instance);
                    HitFlavor.OnHit(attacker, __instance, hit, a);
                }
                var ah = attacker.GetComponent<AspectHolder>();
                if (ah != null && ah.InFrenzy)
                {
                    hit.m_damage.Modify(1.4f);
                }
                // The three multipliers combine: 1.2 from progression, 1.1 from genes and 1 from
                // rings give 1.32. A product of exactly 1 is skipped.
                float pm = Progression.DamageMult(attacker) * Genes.DamageMult(attacker) * Rings.DamageMult(attacker);
                if (pm != 1f)
                {
                    hit.m_damage.Modify(pm);
                }
            }
            // Combos and the victim-side multipliers run for every hit that reaches the owner,
            // including hits from players and hits with no attacker.
            Combos.Apply(__instance, hit);
            if (Progression.IsCompanion(__instance))
            {
                // Companions take damage scaled by the configured multiplier, before their own
                // gene multiplier is applied.
                hit.m_damage.Modify(Plugin.CompanionDamageTaken.Value);
            }
            float tm = Genes.TakenMult(__instance);
            if (tm != 1f)
            {
                hit.m_damage.Modify(tm);
            }
        }
    }
}
