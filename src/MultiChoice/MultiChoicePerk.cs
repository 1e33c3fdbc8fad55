/*
 * Adds a legendary-only perk whose accumulated value raises the number of cards offered at each
 * level up. It also replaces the game's BuildChoices through a Harmony prefix whenever that value
 * rounds to a positive count. The prefix draws distinct upgrades from the unlocked pool until it
 * reaches the target count or empties the pool. It then grows the manager's card array by cloning
 * its last card, so every drawn choice has a line to show it.
 */
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using EVRIVIKCommon;
using UnityEngine;

namespace ObvoVia.MultiChoice;

[BepInPlugin("evrivik.perk.multichoice", "EVRIVIK Perk - Choix multiple", "2.0.0")]
public class MultiChoicePerk : PerkPlugin
{
    // Identifiant de la perk, hors des types du jeu.
    private const int ExtraChoiceType = 110;
    private const int GameChoices = 3;

    /// <summary>
    /// The choice text is built from rounded values, so fractional sums still read as whole card
    /// counts; with baseValue 0 and resultValue 1 it shows "3 -&gt; 4 choices per level up".
    /// </summary>
    internal override PerkDefinition CreateDefinition() => new()
    {
        Type = (UpgradeType)ExtraChoiceType,
        Name = Text.Of("Choix multiple", "Extra Choice"),
        IconSource = UpgradeType.WeaponDamage,
        BaseValue = 0,
        MinRarity = TemporaryUpgradeRarity.Legendary,
        LegendaryDelta = 1,
        DefaultMaxValue = 1,
        // Projection calculée depuis le cumul réel.
        FormatChoice = c => (GameChoices + Mathf.RoundToInt(c.baseValue)) + " -> " +
            (GameChoices + Mathf.RoundToInt(c.resultValue)) + " " + Text.Pick("choix au level up", "choices per level up")
    };
}

[HarmonyPatch(typeof(TemporaryUpgradeManager), "BuildChoices")]
internal static class MultiChoicePatch
{
    // 3 dans le jeu.
    private const int GameChoices = 3;

    /// <summary>
    /// Build gives the usual Harmony prefix answer through Safe.Prefix: true keeps the game's own
    /// BuildChoices, false replaces it with the version below.
    /// </summary>
    private static bool Prefix(TemporaryUpgradeManager __instance)
        => Safe.Prefix("Choix multiple", () => Build(__instance));

    // Clone de BuildChoices (plus de choix) : pool épuisé -> on s'arrête au lieu de boucler à l'infini.
    private static bool Build(TemporaryUpgradeManager manager)
    {
        // The value is rounded, so a sum of 0.6 gives one extra card (four in all), while anything
        // under 0.5 leaves the game's three-card build untouched.
        var extra = Mathf.RoundToInt(PerkPlugin.Definition.GetValue());
        if (extra <= 0) return true;

        var choices = manager._currentChoices;
        choices.Clear();
        var pool = manager.GetUnlockedTemporaryUpgradePool();
        // The count is clamped to the pool size, so with extra 1 and only two unlocked upgrades,
        // two cards are built instead of four.
        var count = Mathf.Min(GameChoices + extra, pool.Count);
        for (var i = 0; i < count; i++)
        {
            // The upper bound of Random.Range for integers is exclusive, and the drawn entry is
            // removed right after, so no upgrade appears twice in one set of choices.
            var index = Random.Range(0, pool.Count);
            var data = pool[index];
            pool.RemoveAt(index);
            choices.Add(manager.CreateChoice(data, manager.RollRarity()));
        }
        EnsureChoiceLines(manager, count);
        return false;
    }

    // Cartes en plus : clones de la dernière carte, dans un tableau ré-alloué.
    private static void EnsureChoiceLines(TemporaryUpgradeManager manager, int count)
    {
        var lines = manager.choiceLines;
        // Without an existing card there is nothing to clone, and an array already long enough is
        // kept as it is.
        if (lines == null || lines.Length == 0 || lines.Length >= count) return;

        // Il2Cpp arrays cannot grow, so a new one is filled with the existing cards at their
        // original indices before the clones are appended.
        var bigger = new Il2CppReferenceArray<TemporaryUpgradeChoiceLine>(count);
        for (var i = 0; i < lines.Length; i++) bigger[i] = lines[i];
        var template = lines[lines.Length - 1];
        for (var i = lines.Length; i < count; i++)
        {
            // Clones share the template's parent, so they take part in the same layout as the
            // game's own cards.
            var clone = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
            // The suffix uses the 1-based position, so the fifth card is named with "(EVRIVIK 5)".
            clone.name = template.gameObject.name + " (EVRIVIK " + (i + 1) + ")";
            bigger[i] = clone.GetComponent<TemporaryUpgradeChoiceLine>();
        }
        // Once stored, later level ups find the array already long enough and reuse these clones.
        manager.choiceLines = bigger;
    }
}
