// Plain stand-in for the game's classes, as Il2CppInterop exposes them (global namespace): the pool of
// temporary upgrades, its level-up (show the choices, take one), the choice cards, the values and the HUD.
// The methods the plug-in patches are kept out of inlining, so that Harmony's patches are seen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum UpgradeType { WeaponDamage, FireRate, MoveSpeed, MaxHealth, PickupRange, Armor }

public enum TemporaryUpgradeRarity { Common, Rare, Epic, Legendary }

public class TemporaryUpgradeScaling
{
    public UpgradeType upgradeType;
    public float commonDelta, rareDelta, epicDelta, legendaryDelta, maxValue;
}

public struct TemporaryUpgradeChoice
{
    public UpgradeType upgradeType;
    public TemporaryUpgradeRarity rarity;
    public float delta, baseValue, resultValue;
}

public class TemporaryUpgradeManager : MonoBehaviour
{
    public static TemporaryUpgradeManager Instance;
    public List<TemporaryUpgradeScaling> _temporaryScalings = Enum.GetValues<UpgradeType>()
        .Select(t => new TemporaryUpgradeScaling { upgradeType = t, commonDelta = 1, rareDelta = 2, epicDelta = 3, legendaryDelta = 5 }).ToList();
    public List<TemporaryUpgradeChoice> _currentChoices = new();
    public Il2CppReferenceArray<TemporaryUpgradeChoiceLine> choiceLines;
    private readonly List<TemporaryUpgradeChoice> _taken = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float CalculateTemporaryDelta(UpgradeType upgradeType, TemporaryUpgradeRarity rarity)
    {
        var s = _temporaryScalings.First(s => s.upgradeType == upgradeType);
        return new[] { s.commonDelta, s.rareDelta, s.epicDelta, s.legendaryDelta }[(int)rarity];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsTemporaryUpgradeTypeUnlocked(UpgradeType upgradeType) => Enum.IsDefined(upgradeType);

    public List<TemporaryUpgradeScaling> GetUnlockedTemporaryUpgradePool()
        => _temporaryScalings.Where(s => IsTemporaryUpgradeTypeUnlocked(s.upgradeType)).ToList();

    public TemporaryUpgradeRarity RollRarity() => (TemporaryUpgradeRarity)UnityEngine.Random.Range(0, 4);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TemporaryUpgradeChoice CreateChoice(TemporaryUpgradeScaling data, TemporaryUpgradeRarity rarity)
    {
        var baseValue = UpgradeManager.Instance != null ? UpgradeManager.Instance.GetValue(data.upgradeType) : 0;
        var delta = CalculateTemporaryDelta(data.upgradeType, rarity);
        return new TemporaryUpgradeChoice { upgradeType = data.upgradeType, rarity = rarity, delta = delta, baseValue = baseValue, resultValue = baseValue + delta };
    }

    // Trois choix distincts tirés du pool.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BuildChoices()
    {
        _currentChoices.Clear();
        foreach (var data in GetUnlockedTemporaryUpgradePool().OrderBy(_ => UnityEngine.Random.Range(0, int.MaxValue)).Take(3))
            _currentChoices.Add(CreateChoice(data, RollRarity()));
    }

    public float ApplyToValue(UpgradeType type, float value) => value + _taken.Where(c => c.upgradeType == type).Sum(c => c.delta);

    // Level up : les choix affichés sur les cartes, puis celui que le joueur prend.
    public void ShowChoices()
    {
        BuildChoices();
        for (var i = 0; i < _currentChoices.Count; i++) choiceLines[i].Init(_currentChoices[i]);
    }

    public void SelectChoice(int index) => _taken.Add(_currentChoices[index]);
}

public class TemporaryUpgradeChoiceLine : MonoBehaviour
{
    public TemporaryUpgradeChoice choice;
    public TextMeshProUGUI titleText, valueText;
    public Image upgradeIcon;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init(TemporaryUpgradeChoice choice)
    {
        this.choice = choice;
        upgradeIcon.sprite = SpriteManager.Instance.GetTemporaryUpgradeIcon(choice.upgradeType, choice.rarity);
        RefreshLocalizedTexts();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshLocalizedTexts()
    {
        titleText.text = choice.upgradeType.ToString();
        valueText.text = choice.baseValue + " -> " + choice.resultValue;
    }
}

public class UpgradeManager : MonoBehaviour
{
    public static UpgradeManager Instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetValue(UpgradeType type) => TemporaryUpgradeManager.Instance != null ? TemporaryUpgradeManager.Instance.ApplyToValue(type, 0) : 0;
}

public class PlayerStatsHUD : MonoBehaviour
{
    public static PlayerStatsHUD Instance;
    public StatLineUI playerStatPrefab;
    public Transform statsContainer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh() { }
}

public class StatLineUI : MonoBehaviour
{
    public void Set(Sprite icon, string text) { }
    public void SetVisible(bool visible) { }
}

public class SpriteManager
{
    public static SpriteManager Instance;
    private readonly Dictionary<(UpgradeType, TemporaryUpgradeRarity), Sprite> _icons = new();

    public Sprite GetTemporaryUpgradeIcon(UpgradeType type, TemporaryUpgradeRarity rarity)
        => _icons.TryGetValue((type, rarity), out var icon) ? icon : _icons[(type, rarity)] = new Sprite { name = type + " " + rarity };
}
