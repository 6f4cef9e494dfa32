// Plain stand-in for the game's upgrade model (upgrades, skins, upgrade properties, stat lines, rolled ranges,
// hex patterns), written from the plug-in's calls: data holders with the small rules the plug-in relies on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pigeon.Movement;
using UnityEngine;
using Random = Pigeon.Math.Random;

public class Upgrade : ScriptableObject
{
    public enum CollectionSource { Default = 0, Mission = 1, Shop = 2 }

    public enum Type { Normal = 0, Element = 1, Skin = 2, Standard = 3 }

    [Flags]
    public enum UpgradeFlags : uint { None = 0 }

    [SerializeField] protected int id;
    [SerializeField] protected string _name;
    [SerializeField] protected string _description;
    [SerializeField] protected string title;
    [SerializeField] protected string descriptionParameter;
    [SerializeField] protected bool dontLocalize = true;
    [SerializeField] protected Sprite icon;
    [SerializeField] protected int priority;
    [SerializeField] protected Type upgradeType;
    [SerializeField] protected EffectType revelantElement;
    [SerializeField] protected HexMap pattern;
    [SerializeField] protected UpgradeLimitProvider upgradeLimitProvider;
    [SerializeField] protected ResourceCost[] additionalUnlockCost;
    [SerializeField] protected bool useDefaultUnlockCost = true;
    [SerializeField] protected CollectionSource collectionSource;
    [SerializeField] protected string collectionSourceContext;
    [SerializeField] protected UpgradePropertyList properties = new UpgradePropertyList();
    [SerializeField] protected string modGUID;

    public Rarity Rarity { get; private set; }
    public UpgradeFlags Flags { get; private set; }

    public int NumberID => id;
    public string APIName => name;
    public string Name => dontLocalize || !TextBlocks.strings.ContainsKey(_name ?? "") ? _name : TextBlocks.GetString(_name);
    public string Description => _description;
    public Sprite Icon => icon;
    public int Priority => priority;
    public Type UpgradeType => upgradeType;
    public EffectType EffectType => revelantElement;
    public UpgradePropertyList Properties => properties;
    public string ModGUID => modGUID;
    public bool IsModded => !string.IsNullOrEmpty(modGUID);

    public bool IsSkin() => this is SkinUpgrade;

    public HexMap GetPattern(object context, bool turbocharged) => pattern ?? new HexMap(1, 1, true);

    public bool HasUpgradeLimitProvider(out UpgradeLimitProvider provider)
    {
        provider = upgradeLimitProvider;
        return provider != null;
    }

    /// <summary>Fills a fresh upgrade from custom parameters (PlayerData.CreateUpgrade).</summary>
    internal void Setup(string guid, PlayerData.CustomUpgradeParams p, UpgradeProperty[] props)
    {
        modGUID = guid;
        id = p.id;
        name = p.apiName;
        _name = p.name;
        _description = p.description;
        Rarity = p.rarity;
        Flags = p.flags;
        icon = p.icon;
        priority = p.priority;
        upgradeType = p.upgradeType;
        revelantElement = p.revelantElement;
        pattern = p.pattern;
        additionalUnlockCost = p.additionalUnlockCost;
        useDefaultUnlockCost = p.useDefaultUnlockCost;
        collectionSource = p.collectionSource;
        properties = new UpgradePropertyList(props);
    }

    internal void SetModGUID(string guid) => modGUID = guid;

    public static Material GetMaterial(Shader shader) => new Material(shader);

    /// <summary>Derives a sub-seed for one property of an upgrade instance.</summary>
    public static int ModifyPropertySeed(int seed, int index) => unchecked(seed * 31 + (index + 1) * 0x2F6B);
}

public class SkinUpgrade : Upgrade
{
    [SerializeField] protected SkinType skinType;
    [SerializeField] protected bool colorIcon;
    [SerializeField] protected float chanceToRemoveFromPool = 0.5f;

    public SkinType SkinType => skinType;
    public float ChanceToRemoveFromPool => chanceToRemoveFromPool;

    public Color ColorIcon() => colorIcon ? Color.white : Color.clear;

    public void SetProperties(UpgradeProperty[] props) => properties = new UpgradePropertyList(props);
}

public class UpgradeLimitProvider : ScriptableObject
{
    [SerializeField] private Material uiMaterial;

    public Material UIMaterial => uiMaterial;
}

public class UpgradePreset : ScriptableObject
{
}

[Serializable]
public class UpgradePropertyList : IEnumerable<UpgradeProperty>
{
    [SerializeReference] private UpgradeProperty[] properties;

    public UpgradePropertyList() : this(null) { }

    public UpgradePropertyList(UpgradeProperty[] props) => properties = props ?? Array.Empty<UpgradeProperty>();

    public int Count => properties.Length;
    public bool HasProperties => properties.Length > 0;
    public UpgradeProperty this[int index] => properties[index];

    public bool HasProperty<T>(out T property) where T : UpgradeProperty
    {
        foreach (UpgradeProperty p in properties)
            if (p is T t) { property = t; return true; }
        property = null;
        return false;
    }

    public IEnumerator<UpgradeProperty> GetEnumerator() => ((IEnumerable<UpgradeProperty>)properties).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>One effect of an upgrade, applied to a gear instance when the upgrade is equipped.</summary>
[Serializable]
public abstract class UpgradeProperty
{
    public virtual void Apply(IGear gear, UpgradeInstance upgrade, ref Random rand) { }

    public virtual void Remove(IGear gear, IGear prefab, UpgradeInstance upgrade, ref Random rand) { }

    public virtual IEnumerator<StatData> GetStatData(Random rand, IUpgradable gear, UpgradeInstance upgrade)
    {
        yield break;
    }

    public virtual string GetTurbochargedInfo(Random rand, IUpgradable gear, UpgradeInstance upgrade) => null;

    public virtual void ModifyProperties(ref string properties, Random rand, IUpgradable gear, UpgradeInstance upgrade) { }

    public float GetStackingModifier(IUpgradable gear, UpgradeInstance upgrade, float coefficient)
    {
        int count = 0;
        return GetStackingModifier(gear, upgrade, coefficient, false, ref count);
    }

    /// <summary>1 + coefficient for every other equipped copy of the same upgrade on the gear.</summary>
    public float GetStackingModifier(IUpgradable gear, UpgradeInstance upgrade, float coefficient, bool display, ref int count)
    {
        count = 0;
        UpgradeInfo info = upgrade != null ? PlayerData.GetUpgradeInfo(gear, upgrade.Upgrade) : null;
        if (info != null)
            foreach (UpgradeInstance i in info.Instances)
                if (i.IsEquippedFast(gear)) count++;
        if (count < 1) count = 1;
        return 1f + coefficient * (count - 1);
    }

    public static void AddProperty(ref string properties, string line)
        => properties = string.IsNullOrEmpty(properties) ? line : properties + "\n" + line;

    public static void AddDynamicProperty(ref string properties, string label, float value, bool percent, OverrideType type = OverrideType.Add)
        => AddProperty(ref properties, label + ": " + (percent ? StatData.GetValueString(type, value * 100f, 0) + "%" : StatData.GetValueString(type, value)));

    public static StatData AddTurbochargedProperty(UpgradeInstance upgrade)
        => new StatData(upgrade != null && upgrade.IsTurbocharged ? "Turbocharged" : "Can be turbocharged");

    /// <summary>Cells of the instance's pattern over cells of the upgrade's base pattern.</summary>
    public static float GetPatternSizeRatio(UpgradeInstance upgrade, bool invert)
    {
        if (upgrade == null || (object)upgrade.Upgrade == null) return 1f;
        int baseCells = upgrade.Upgrade.GetPattern(null, false).CellCount;
        int cells = upgrade.Upgrade.GetPattern(upgrade, upgrade.IsTurbocharged).CellCount;
        if (baseCells <= 0 || cells <= 0) return 1f;
        float r = (float)cells / baseCells;
        return invert ? 1f / r : r;
    }

    /// <summary>
    /// Free cells of the gear's grid (its first size) next to the upgrade's cells. The equipped upgrades, skins aside,
    /// lie on the grid in the order of the gear's record, each at the first place its pattern fits; one that fits
    /// nowhere touches nothing. Odd columns sit half a cell lower.
    /// </summary>
    public static int GetNumEmptyCellsTouchingThis(IUpgradable gear, UpgradeInstance upgrade)
    {
        GridProfile.GridSize[] sizes = gear?.Info?.GetUpgradeGridSizes();
        PlayerData.GearData data = PlayerData.GetGearData(gear);
        if (sizes == null || sizes.Length == 0 || data == null) return 0;
        int w = sizes[0].width, h = sizes[0].height;
        var taken = new bool[w, h];
        List<(int x, int y)> own = null;
        foreach (UpgradeInstance i in data.upgrades.Values.SelectMany(info => info.Instances))
        {
            if (!i.IsEquippedFast(gear) || i.Upgrade.IsSkin()) continue;
            List<(int x, int y)> cells = Place(i.Upgrade.GetPattern(i, i.IsTurbocharged), taken);
            if (i == upgrade) own = cells;
        }
        var empty = new HashSet<(int, int)>();
        foreach ((int x, int y) in own ?? new List<(int x, int y)>())
            foreach ((int nx, int ny) in new[] { (x, y - 1), (x, y + 1), (x - 1, y - 1 + (x & 1)), (x - 1, y + (x & 1)), (x + 1, y - 1 + (x & 1)), (x + 1, y + (x & 1)) })
                if (nx >= 0 && ny >= 0 && nx < w && ny < h && !taken[nx, ny]) empty.Add((nx, ny));
        return empty.Count;
    }

    // Takes the pattern's cells at the first place (row by row) where all are free, and returns them; null when none.
    // A pattern moved by an odd number of columns moves its odd columns one row further down, so it keeps its shape.
    private static List<(int x, int y)> Place(HexMap pattern, bool[,] taken)
    {
        int w = taken.GetLength(0), h = taken.GetLength(1);
        for (int oy = 0; oy < h; oy++)
            for (int ox = 0; ox < w; ox++)
            {
                var cells = new List<(int x, int y)>();
                for (int px = 0; px < pattern.Width; px++)
                    for (int py = 0; py < pattern.Height; py++)
                        if (pattern[px, py].enabled) cells.Add((px + ox, py + oy + (px & ox & 1)));
                if (!cells.All(c => c.x < w && c.y < h && !taken[c.x, c.y])) continue;
                foreach ((int x, int y) in cells) taken[x, y] = true;
                return cells;
            }
        return null;
    }

    public static Range<float> ModifyAdditiveRangeFromPatternSize(Range<float> range, UpgradeInstance upgrade, out float ratio, bool lowerIsBetter)
    {
        ratio = GetPatternSizeRatio(upgrade, lowerIsBetter);
        return new Range<float>(range.min * ratio, range.max * ratio);
    }

    public static Range<float> ModifyOneBasedMultiplierFromPatternSizeSmart(Range<float> range, UpgradeInstance upgrade, out float ratio, bool lowerIsBetter)
    {
        ratio = GetPatternSizeRatio(upgrade, false);
        return new Range<float>(1f + (range.min - 1f) * ratio, 1f + (range.max - 1f) * ratio);
    }
}

public class UpgradeProperty_GrowGrid : UpgradeProperty
{
    public int columns = 1;
}

public struct ModifierInfo
{
    public string ID;
    public Color Color;
}

public class SkinOverrideMaterial
{
    public SkinOverrideMaterial(object source, Material material) { }
}

/// <summary>Cosmetic property of a skin upgrade, applied to the gear's renderers.</summary>
[Serializable]
public abstract class SkinUpgradeProperty : UpgradeProperty
{
    public float chance = 1f;

    public virtual float Chance => chance;

    public virtual float GetPropertyChance(Random rand, IUpgradable gear) => Chance;

    public virtual void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Random rand, Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials)
    {
    }

    public virtual void Remove(IUpgradable gear, IUpgradable prefab, Upgrade upgrade, int seed, ref Random rand, Player owner)
    {
    }

    public virtual void AddModifiableMaterials(IUpgradable gear, Player owner, List<Material> materials)
    {
    }

    public virtual string GetNameModifier(Upgrade upgrade, string name, Random rand, int seed, out ModifierInfo info)
    {
        info = default;
        return name;
    }

    public static string ColorizeModifierUsingRarity(string text, Rarity rarity, ref Color color)
    {
        color = Global.GetRarity(rarity).color;
        Color32 c = color;
        return "<color=#" + c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + ">" + text + "</color>";
    }
}

public interface ISkinMaterialProperty
{
}

[Serializable]
public class SkinUpgradeProperty_Hue : SkinUpgradeProperty
{
    public AnimationCurve curve;
}

[Serializable]
public class SkinUpgradeProperty_Saturation : SkinUpgradeProperty
{
    public AnimationCurve curve;
}

[Serializable]
public class SkinUpgradeProperty_Bloodmetal : SkinUpgradeProperty
{
    public AnimationCurve curve;
}

[Serializable]
public class SkinUpgradeProperty_Chroma : SkinUpgradeProperty
{
    public AnimationCurve curve;
}

[Serializable]
public class SkinUpgradeProperty_Coppertone : SkinUpgradeProperty
{
    public AnimationCurve curve;
}

[Serializable]
public class SkinUpgradeProperty_Trim : SkinUpgradeProperty
{
    public AnimationCurve curve;
    public float hueChance;
    public float maxHue;
    public string statColor;
    public Color trimColor;
    public string trimID;
    public Color trimSpecular;
}

[Serializable]
public class SkinUpgradeProperty_Preset : SkinUpgradeProperty
{
    public UpgradePreset preset;
    public bool randomContainer;
}

/// <summary>A small creature model riding on the gun (spawned at the gun's crab location).</summary>
[Serializable]
public class SkinUpgradeProperty_GunCrab : SkinUpgradeProperty
{
    public GameObject crab;

    public override void Apply(IUpgradable gear, Upgrade upgrade, int seed, ref Random rand, Player owner, ref bool modifiedSkin, List<SkinOverrideMaterial> overrideMaterials)
    {
        if (overrideMaterials != null || !(gear is Gun gun)) return;
        GameObject instance = SpawnInstance(gear, ref rand, owner);
        if (instance != null) instance.transform.SetParent(gun.GunCrabParent, false);
        modifiedSkin = true;
    }

    protected virtual GameObject SpawnInstance(IUpgradable gear, ref Random rand, Player owner)
        => crab != null ? UnityEngine.Object.Instantiate(crab) : null;

    protected virtual void RenderPreviewMesh(in Matrix4x4 localToWorld, in RenderParams renderParams, Mesh mesh, int subMeshIndex, int seed)
    {
    }
}

public struct BoostParams
{
    public bool cannotBeBoosted;
    public bool minIsBetter;

    public BoostParams() { }

    public static BoostParams CannotBoost => new BoostParams { cannotBeBoosted = true };
    public static BoostParams MinIsBetter => new BoostParams { minIsBetter = true };
}

/// <summary>A rolled stat range; turbocharged instances roll at the better end.</summary>
[Serializable]
public struct Range<T>
{
    public T min;
    public T max;

    public Range(T min, T max)
    {
        this.min = min;
        this.max = max;
    }

    public T GetValue(ref Random rand, UpgradeInstance upgrade) => GetValue(ref rand, upgrade, default);

    public T GetValue(ref Random rand, UpgradeInstance upgrade, BoostParams boost)
    {
        float t = rand.NextFloat();
        if (upgrade != null && upgrade.IsTurbocharged && !boost.cannotBeBoosted) t = 1f;
        if (boost.minIsBetter) t = 1f - t;
        if (typeof(T) == typeof(float))
        {
            float a = (float)(object)min, b = (float)(object)max;
            return (T)(object)(a + (b - a) * t);
        }
        if (typeof(T) == typeof(int))
        {
            int a = (int)(object)min, b = (int)(object)max;
            return (T)(object)(a + (int)System.Math.Round((b - a) * t));
        }
        return t < 0.5f ? min : max;
    }
}

/// <summary>One line of an upgrade's stat panel.</summary>
public class StatData
{
    public enum LabelType { Default = 0, Normal = 1 }

    public string label;
    public string value;
    public string min;
    public string max;
    public int count = 1;

    public StatData(string text) => label = text;

    public StatData(string label, string value, OverrideType overrideType, LabelType labelType, BoostParams boost)
        : this(label, value, null, null, overrideType, labelType, boost)
    {
    }

    public StatData(string label, string value, string min, string max, OverrideType overrideType, LabelType labelType, BoostParams boost)
    {
        this.label = label;
        this.value = value;
        this.min = min;
        this.max = max;
    }

    public StatData WithMultiplier(float multiplier, int count)
    {
        this.count = count;
        return this;
    }

    public StatData WithPatternRatio(float ratio, bool invert) => this;

    public string ToString(UpgradeInstance upgrade, bool showRange)
    {
        if (value == null) return label;
        string text = label + ": " + value;
        if (showRange && min != null && max != null) text += " (" + min + " - " + max + ")";
        if (count > 1) text += " x" + count;
        return text;
    }

    public override string ToString() => ToString(null, false);

    public static string GetValueString(OverrideType type, float value, int digits = 2)
    {
        string n = System.Math.Round(value, digits).ToString(CultureInfo.InvariantCulture);
        switch (type)
        {
            case OverrideType.Add: return (value >= 0f ? "+" : "") + n;
            case OverrideType.Mult: return "x" + n;
            default: return n;
        }
    }

    public static string GetRangeValueString(OverrideType type, float value)
        => type == OverrideType.Mult ? GetValueString(OverrideType.Add, (value - 1f) * 100f, 0) + "%" : GetValueString(type, value);
}

/// <summary>Hex cell pattern of an upgrade.</summary>
[Serializable]
public class HexMap
{
    [Flags]
    public enum Direction : byte
    {
        None = 0,
        Right = 1,
        UpRight = 2,
        UpLeft = 4,
        Left = 8,
        DownLeft = 16,
        DownRight = 32,
    }

    public struct Cell
    {
        public bool enabled;
        public Direction connections;
    }

    private readonly Cell[] cells;

    public HexMap(int width, int height) : this(width, height, false) { }

    internal HexMap(int width, int height, bool filled)
    {
        Width = width;
        Height = height;
        cells = new Cell[width * height];
        if (filled)
            for (int i = 0; i < cells.Length; i++) cells[i].enabled = true;
    }

    public int Width { get; }
    public int Height { get; }

    public ref Cell this[int x, int y] => ref cells[y * Width + x];

    internal int CellCount
    {
        get
        {
            int n = 0;
            foreach (Cell c in cells) if (c.enabled) n++;
            return n;
        }
    }
}
