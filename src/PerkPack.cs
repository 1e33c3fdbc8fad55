/*
 * Provides a base plugin and Harmony patches that insert one custom upgrade type into the game's
 * temporary-upgrade system. Load builds the definition from the subclass, binds the shared config,
 * loads icons and applies the assembly's patches. Every patch reads the static Definition and
 * config entries that Load sets. The registration patch adds a scaling entry when the manager
 * wakes. The delta, unlock, CreateChoice and GetValue patches route the perk's numbers through the
 * configured deltas and the cap. The choice-line and HUD patches display its name, capped value
 * and icon.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using EVRIVIKCommon;
using UnityEngine;

namespace ObvoVia;

/// <summary>Une perk de level up, enregistrée dans le pool du jeu.</summary>
public abstract class PerkPlugin : BasePlugin
{
    internal static PerkDefinition Definition;
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> MaxValue;
    internal static ConfigEntry<bool> ShowInHud;
    /// <summary>
    /// Only rarities at or above the definition's MinRarity get an entry; GetDelta relies on this
    /// by lifting lower rarities first.
    /// </summary>
    internal static readonly System.Collections.Generic.Dictionary<TemporaryUpgradeRarity, ConfigEntry<float>> Deltas = new();
    internal static ConfigFile PerkConfig;
    internal static ManualLogSource PerkLog;

    internal abstract PerkDefinition CreateDefinition();
    public UpgradeType PerkType => Definition.Type;
    public string PerkName => Definition.Name.ToString();

    /// <summary>Clés de configuration propres aux perks à effet, une fois le fichier de config chargé.</summary>
    protected virtual void BindConfig() { }

    /// <summary>
    /// Definition is set first because the config keys take their defaults and descriptions from
    /// it, and patching comes last so the statics exist before any patched method runs.
    /// </summary>
    public override void Load()
    {
        Definition = CreateDefinition();
        PerkConfig = Config;
        PerkLog = Log;
        var fr = Definition.Name.Fr;

        Enabled = Config.Bind("Perk", "Enabled", true, "Ajoute la perk " + fr + " aux choix de level up.");
        MaxValue = Config.Bind("Perk", "MaxValue", Definition.DefaultMaxValue, "Plafond de la valeur cumulée (0 = pas de plafond). Plafond atteint : la perk n'est plus proposée.");
        // ShowInHud stays null without FormatHud; the HUD patch checks FormatHud before reading
        // it.
        if (Definition.FormatHud != null)
            ShowInHud = Config.Bind("Perk", "ShowInHud", true, "Affiche le bonus cumulé dans la liste des stats (à gauche de l'écran) dès que la perk est prise.");

        // The defaults are indexed by the rarity's integer value, so this array's order must match
        // the enum's numbering.
        var defaults = new[] { Definition.CommonDelta, Definition.RareDelta, Definition.EpicDelta, Definition.LegendaryDelta };
        foreach (TemporaryUpgradeRarity rarity in Enum.GetValues(typeof(TemporaryUpgradeRarity)))
        {
            // Les raretés sous le plancher ne sont jamais proposées : pas de delta à régler pour elles.
            if (rarity < Definition.MinRarity) continue;
            // For the multi-choice perk, whose floor is Legendary, only the "Rarete/Legendary" key
            // is bound, with default 1.
            Deltas[rarity] = Config.Bind("Rarete", rarity.ToString(), defaults[(int)rarity], $"Gain par perk {rarity}.");
        }

        BindConfig();

        PerkIcons.Load(GetType().Assembly, Log);
        new Harmony(Il2CppUtil.Guid(this)).PatchAll(GetType().Assembly);
        Log.LogInfo($"Perk {fr} chargée");
    }

    internal static float GetDelta(TemporaryUpgradeRarity rarity)
    {
        // A Common request on a Legendary-floor perk returns the Legendary delta; a rarity without
        // an entry yields 0.
        if (rarity < Definition.MinRarity) rarity = Definition.MinRarity;
        return Deltas.TryGetValue(rarity, out var entry) ? entry.Value : 0;
    }

    // Plafond de la valeur cumulée : 0 = pas de plafond.
    internal static float Cap(float value) => MaxValue.Value > 0 ? Mathf.Min(value, MaxValue.Value) : value;
    /// <summary>
    /// The 0.0001 tolerance counts a float sum such as 0.99995 against a cap of 1 as capped.
    /// </summary>
    internal static bool IsCapped => MaxValue.Value > 0 && Definition.GetValue() >= MaxValue.Value - 0.0001f;
}

/// <summary>
/// Holds sprites read from the assembly's embedded PNG resources, one optional image per rarity
/// plus a general fallback.
/// </summary>
internal static class PerkIcons
{
    // Une icône par rareté.
    private static readonly System.Collections.Generic.Dictionary<TemporaryUpgradeRarity, Sprite> Sprites = new();
    private static Sprite _default;

    public static void Load(Assembly assembly, ManualLogSource log)
    {
        try
        {
            // Any exception stops the remaining loads, but sprites already stored stay usable.
            _default = LoadSprite(assembly, "icons/icon.png");
            foreach (TemporaryUpgradeRarity rarity in Enum.GetValues(typeof(TemporaryUpgradeRarity)))
            {
                var sprite = LoadSprite(assembly, "icons/icon_" + rarity.ToString().ToLowerInvariant() + ".png");
                if (sprite != null) Sprites[rarity] = sprite;
            }
        }
        catch (Exception e)
        {
            log.LogWarning($"Icônes de perk non chargées ({e.Message}) : icône empruntée utilisée");
        }
    }

    /// <summary>
    /// Lookup order: the rarity's own sprite, then icon.png, then the game's icon for IconSource at
    /// that rarity, else null while no SpriteManager exists.
    /// </summary>
    public static Sprite Get(TemporaryUpgradeRarity rarity)
    {
        if (Sprites.TryGetValue(rarity, out var sprite)) return sprite;
        if (_default != null) return _default;
        return SpriteManager.Instance != null
            ? SpriteManager.Instance.GetTemporaryUpgradeIcon(PerkPlugin.Definition.IconSource, rarity)
            : null;
    }

    private static Sprite LoadSprite(Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource);
        if (stream == null) return null;
        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        var tex = PngLoader.LoadTexture(bytes);
        // Both texture and sprite are flagged so Unity's unused-asset cleanup does not free them,
        // since only this static dictionary refers to them.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}

/// <summary>
/// Keeps one extra stat line for the current HUD instance, showing the perk's accumulated bonus.
/// </summary>
[HarmonyPatch(typeof(PlayerStatsHUD), "Refresh")]
internal static class PerkHudPatch
{
    private static StatLineUI _line;
    /// <summary>
    /// The HUD's instance id; a different id means a new HUD, so a fresh line is created instead of
    /// reusing one tied to the old HUD.
    /// </summary>
    private static int _hud;

    private static void Postfix(PlayerStatsHUD __instance)
        => Safe.Run("Perk " + PerkPlugin.Definition.Name.Fr + " stats", () => Refresh(__instance));

    internal static void Refresh()
    {
        if (PlayerStatsHUD.Instance != null) Safe.Run("Perk " + PerkPlugin.Definition.Name.Fr + " stats", () => Refresh(PlayerStatsHUD.Instance));
    }

    private static void Refresh(PlayerStatsHUD hud)
    {
        var def = PerkPlugin.Definition;
        if (def.FormatHud == null || hud.playerStatPrefab == null) return;
        var value = def.GetValue();
        // The line appears only when the perk is enabled, shown in the HUD, and its value exceeds
        // the base by more than 0.0001.
        var show = PerkPlugin.Enabled.Value && PerkPlugin.ShowInHud.Value && value > def.BaseValue + 0.0001f;

        var id = hud.GetInstanceID();
        if (_line == null || _hud != id)
        {
            // No line is created while there is nothing to show; an existing line for this HUD is
            // hidden at the end instead.
            if (!show) return;
            var parent = hud.statsContainer != null ? hud.statsContainer : hud.transform;
            _line = UnityEngine.Object.Instantiate(hud.playerStatPrefab, parent);
            _line.name = $"PlayerStat_EVRIVIK_{(int)def.Type}";
            _hud = id;
        }
        // The HUD line has no rarity of its own, so it uses the icon of the perk's floor rarity.
        if (show) _line.Set(PerkIcons.Get(def.MinRarity), def.FormatHud(value));
        _line.SetVisible(show);
    }
}

// Inscription dans le pool du jeu.
[HarmonyPatch(typeof(TemporaryUpgradeManager), "Awake")]
internal static class PerkRegisterPatch
{
    private static void Postfix(TemporaryUpgradeManager __instance)
        => Safe.Run("Perk " + PerkPlugin.Definition.Name.Fr + " ajout", () => Register(__instance));

    private static void Register(TemporaryUpgradeManager manager)
    {
        var scalings = manager._temporaryScalings;
        // This check stops a second Awake on the same manager from adding the type twice.
        for (var i = 0; i < scalings.Count; i++)
            if (scalings[i].upgradeType == PerkPlugin.Definition.Type) return;

        // The deltas and cap are read when this entry is added, so later config changes do not
        // alter it.
        scalings.Add(new TemporaryUpgradeScaling
        {
            upgradeType = PerkPlugin.Definition.Type,
            commonDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Common),
            rareDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Rare),
            epicDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Epic),
            legendaryDelta = PerkPlugin.GetDelta(TemporaryUpgradeRarity.Legendary),
            maxValue = PerkPlugin.MaxValue.Value
        });
    }
}

[HarmonyPatch(typeof(TemporaryUpgradeManager), "CalculateTemporaryDelta")]
internal static class PerkDeltaPatch
{
    private static bool Prefix(UpgradeType upgradeType, TemporaryUpgradeRarity rarity, ref float __result)
    {
        // Other upgrade types fall through to the game's own calculation.
        if (upgradeType != PerkPlugin.Definition.Type) return true;
        float value = 0;
        var handled = Safe.Prefix("Perk " + PerkPlugin.Definition.Name.Fr + " valeur", () =>
        {
            value = PerkPlugin.GetDelta(rarity);
            return false;
        });
        // __result is written only when Safe.Prefix reports false; otherwise the game computes the
        // delta itself.
        if (!handled) __result = value;
        return handled;
    }
}

[HarmonyPatch(typeof(TemporaryUpgradeManager), "IsTemporaryUpgradeTypeUnlocked")]
internal static class PerkUnlockPatch
{
    private static void Postfix(UpgradeType upgradeType, ref bool __result)
    {
        // The game's answer is replaced outright: the perk is offered only while enabled, below
        // its cap, and with Vanilla.Active false.
        if (upgradeType != PerkPlugin.Definition.Type) return;
        // Plafond atteint : on ne propose plus la perk.
        __result = PerkPlugin.Enabled.Value && !PerkPlugin.IsCapped && !Vanilla.Active;
    }
}

[HarmonyPatch(typeof(TemporaryUpgradeManager), "CreateChoice")]
internal static class PerkMinRarityPatch
{
    // En dessous du plancher : rareté relevée, résultat recalculé (pour que le plafond s'applique).
    private static void Postfix(ref TemporaryUpgradeChoice __result)
    {
        // A choice already at or above the floor is left as the game built it.
        if (__result.upgradeType != PerkPlugin.Definition.Type || __result.rarity >= PerkPlugin.Definition.MinRarity) return;
        // Raising a Common choice of the multi-choice perk gives Legendary, delta 1, and
        // resultValue Cap(0 + 1) = 1.
        __result.rarity = PerkPlugin.Definition.MinRarity;
        __result.delta = PerkPlugin.GetDelta(__result.rarity);
        __result.resultValue = PerkPlugin.Cap(__result.baseValue + __result.delta);
    }
}

[HarmonyPatch(typeof(UpgradeManager), "GetValue")]
internal static class PerkValuePatch
{
    private static void Postfix(UpgradeType type, ref float __result)
    {
        if (type != PerkPlugin.Definition.Type) return;
        // In vanilla mode the perk contributes only its base value.
        if (Vanilla.Active) { __result = PerkPlugin.Definition.BaseValue; return; }

        float bonus = 0;
        if (TemporaryUpgradeManager.Instance != null)
        {
            // Applying the temporary upgrades to 0 yields the accumulated bonus alone, and a
            // negative total is treated as no bonus.
            bonus = Mathf.Max(0, TemporaryUpgradeManager.Instance.ApplyToValue(type, 0));
            if (bonus <= 0.01f) bonus = 0; // flottant résiduel de la boucle du jeu
        }
        // With base 0, a bonus of 1.0 and MaxValue 1, the result is 1; with MaxValue 0 it would be
        // uncapped.
        __result = PerkPlugin.Cap(PerkPlugin.Definition.BaseValue + bonus);
    }
}

[HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), "RefreshLocalizedTexts")]
internal static class PerkTitlePatch
{
    // Titre = nom de la perk. La valeur reçue est la valeur projetée : le plafond s'y applique ici.
    private static void Postfix(TemporaryUpgradeChoiceLine __instance)
    {
        var choice = __instance.choice;
        if (choice.upgradeType != PerkPlugin.Definition.Type) return;
        if (__instance.titleText != null) __instance.titleText.text = PerkPlugin.Definition.Name.ToString();
        if (__instance.valueText != null) __instance.valueText.text = FormatCapped(choice);
    }

    internal static string FormatCapped(TemporaryUpgradeChoice choice)
    {
        // Capping before formatting keeps the projection at MaxValue or below: base 1 plus delta 1
        // with MaxValue 1 shows a result of 1.
        choice.resultValue = PerkPlugin.Cap(choice.resultValue);
        return PerkPlugin.Definition.FormatChoice(choice);
    }
}

// Icône par rareté (sinon l'icône empruntée vanilla reste affichée).
[HarmonyPatch(typeof(TemporaryUpgradeChoiceLine), "Init")]
internal static class PerkLinePatch
{
    private static void Postfix(TemporaryUpgradeChoiceLine __instance)
    {
        var choice = __instance.choice;
        if (choice.upgradeType != PerkPlugin.Definition.Type) return;
        // The game's icon for the borrowed IconSource is swapped for the perk's own sprite at the
        // choice's rarity.
        if (__instance.upgradeIcon != null) __instance.upgradeIcon.sprite = PerkIcons.Get(choice.rarity);
        if (__instance.valueText != null) __instance.valueText.text = PerkTitlePatch.FormatCapped(choice);
    }
}
