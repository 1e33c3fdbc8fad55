using System;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace EVRIVIKCommon;

/// <summary>Ce qu'une perk déclare : type, nom, valeurs par rareté, affichage.</summary>
public class PerkDefinition
{
    public UpgradeType Type { get; set; }
    public Text Name { get; set; }
    // Icône du jeu empruntée quand la perk n'a pas la sienne.
    public UpgradeType IconSource { get; set; }
    public float BaseValue { get; set; }
    public TemporaryUpgradeRarity MinRarity { get; set; }
    public float CommonDelta { get; set; }
    public float RareDelta { get; set; }
    public float EpicDelta { get; set; }
    public float LegendaryDelta { get; set; }
    public float DefaultMaxValue { get; set; }
    public Func<TemporaryUpgradeChoice, string> FormatChoice { get; set; }
    /// <summary>Ligne de stats du HUD ; null = pas de ligne.</summary>
    public Func<float, string> FormatHud { get; set; }

    /// <summary>Current value as the game reports it (PerkValuePatch completes it); BaseValue with no UpgradeManager.</summary>
    public float GetValue() => UpgradeManager.Instance != null ? UpgradeManager.Instance.GetValue(Type) : BaseValue;
}

/// <summary>Texte pour le joueur, en français et en anglais.</summary>
public class Text
{
    private Text(string fr, string en) => (Fr, En) = (fr, en);
    public string Fr { get; }
    public string En { get; }
    public static Text Of(string fr, string en) => new(fr, en);
    public override string ToString() => Pick(Fr, En);
    // Langue de l'interface : français si elle l'est, sinon anglais.
    public static string Pick(string fr, string en) => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? fr : en;
}

/// <summary>Une exception dans un patch est journalisée et n'arrête pas le jeu.</summary>
public static class Safe
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("EVRIVIKCommon");

    public static void Run(string what, Action action)
    {
        try { action(); }
        catch (Exception e) { Log.LogError($"{what} : {e}"); }
    }

    /// <summary>The prefix's own answer, or true when it threw, so the game's own method runs.</summary>
    public static bool Prefix(string what, Func<bool> prefix)
    {
        try { return prefix(); }
        catch (Exception e) { Log.LogError($"{what} : {e}"); return true; }
    }
}

public static class Il2CppUtil
{
    public static string Guid(BasePlugin plugin) => plugin.GetType().GetCustomAttribute<BepInPlugin>().GUID;
}

public static class PngLoader
{
    public static Texture2D LoadTexture(byte[] png)
    {
        var tex = new Texture2D(2, 2);
        if (!ImageConversion.LoadImage(tex, png)) throw new ArgumentException("PNG illisible");
        return tex;
    }
}

/// <summary>Interrupteur commun à toutes les perks : les valeurs du jeu, sans bonus.</summary>
public static class Vanilla
{
    public static bool Active { get; set; }
}
