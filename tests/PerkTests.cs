using System;
using System.Globalization;
using System.IO;
using System.Linq;
using EVRIVIKCommon;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ObvoVia;
using ObvoVia.MultiChoice;
using UnityEngine;
using Xunit;

// Le plug-in est chargé une fois, comme BepInEx le fait ; chaque test a sa propre scène de jeu.
public class PerkTests : IDisposable
{
    private const UpgradeType Perk = (UpgradeType)110;
    /// <summary>
    /// This must match the path the stub BasePlugin builds, BepInEx/config/&lt;GUID&gt;.cfg, so the
    /// test reads the file that Load writes.
    /// </summary>
    private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "evrivik.perk.multichoice.cfg");
    private static readonly string LoadLog;

    static PerkTests()
    {
        // Without this, Bind would read values saved by an earlier run instead of the defaults the
        // first test expects.
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        LoadLog = Capture(() => new MultiChoicePerk().Load());
    }

    // Each test leaves the config values and Vanilla as it found them.
    public void Dispose()
    {
        PerkPlugin.Enabled.Value = true;
        PerkPlugin.MaxValue.Value = 1;
        PerkPlugin.Deltas[TemporaryUpgradeRarity.Legendary].Value = 1;
        Vanilla.Active = false;
    }

    /// <summary>
    /// The stub log writes to the console, so Console.Out is swapped for a StringWriter; finally
    /// restores it even when the action throws.
    /// </summary>
    private static string Capture(Action action)
    {
        var output = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(output); }
        return log.ToString();
    }

    /// <summary>
    /// This relies on the perk's scaling being last in the list, after the six game kinds. Common
    /// is requested, but the plug-in raises it to its floor.
    /// </summary>
    private static TemporaryUpgradeChoice PerkChoice(TemporaryUpgradeManager manager)
        => manager.CreateChoice(manager._temporaryScalings.Last(), TemporaryUpgradeRarity.Common);

    /// <summary>
    /// This takes the perk without a roll: SelectChoice(0) adds the choice to _taken, which
    /// ApplyToValue sums. With a delta of 1 and a cap of 1, one take reaches the cap.
    /// </summary>
    private static void TakePerk(TemporaryUpgradeManager manager)
    {
        manager._currentChoices.Clear();
        manager._currentChoices.Add(PerkChoice(manager));
        manager.SelectChoice(0);
    }

    private static float Value() => UpgradeManager.Instance.GetValue(Perk);

    [Fact]
    public void Load_BindsTheKeysAboveTheFloorAndPatchesTheGame()
    {
        // Blank and comment lines are dropped, which leaves the sections and Key = value lines in
        // bind order. [Rarete] holds only Legendary, the perk's floor.
        var settings = File.ReadAllLines(ConfigPath).Where(l => l != "" && !l.StartsWith("#"));
        Assert.Equal(new[] { "[Perk]", "Enabled = True", "MaxValue = 1", "[Rarete]", "Legendary = 1" }, settings);
        Assert.Contains("Perk Choix multiple chargée", LoadLog);
        // Finding BuildChoices among the patched methods shows that Harmony patched it during
        // Load.
        Assert.Contains(AccessTools.Method(typeof(TemporaryUpgradeManager), "BuildChoices"), Harmony.GetAllPatchedMethods());
    }

    [Fact]
    public void Register_AddsThePerkOnceWithTheLegendaryDelta()
    {
        var manager = GameScene.Load();
        // Load has already run Awake once, so this second call checks that the perk's scaling is
        // not added again.
        manager.Awake();
        var perk = Assert.Single(manager._temporaryScalings, s => s.upgradeType == Perk);
        // Every rarity gets the legendary delta of 1, and maxValue is the cap of 1.
        Assert.Equal(new[] { 1f, 1f, 1f, 1f, 1f }, new[] { perk.commonDelta, perk.rareDelta, perk.epicDelta, perk.legendaryDelta, perk.maxValue });
    }

    [Fact]
    public void Offer_OnlyWhileEnabledUnderMaxValueAndNotVanilla()
    {
        var manager = GameScene.Load();
        Assert.True(manager.IsTemporaryUpgradeTypeUnlocked(Perk));
        PerkPlugin.Enabled.Value = false;
        Assert.False(manager.IsTemporaryUpgradeTypeUnlocked(Perk));
        PerkPlugin.Enabled.Value = true;
        Vanilla.Active = true;
        Assert.False(manager.IsTemporaryUpgradeTypeUnlocked(Perk));
        Vanilla.Active = false;
        // One take brings the value to the cap of 1, so the perk is no longer offered.
        TakePerk(manager);
        Assert.False(manager.IsTemporaryUpgradeTypeUnlocked(Perk));
    }

    [Fact]
    public void RarityFloor_RaisesTheRollWithTheConfiguredDeltaAndACappedResult()
    {
        var manager = GameScene.Load();
        // Common is raised to Legendary, whose delta is now 3; the result 0 + 3 is then capped at
        // MaxValue 1.
        PerkPlugin.Deltas[TemporaryUpgradeRarity.Legendary].Value = 3;
        var choice = PerkChoice(manager);
        Assert.Equal((TemporaryUpgradeRarity.Legendary, 3f, 1f), (choice.rarity, choice.delta, choice.resultValue));
        Assert.Equal(3f, manager.CalculateTemporaryDelta(Perk, TemporaryUpgradeRarity.Rare));
        Assert.Equal(2f, manager.CalculateTemporaryDelta(UpgradeType.WeaponDamage, TemporaryUpgradeRarity.Rare));
    }

    [Fact]
    public void Value_IsTheTakenBonusCappedAtMaxValueAndBaseUnderVanilla()
    {
        var manager = GameScene.Load();
        Assert.Equal(0f, Value());
        TakePerk(manager);
        Assert.Equal(1f, Value());
        // The second take would make 2, but the cap of 1 holds it at 1; with the cap lifted the
        // sum 2 shows, and Vanilla gives the base 0.
        TakePerk(manager);
        Assert.Equal(1f, Value());
        PerkPlugin.MaxValue.Value = 0; // 0 = pas de plafond
        Assert.Equal(2f, Value());
        Vanilla.Active = true;
        Assert.Equal(0f, Value());
    }

    [Fact]
    public void Card_ShowsThePerkInThePlayersLanguageWithItsIcon()
    {
        var manager = GameScene.Load();
        var line = manager.choiceLines[0];
        var culture = CultureInfo.CurrentUICulture;
        CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
        // The choice goes from 0 to 1, and the card shows this as 3 -> 4 choices.
        line.Init(PerkChoice(manager));
        Assert.Equal(("Choix multiple", "3 -> 4 choix au level up"), (line.titleText.text, line.valueText.text));
        CultureInfo.CurrentUICulture = new CultureInfo("en-US");
        line.Init(PerkChoice(manager));
        // The culture is restored before the English assertion, so a failure there does not leave
        // en-US for later tests.
        CultureInfo.CurrentUICulture = culture;
        Assert.Equal(("Extra Choice", "3 -> 4 choices per level up"), (line.titleText.text, line.valueText.text));
        // The embedded icon, not the game's.
        Assert.Equal(HideFlags.DontUnloadUnusedAsset, line.upgradeIcon.sprite.hideFlags);
    }

    [Fact]
    public void ExtraChoices_ShowDistinctUpgradesOnClonedCards()
    {
        var manager = GameScene.Load();
        // Without the perk taken, the game's three choices fill the three cards.
        manager.ShowChoices();
        Assert.Equal(3, manager._currentChoices.Count);
        // One take means four choices on the next level-up, so a fourth card is cloned and
        // choiceLines grows to length 4.
        TakePerk(manager);
        manager.ShowChoices();
        var lines = manager.choiceLines;
        Assert.Equal(4, lines.Length);
        // Each card shows a different kind: the distinct types of the choices match the four
        // titles in order.
        Assert.Equal(manager._currentChoices.Select(c => c.upgradeType.ToString()).Distinct(), Enumerable.Range(0, 4).Select(i => lines[i].titleText.text));
        // The cloned card goes under the same parent as the existing cards.
        Assert.Same(lines[2].transform.parent, lines[3].transform.parent);
        // Pool of 2 game kinds (the perk is capped): 2 choices.
        manager._temporaryScalings.RemoveRange(0, 4);
        // Removing the first four of the six game kinds leaves two, and the capped perk is not
        // offered, so only two choices are built.
        manager.ShowChoices();
        Assert.Equal(2, manager._currentChoices.Count);
    }

    [Fact]
    public void Errors_AThrowingPatchIsLoggedAndTheGameBuildsItsOwnChoices()
    {
        var manager = GameScene.Load();
        TakePerk(manager);
        // Pas de carte modèle à cloner : le patch lève une exception.
        manager.choiceLines = new Il2CppReferenceArray<TemporaryUpgradeChoiceLine>(1);
        // The thrown exception is caught by Safe and logged under the EVRIVIKCommon source.
        Assert.Contains("[Error:EVRIVIKCommon] Choix multiple", Capture(manager.BuildChoices));
        // Safe.Prefix returned true after the throw, so the game's own BuildChoices ran and drew
        // its usual three choices.
        Assert.Equal(3, manager._currentChoices.Count);
    }
}
