// Stands in for the host: BepInEx loads the plug-in, then the game plays its level-ups.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using ObvoVia.MultiChoice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// BepInEx : le plug-in est construit et chargé.
new MultiChoicePerk().Load();

// La scène du jeu, puis ses level ups.
var manager = GameScene.Load();

// Level ups while the perk can be offered (10 at most), then one more.
const UpgradeType perk = (UpgradeType)110;
for (var level = 1; level <= 10; level++)
{
    var offered = manager.IsTemporaryUpgradeTypeUnlocked(perk);
    manager.ShowChoices();
    Console.WriteLine($"Level up {level}:");
    for (var i = 0; i < manager._currentChoices.Count; i++)
    {
        var line = manager.choiceLines[i];
        var icon = line.upgradeIcon.sprite.hideFlags == HideFlags.DontUnloadUnusedAsset ? "perk icon" : "game icon";
        Console.WriteLine($"  {line.gameObject.name} | {line.titleText.text} | {line.valueText.text} | {icon}");
    }
    var taken = Math.Max(0, manager._currentChoices.FindIndex(c => c.upgradeType == perk));
    manager.SelectChoice(taken);
    Console.WriteLine($"  taken: {manager.choiceLines[taken].titleText.text}; perk value: {UpgradeManager.Instance.GetValue(perk)}");
    if (!offered) break;
}

/// <summary>La scène du jeu : les managers, trois cartes sous un même parent, puis Awake.</summary>
public static class GameScene
{
    public static TemporaryUpgradeManager Load()
    {
        UpgradeManager.Instance = new GameObject("UpgradeManager").AddComponent<UpgradeManager>();
        SpriteManager.Instance = new SpriteManager();
        var manager = new GameObject("TemporaryUpgradeManager").AddComponent<TemporaryUpgradeManager>();
        var panel = new GameObject("Choices").transform;
        manager.choiceLines = new Il2CppReferenceArray<TemporaryUpgradeChoiceLine>(3);
        for (var i = 0; i < 3; i++)
        {
            var card = new GameObject("Choice " + (i + 1));
            card.transform.parent = panel;
            var line = manager.choiceLines[i] = card.AddComponent<TemporaryUpgradeChoiceLine>();
            line.titleText = card.AddComponent<TextMeshProUGUI>();
            line.valueText = card.AddComponent<TextMeshProUGUI>();
            line.upgradeIcon = card.AddComponent<Image>();
        }
        manager.Awake();
        return manager;
    }
}
