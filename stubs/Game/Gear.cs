// Plain stand-in for the game's gear (gear info, guns with their GunData, throwables, melee, projectiles),
// written from the plug-in's calls. Gun keeps its ammo, HUD text, data sync and observer events for real;
// every method the plug-in patches carries NoInlining so that the patch is not inlined away.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using AK.Wwise;
using Event = AK.Wwise.Event;

public interface IUpgradable
{
    GearInfo Info { get; }
    GearType GearType { get; }
    bool ReceivesUniversalUpgrades();
}

public interface IGear : IUpgradable
{
    Transform transform { get; }
    NetworkBehaviour AsNetworkBehaviour();
}

public interface ISelectable
{
    Transform transform { get; }
}

public interface IActivatedAbility
{
    CooldownData CooldownData { get; }
    int MaxCharges { get; }
    void AddCharge(float amount);
}

public struct CooldownData
{
    public int maxCharges;
    public float rechargeDuration;
}

public struct KillCallbackData
{
    public ITarget target;
}

public delegate void KillCallback(in KillCallbackData data);

public struct TransformData
{
    public Vector3 position;
    public Quaternion rotation;

    public TransformData(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
}

public class GridProfile : ScriptableObject
{
    [Serializable]
    public struct GridSize
    {
        public int level;
        public int width;
        public int height;
    }

    public GridSize[] sizes = Array.Empty<GridSize>();
}

/// <summary>Catalogue entry of one gear: names, unlock rules, upgrade grid and upgrade list.</summary>
public class GearInfo : ScriptableObject
{
    [SerializeField] private string _name;
    [SerializeField] private string _localizedName;
    [SerializeField] private GridProfile grid;
    [SerializeField] private ScriptableObject colorProfile;
    [SerializeField] private Sprite skinIcon;
    [SerializeField] private Upgrade[] upgrades = Array.Empty<Upgrade>();
    [SerializeField] private SkinUpgrade[] skins = Array.Empty<SkinUpgrade>();
    [SerializeField] private SkinUpgrade defaultSkin;
    [NonSerialized] private List<Upgrade> combinedUpgradeList;

    public int ID { get; private set; }
    public Sprite Icon { get; private set; }

    public string APIName => _name;
    public string Name => !string.IsNullOrEmpty(_localizedName) ? _localizedName : TextBlocks.GetString(_name);
    public bool CanGainXP { get; set; } = true;
    public float XPGainMultilier { get; set; } = 1f;
    public int MaxLevel { get; set; } = 20;
    public float DirectiveKillsMultiplier { get; set; } = 1f;
    public bool HideWhenNotCollected { get; set; }
    public int MinUnlockLevel { get; set; }
    public bool UnlockAutomatically { get; set; }
    public ResourceCost[] UnlockCost { get; set; } = Array.Empty<ResourceCost>();
    public PlayerData.UnlockState UnlockState { get; set; } = PlayerData.UnlockState.ResourcesOnly;

    /// <summary>Upgrades then skins; built on first use (and again while it is empty).</summary>
    public List<Upgrade> Upgrades
    {
        get
        {
            if (combinedUpgradeList == null || combinedUpgradeList.Count == 0)
            {
                combinedUpgradeList ??= new List<Upgrade>();
                if (upgrades != null) combinedUpgradeList.AddRange(upgrades);
                if (skins != null) combinedUpgradeList.AddRange(skins);
            }
            return combinedUpgradeList;
        }
    }

    public GridProfile.GridSize[] GetUpgradeGridSizes() => grid != null ? grid.sizes : null;

    /// <summary>Fills a catalogue entry (used where the game would load it from its assets).</summary>
    internal void Setup(int id, string apiName, string localizedName, GridProfile grid, Upgrade[] upgrades)
    {
        ID = id;
        name = apiName;
        _name = apiName;
        _localizedName = localizedName;
        this.grid = grid;
        this.upgrades = upgrades;
    }
}

[Serializable]
public struct RangeData
{
    public float maxDamageRange;
    public float falloffStartDistance;
    public float falloffEndDistance;
    public float maxFalloffDamageMultiplier;
}

[Serializable]
public class FireConstraints
{
    public enum ActionFireMode { Always = 0, Never = 1, Interrupt = 2 }

    public bool canFireWhileJumping = true;
    public bool canFireWhileAirJumping = true;
    public ActionFireMode canFireWhileSprinting;
    public ActionFireMode canFireWhileSliding;
}

/// <summary>All the numbers of one gun.</summary>
[Serializable]
public struct GunData
{
    [Serializable]
    public struct ChargeData
    {
        public float duration;
    }

    [Serializable]
    public struct SpreadData
    {
        public float spreadSize;
    }

    public float damage;
    public EffectType damageEffect;
    public float damageEffectAmount;
    public DamageFlags damageFlags;
    public float fireInterval;
    public float burstFireInterval;
    public int burstSize;
    public int automatic;
    public int bulletsPerShot;
    public float bulletSpeed;
    public int magazineSize;
    public int ammoCapacity;
    public float ammoGenerationEfficiency;
    public bool hasLimitedAmmo;
    public bool autoReloadWhenEmpty;
    public int useAmmoOnFire;
    public float useAmmoWhileFiringInterval;
    public float reloadDuration;
    public float hitForce;
    public float hitVFXSize;
    public int maxBounces;
    public float firstShotSpreadMultiplier;
    public float bulletMagnetismSurface;
    public float bulletMagnetismTarget;
    public LayerMask surfaceCollisionMask;
    public Transform firePoint;
    public ChargeData chargeData;
    public SpreadData spreadData;
    public RangeData rangeData;
    public FireConstraints fireConstraints;

    public float CalculateHitSize() => Mathf.Max(0.05f, hitVFXSize);
}

/// <summary>A gun: fires its GunData at what its fire point faces, keeps ammo and HUD text, syncs its data.</summary>
public class Gun : NetworkBehaviour, IGear, ISelectable, IDamageSource
{
    public enum EventID { OnShotFired = 0, OnStartFiring = 1, OnStopFiring = 2 }

    [Serializable]
    public class ThirdPersonData
    {
        public PlayerAnimationSet animationSet;
    }

    [SerializeField] private GunData gunData;
    [SerializeField] private GearType gearType;
    [SerializeField] private PlayerAnimation animator;
    [SerializeField] private ThirdPersonData[] thirdPersonData = Array.Empty<ThirdPersonData>();
    [SerializeField] private Renderer[] skinRenderers = Array.Empty<Renderer>();
    [SerializeField] private Transform gunModel;
    [SerializeField] private Transform magModel;
    [SerializeField] private Transform mag1Model;
    [SerializeField] private Transform gunCrabParent;
    [SerializeField] private TransformData gunCrabLocation;
    [SerializeField] private float gunCrabScaleOverride = 1f;
    private float _remainingAmmo;

    public KillCallback OnKillTarget;

    public GearInfo Info { get; private set; }
    public Player Player { get; private set; }
    public Gun Prefab { get; private set; }
    public bool Active { get; private set; }
    public bool IsAimEnabled { get; set; } = true;
    public GearType GearType => gearType;
    public ref GunData GunData => ref gunData;
    public float FireInterval => gunData.fireInterval;
    public float RemainingAmmo { get => _remainingAmmo; set => _remainingAmmo = value; }
    public Transform GunModel => gunModel != null ? gunModel : transform;
    public Transform MagModel => magModel;
    public Transform GunCrabParent => gunCrabParent != null ? gunCrabParent : GunModel;
    public int ShotsFired { get; private set; }

    public IDamageSource ParentSource => null;

    public IDamageSource GetBase() => this;

    public NetworkBehaviour AsNetworkBehaviour() => this;

    public virtual bool ReceivesUniversalUpgrades() => true;

    public float GetDPS() => gunData.fireInterval > 0f ? gunData.damage * Mathf.Max(1, gunData.bulletsPerShot) / gunData.fireInterval : 0f;

    /// <summary>Makes a catalogue gun (used where the game would load its prefab).</summary>
    internal void SetupPrefab(GearInfo info, GearType type, GunData data)
    {
        Info = info;
        gearType = type;
        gunData = data;
        _remainingAmmo = data.magazineSize;
    }

    /// <summary>Takes the prefab's data and binds the gun to its holder; the owner then syncs its data.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Setup(Player player, PlayerAnimation animator, IGear prefab)
    {
        Player = player;
        this.animator = animator;
        Prefab = prefab as Gun;
        if (Info == null) Info = prefab?.Info;
        if (Prefab != null && Prefab != this) gunData = Prefab.gunData;
        _remainingAmmo = gunData.magazineSize;
        Active = true;
        if (IsOwner) SyncData();
        else SetupNonOwner();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetupNonOwner()
    {
        Active = true;
    }

    /// <summary>One shot: spends ammo, tells the observers, and damages the first target on the fire line.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Fire()
    {
        if (gunData.hasLimitedAmmo && _remainingAmmo < gunData.useAmmoOnFire) return;
        _remainingAmmo -= gunData.useAmmoOnFire;
        ShotsFired++;
        InvokeEventOnObservers(EventID.OnShotFired);
        Transform from = gunData.firePoint != null ? gunData.firePoint : transform;
        float range = gunData.rangeData.maxDamageRange > 0f ? gunData.rangeData.maxDamageRange : 100f;
        if (Physics.Raycast(from.position, from.forward, out RaycastHit hit, range, ~0))
        {
            ITarget target = IDamageSource.GetTarget(hit.collider);
            if (target != null)
                IDamageSource.DamageTarget(this, target,
                    new DamageData(gunData.damage, gunData.damageEffect, gunData.damageEffectAmount, gunData.damageFlags),
                    hit.point, hit.collider);
        }
        InvokeOnUpdateSecondaryHUDText(GetSecondaryHUDText(hudBuffer), hudBuffer);
    }

    private readonly char[] hudBuffer = new char[32];

    /// <summary>Writes the ammo line into the buffer and returns its length.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual int GetSecondaryHUDText(char[] buffer)
    {
        string text = gunData.hasLimitedAmmo ? ((int)_remainingAmmo).ToString() : "∞";
        int n = Math.Min(text.Length, buffer.Length);
        text.CopyTo(0, buffer, 0, n);
        return n;
    }

    protected void InvokeOnUpdateSecondaryHUDText(int length, char[] buffer) { }

    /// <summary>The owner sends its GunData to the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SyncData()
    {
        if (IsOwner) SyncData_ServerRpc(gunData);
    }

    protected void SyncData_ServerRpc(GunData data) => SyncData_ClientRpc(data);

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SyncData_ClientRpc(GunData data)
    {
        if (!IsOwner) gunData = data;
    }

    protected void InvokeEventOnObservers(EventID id)
    {
        switch (id)
        {
            case EventID.OnShotFired: Event_OnShotFired(); break;
            case EventID.OnStartFiring: Event_OnStartFiring(); break;
            case EventID.OnStopFiring: Event_OnStopFiring(); break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Event_OnShotFired() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Event_OnStartFiring() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Event_OnStopFiring() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void PlayInspectAnimation() { }

    /// <summary>The gun leaves the network: it stops being active.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnNetworkDespawn()
    {
        Active = false;
    }
}

/// <summary>Thrown gear (grenades, the melee slot) with a cooldown.</summary>
public class Throwable : NetworkBehaviour, IGear, IActivatedAbility
{
    [SerializeField] private GearInfo info;
    [SerializeField] private GunData gunData;
    [SerializeField] private CooldownData cooldownData = new CooldownData { maxCharges = 1, rechargeDuration = 10f };
    [SerializeField] protected Event fireSound;

    public GearInfo Info => info;
    public virtual GearType GearType => GearType.Throwable;
    public ref GunData GunData => ref gunData;
    public CooldownData CooldownData => cooldownData;
    public int MaxCharges => cooldownData.maxCharges;

    public void AddCharge(float amount) { }

    public NetworkBehaviour AsNetworkBehaviour() => this;

    public bool ReceivesUniversalUpgrades() => false;
}

public class MeleeGear : Throwable
{
    [SerializeField] private Event impactSound;

    public override GearType GearType => GearType.Melee;
}

/// <summary>A projectile in flight.</summary>
public interface IBullet : IDamageSource
{
    DamageFlags Flags { get; }
    bool IsContinuous { get; }
    void Initialize();
    void Kill();

    static void PlayReflectEffects(Vector3 position, Quaternion rotation, bool local) { }
}

public class SpikeProjectile : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() { }

    public void Kill() => Destroy(gameObject);
}

/// <summary>A gear lying in the world to be picked up.</summary>
public class EquipGearInteractable : NetworkBehaviour
{
    public IGear Gear { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup_Server(IGear gearPrefab, bool randomizeUpgrades) => Gear = gearPrefab;
}

/// <summary>The gear selection menu.</summary>
public class GearSelectionWindow : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpen() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCloseCallback() { }
}
