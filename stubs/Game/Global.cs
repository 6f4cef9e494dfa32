// Plain stand-in for the game's global catalogue (all gear, characters, enemy classes, rarity/effect/surface data,
// shared sounds), written from the plug-in's calls. LoadInstance builds a small vanilla catalogue in code where the
// game loads its assets: two primary guns with gear info, an upgrade grid, two grid growers and a shared grid stealer.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using Switch = AK.Wwise.Switch;
using Event = AK.Wwise.Event;

public class PlayerModifier<T>
{
    public T[] values = Array.Empty<T>();
}

public class ThreatModifier<T>
{
    [Serializable]
    public class Threat
    {
        public float[] values = Array.Empty<float>();
        public float multiplier = 1f;
    }

    public Threat[] threats = Array.Empty<Threat>();
}

public class Global : ScriptableObject
{
    public class EffectData
    {
        public string ColoredEffectName { get; set; }
    }

    public class RarityData
    {
        public Material uiMat;
        public Color color;
    }

    public class SurfaceData
    {
        public Switch surfaceSoundSwitch = new Switch();
    }

    /// <summary>Layer of enemy colliders and of player colliders.</summary>
    public const int EnemyLayer = 9, PlayerLayer = 10;

    public static uint Client_Switch;
    public static uint Client_Switch_Player;
    public static uint Client_Switch_Teammate;

    public static Global Instance { get; private set; }

    [SerializeField] private UnityEngine.Object[] _allGear = Array.Empty<UnityEngine.Object>();
    [SerializeField] private Upgrade[] upgradesForAllGear = Array.Empty<Upgrade>();
    [SerializeField] private Upgrade[] upgradesForPrimaryWeapons = Array.Empty<Upgrade>();
    private readonly Dictionary<Rarity, RarityData> rarities = new Dictionary<Rarity, RarityData>();
    private readonly Dictionary<EffectType, EffectData> effects = new Dictionary<EffectType, EffectData>();
    private readonly Dictionary<SurfaceMaterial, SurfaceData> surfaces = new Dictionary<SurfaceMaterial, SurfaceData>();

    public Event AbilityErrorSound = new Event { Name = "AbilityErrorSound" };
    public Event ImmuneHitSound = new Event { Name = "ImmuneHitSound" };
    public Event PlayerAirDashSound = new Event { Name = "PlayerAirDashSound" };
    public Event PlayerLandHardSound = new Event { Name = "PlayerLandHardSound" };
    public Event ReloadNotificationSound = new Event { Name = "ReloadNotificationSound" };
    public Event SurfactImpactSound = new Event { Name = "SurfactImpactSound" };
    public Event TargetImpactSound = new Event { Name = "TargetImpactSound" };
    public Event ThrowSound = new Event { Name = "ThrowSound" };

    public IUpgradable[] AllGear { get; set; }
    public Character[] Characters { get; private set; } = Array.Empty<Character>();
    public EnemyClass[] EnemyClasses { get; private set; } = Array.Empty<EnemyClass>();
    public ThreatModifier<PlayerModifier<float>> EnemyDamageScaling { get; } = new ThreatModifier<PlayerModifier<float>>();
    public ThreatModifier<PlayerModifier<float>>[] EnemyHealthScaling { get; } = Array.Empty<ThreatModifier<PlayerModifier<float>>>();
    public HealingCollectable HealCollectableSmallPrefab { get; private set; }

    /// <summary>The shared entry whose upgrades every gear can roll.</summary>
    public GearInfo Info { get; private set; }

    /// <summary>Loads the catalogue once: the gear list comes from the serialized gear objects.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadInstance()
    {
        if (Instance != null) return;
        Global g = CreateInstance<Global>();
        g.name = "Global";
        g.BuildVanillaCatalogue();
        var gear = new List<IUpgradable>();
        foreach (UnityEngine.Object o in g._allGear)
        {
            IUpgradable u = o as IUpgradable ?? (o as GameObject)?.GetComponent<IUpgradable>();
            if (u != null) gear.Add(u);
        }
        g.AllGear = gear.ToArray();
        Instance = g;
    }

    private void BuildVanillaCatalogue()
    {
        PlayerResource.Register("guntoken");
        var grid = CreateInstance<GridProfile>();
        grid.sizes = new[]
        {
            new GridProfile.GridSize { level = 0, width = 3, height = 3 },
            new GridProfile.GridSize { level = 5, width = 4, height = 4 },
        };

        Upgrade stealer = MakeUpgrade(1001, "ouroboros_grid_stealer", "Grid Stealer", Rarity.Contraband, (Upgrade.UpgradeFlags)32768u);
        Upgrade damage = MakeUpgrade(1002, "rifle_damage", "Heavy Rounds", Rarity.Common, 0);
        upgradesForPrimaryWeapons = new[]
        {
            MakeUpgrade(1003, "grid_grower_contraband", "Grid Grower", Rarity.Contraband, 0, new UpgradeProperty_GrowGrid()),
            MakeUpgrade(1004, "grid_grower_oddity", "Odd Grid Grower", Rarity.Oddity, 0, new UpgradeProperty_GrowGrid()),
        };
        Info = CreateInstance<GearInfo>();
        Info.Setup(0, "global", "Global", grid, upgradesForAllGear);

        _allGear = new UnityEngine.Object[]
        {
            MakeGun(1, "rifle", "Rifle", grid, new[] { stealer, damage }, 12f, 0.12f, 30).gameObject,
            MakeGun(2, "shotgun", "Shotgun", grid, new[] { stealer }, 40f, 0.8f, 6).gameObject,
        };
        HealCollectableSmallPrefab = new GameObject("HealCollectableSmall").AddComponent<HealingCollectable>();
        Character gunner = CreateInstance<Character>();
        gunner.name = "Gunner";
        gunner.APIName = "gunner";
        gunner.FirstPersonModel = new GameObject("gunner_fp");
        gunner.ThirdPersonModel = new GameObject("gunner_tp");
        Characters = new[] { gunner };
    }

    private static Upgrade MakeUpgrade(int id, string apiName, string title, Rarity rarity, Upgrade.UpgradeFlags flags, params UpgradeProperty[] properties)
    {
        Upgrade u = CreateInstance<GearUpgrade>();
        u.Setup(null, new PlayerData.CustomUpgradeParams
        {
            id = id, apiName = apiName, name = title, description = title, rarity = rarity, flags = flags,
            upgradeType = Upgrade.Type.Standard, pattern = new HexMap(1, 1, true)
        }, properties);
        return u;
    }

    private static Gun MakeGun(int id, string apiName, string title, GridProfile grid, Upgrade[] upgrades, float damage, float interval, int magazine)
    {
        var go = new GameObject(apiName);
        DontDestroyOnLoad(go);
        go.AddComponent<NetworkObject>();
        Gun gun = go.AddComponent<Gun>();
        GearInfo info = CreateInstance<GearInfo>();
        info.Setup(id, apiName, title, grid, upgrades);
        info.UnlockCost = new[] { new ResourceCost(PlayerResource.GetResource("guntoken"), 1) };
        gun.SetupPrefab(info, GearType.Primary, new GunData
        {
            damage = damage, fireInterval = interval, magazineSize = magazine, hasLimitedAmmo = true, useAmmoOnFire = 1,
            automatic = 1, bulletsPerShot = 1, burstSize = 1, bulletSpeed = 200f, reloadDuration = 1.5f,
            rangeData = new RangeData { maxDamageRange = 100f, falloffStartDistance = 30f, falloffEndDistance = 60f, maxFalloffDamageMultiplier = 0.5f },
            fireConstraints = new FireConstraints(),
        });
        return gun;
    }

    public static int GetDamageLayerMask(TargetType type)
        => ((type & TargetType.Enemy) != 0 ? 1 << EnemyLayer : 0) | ((type & TargetType.Player) != 0 ? 1 << PlayerLayer : 0);

    public static RarityData GetRarity(Rarity rarity)
    {
        Dictionary<Rarity, RarityData> all = Instance != null ? Instance.rarities : new Dictionary<Rarity, RarityData>();
        if (!all.TryGetValue(rarity, out RarityData data))
            all[rarity] = data = new RarityData { color = Color.HSVToRGB((int)rarity / 6f, 0.6f, 1f) };
        return data;
    }

    public static EffectData GetEffect(EffectType effect)
    {
        Dictionary<EffectType, EffectData> all = Instance != null ? Instance.effects : new Dictionary<EffectType, EffectData>();
        if (!all.TryGetValue(effect, out EffectData data))
            all[effect] = data = new EffectData { ColoredEffectName = effect == EffectType.None ? null : effect.ToString() };
        return data;
    }

    public static SurfaceData GetSurfaceData(SurfaceMaterial material)
    {
        Dictionary<SurfaceMaterial, SurfaceData> all = Instance != null ? Instance.surfaces : new Dictionary<SurfaceMaterial, SurfaceData>();
        if (!all.TryGetValue(material, out SurfaceData data)) all[material] = data = new SurfaceData();
        return data;
    }
}
