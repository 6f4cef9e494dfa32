// Plain stand-in for the game's save data (collected gear, upgrade ids, collected upgrade instances), written
// from the plug-in's calls. OnAwake builds the gear data from Global's catalogue; upgrades register by id.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Random = Pigeon.Math.Random;

public class PlayerData : MonoBehaviour
{
    public enum UnlockState { Locked = 0, ResourcesOnly = 1, Collected = 2, Unlocked = 3 }

    [Flags]
    public enum UnlockFlags { None = 0, Silent = 1 }

    /// <summary>Upgrades by id and owning mod (null for the game's own).</summary>
    private static Dictionary<UpgradeID, Upgrade> upgradeIDs = new Dictionary<UpgradeID, Upgrade>();

    public static PlayerData Instance { get; private set; }

    public Dictionary<int, GearData> collectedGear = new Dictionary<int, GearData>();
    public int standardUpgradesCollected;
    public int rareUpgradesCollected;
    public int epicUpgradesCollected;
    public int exoticUpgradesCollected;
    public int oddityUpgradesCollected;
    [SerializeField] private int upgradesCollectedSinceExotic;

    private int nextSeed = 1;

    private void Awake() => OnAwake();

    /// <summary>Becomes the save in use: one GearData per catalogue gear, the game's upgrades by id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAwake()
    {
        Instance = this;
        Global global = Global.Instance;
        if (global == null || global.AllGear == null) return;
        foreach (IUpgradable gear in global.AllGear)
        {
            GearInfo info = gear?.Info;
            if (info == null) continue;
            if (!collectedGear.ContainsKey(info.ID))
                collectedGear[info.ID] = new GearData(gear, info.UnlockState);
            foreach (Upgrade u in info.Upgrades)
                if (u != null) upgradeIDs.TryAdd(new UpgradeID(u.NumberID, u.ModGUID), u);
        }
    }

    public static GearData GetGearData(IUpgradable gear)
    {
        GearInfo info = gear?.Info;
        if (Instance == null || info == null) return null;
        return Instance.collectedGear.TryGetValue(info.ID, out GearData data) ? data : null;
    }

    public static Upgrade GetUpgradeFromID(UpgradeID id) => upgradeIDs.TryGetValue(id, out Upgrade u) ? u : null;

    /// <summary>The gear's record of one of its upgrades; null when the upgrade is not on the gear's list.</summary>
    public static UpgradeInfo GetUpgradeInfo(IUpgradable gear, Upgrade upgrade)
    {
        GearData data = GetGearData(gear);
        if (data == null || (object)upgrade == null) return null;
        if (!data.upgrades.TryGetValue(upgrade, out UpgradeInfo info))
        {
            if (gear.Info.Upgrades == null || !gear.Info.Upgrades.Contains(upgrade)) return null;
            data.upgrades[upgrade] = info = new UpgradeInfo();
        }
        return info;
    }

    /// <summary>Adds an upgrade to a gear's list under its id; an id held by another upgrade is declined.</summary>
    public static void RegisterUpgrade(Upgrade upgrade, IUpgradable gear, string modGUID)
    {
        if ((object)upgrade == null || gear?.Info == null) return;
        var key = new UpgradeID(upgrade.NumberID, modGUID);
        if (upgradeIDs.TryGetValue(key, out Upgrade taken) && (object)taken != null && taken != upgrade) return;
        if (modGUID != null) upgrade.SetModGUID(modGUID);
        upgradeIDs[key] = upgrade;
        List<Upgrade> list = gear.Info.Upgrades;
        if (!list.Contains(upgrade)) list.Add(upgrade);
        GetUpgradeInfo(gear, upgrade);
    }

    public static Upgrade CreateUpgrade(string modGUID, CustomUpgradeParams p, UpgradeProperty[] properties)
    {
        Upgrade u = ScriptableObject.CreateInstance<Upgrade>();
        u.Setup(modGUID, p, properties);
        RegisterUpgrade(u, p.gear, modGUID);
        return u;
    }

    /// <summary>Collects a new instance of an upgrade for a gear; silent collection leaves it locked.</summary>
    public static UpgradeInstance CollectInstance(IUpgradable gear, Upgrade upgrade, UnlockFlags flags)
    {
        UpgradeInfo info = GetUpgradeInfo(gear, upgrade);
        if (info == null) return null;
        PlayerData data = Instance;
        var instance = new UpgradeInstance(upgrade, data.nextSeed++ * 7919);
        if ((flags & UnlockFlags.Silent) == 0) instance.Unlock(false);
        info.Instances.Add(instance);
        info.TotalInstancesCollected++;
        switch (upgrade.Rarity)
        {
            case Rarity.Common: data.standardUpgradesCollected++; break;
            case Rarity.Rare: data.rareUpgradesCollected++; break;
            case Rarity.Epic: data.epicUpgradesCollected++; break;
            case Rarity.Oddity: data.oddityUpgradesCollected++; break;
            default: data.exoticUpgradesCollected++; break;
        }
        data.upgradesCollectedSinceExotic = upgrade.Rarity >= Rarity.Exotic && upgrade.Rarity != Rarity.Oddity ? 0 : data.upgradesCollectedSinceExotic + 1;
        return instance;
    }

    public class GearData
    {
        internal readonly Dictionary<Upgrade, UpgradeInfo> upgrades = new Dictionary<Upgrade, UpgradeInfo>();
        private UnlockState state;

        public GearData(IUpgradable gear, UnlockState state)
        {
            Gear = gear;
            this.state = state;
        }

        public IUpgradable Gear { get; set; }
        public bool IsCollected => state >= UnlockState.Collected;
        public bool IsUnlocked => state >= UnlockState.Unlocked;

        public void Collect()
        {
            if (state < UnlockState.Collected) state = UnlockState.Collected;
        }

        public void Unlock() => state = UnlockState.Unlocked;
    }

    /// <summary>What a custom (modded) upgrade is made from.</summary>
    public class CustomUpgradeParams
    {
        public IUpgradable gear;
        public int id;
        public string apiName;
        public string name;
        public string description;
        public Rarity rarity;
        public Sprite icon;
        public Upgrade.UpgradeFlags flags;
        public int priority;
        public Upgrade.Type upgradeType;
        public EffectType revelantElement;
        public HexMap pattern;
        public ResourceCost[] additionalUnlockCost;
        public bool useDefaultUnlockCost = true;
        public Upgrade.CollectionSource collectionSource;

        public static CustomUpgradeParams Create(IUpgradable gear, int id, string name, string description, Rarity rarity, Sprite icon)
            => new CustomUpgradeParams
            {
                gear = gear, id = id, apiName = gear?.Info?.APIName + "_" + id, name = name,
                description = description, rarity = rarity, icon = icon
            };
    }
}

/// <summary>Key of an upgrade: its number and the mod that owns it (null for the game).</summary>
public readonly struct UpgradeID : IEquatable<UpgradeID>
{
    public readonly int id;
    public readonly string modGUID;

    public UpgradeID(int id, string modGUID)
    {
        this.id = id;
        this.modGUID = modGUID;
    }

    public bool Equals(UpgradeID other) => id == other.id && modGUID == other.modGUID;
    public override bool Equals(object obj) => obj is UpgradeID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(id, modGUID);
}

public class UpgradeInfo
{
    public List<UpgradeInstance> Instances { get; } = new List<UpgradeInstance>();
    public int TotalInstancesCollected { get; internal set; }
}

/// <summary>One collected copy of an upgrade, with its roll seed; equipping applies its properties to a gear.</summary>
public class UpgradeInstance
{
    private IUpgradable equippedOn;

    public UpgradeInstance(Upgrade upgrade, int seed)
    {
        Upgrade = upgrade;
        Seed = seed;
    }

    public Upgrade Upgrade { get; }
    public int Seed { get; }
    public bool IsUnlocked { get; private set; }
    public bool IsTurbocharged { get; set; }

    public void Unlock(bool silent) => IsUnlocked = true;

    /// <summary>Equipped on this gear or on another copy of the same catalogue gear.</summary>
    public bool IsEquippedFast(IUpgradable gear)
        => equippedOn != null && gear != null && ((object)equippedOn == (object)gear || equippedOn.Info != null && equippedOn.Info == gear.Info);

    /// <summary>Applies every property of the upgrade to the gear, each with its own seeded roll (skin properties through their skin hook).</summary>
    public void Equip(IGear gear)
    {
        equippedOn = gear;
        int i = 0;
        foreach (UpgradeProperty p in Upgrade.Properties)
        {
            var rand = new Random(Upgrade.ModifyPropertySeed(Seed, i++));
            bool modifiedSkin = false;
            if (p is SkinUpgradeProperty skin) skin.Apply(gear, Upgrade, Seed, ref rand, (gear as Gun)?.Player, ref modifiedSkin, null);
            else p.Apply(gear, this, ref rand);
        }
    }

    /// <summary>Removes the properties again, rolled with the same seeds as when they were applied.</summary>
    public void Unequip(IGear gear, IGear prefab)
    {
        int i = 0;
        foreach (UpgradeProperty p in Upgrade.Properties)
        {
            var rand = new Random(Upgrade.ModifyPropertySeed(Seed, i++));
            if (p is SkinUpgradeProperty skin) skin.Remove(gear, prefab, Upgrade, Seed, ref rand, (gear as Gun)?.Player);
            else p.Remove(gear, prefab, this, ref rand);
        }
        equippedOn = null;
    }
}
