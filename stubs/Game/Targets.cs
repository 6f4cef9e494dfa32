// Plain stand-in for the game's damage model (targets, damage sources, enemy parts and cores, status effects),
// written from the plug-in's calls: damage lowers a target's health, builds up its element status and reports
// kills to the gun's OnKillTarget callback.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pigeon;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;

public struct DamageData
{
    public float damage;
    public DamageFlags damageFlags;
    public EffectType effect;
    public float effectAmount;

    public DamageData(float damage, DamageFlags flags) : this(damage, EffectType.None, 0f, flags) { }

    public DamageData(float damage, EffectType effect, float effectAmount) : this(damage, effect, effectAmount, DamageFlags.None) { }

    public DamageData(float damage, EffectType effect, float effectAmount, DamageFlags flags)
    {
        this.damage = damage;
        this.effect = effect;
        this.effectAmount = effectAmount;
        damageFlags = flags;
    }

    /// <summary>Damage over time: an element build-up that carries no direct damage.</summary>
    public bool IsDOT => damage <= 0f && effect != EffectType.None;
}

public class StatusEffect
{
    /// <summary>Build-up of the element, 0 to 1; at 1 the target is saturated.</summary>
    public float Saturation { get; internal set; }
}

/// <summary>Something that can be damaged.</summary>
public interface ITarget
{
    TargetType Type { get; }
    bool IsAlive { get; }
    float NormalizedHealth { get; }
    Vector3 GetHealthbarPosition();
    bool IsPlayer();

    /// <summary>Takes the damage (after the source's checks); true when it landed.</summary>
    bool ReceiveDamage(in DamageData data, Gun source, Vector3 point);

    bool SharesType(TargetType type) => (Type & type) != 0;

    private static readonly ConditionalWeakTable<ITarget, Dictionary<EffectType, StatusEffect>> statuses =
        new ConditionalWeakTable<ITarget, Dictionary<EffectType, StatusEffect>>();

    static Dictionary<EffectType, StatusEffect> GetStatusEffects(ITarget target) => statuses.GetOrCreateValue(target);

    static bool IsSaturated(ITarget target, EffectType effect)
        => GetStatusEffects(target).TryGetValue(effect, out StatusEffect s) && s.Saturation >= 1f;

    static bool IsDecayed(ITarget target) => IsSaturated(target, EffectType.Decay);
}

/// <summary>Whatever deals damage (a gun, a projectile).</summary>
public interface IDamageSource
{
    Transform transform { get; }
    IDamageSource ParentSource { get; }
    IDamageSource GetBase();

    static ITarget GetTarget(Collider collider) => collider != null ? collider.GetComponentInParent<ITarget>() : null;

    static bool DamageTarget(Gun source, ITarget target, DamageData data, Vector3 point, Collider collider = null)
        => DamageTarget(source, target, data, Vector3.zero, point, collider);

    /// <summary>Deals the damage (times the weak point's multiplier), builds up the element, reports a kill.</summary>
    static bool DamageTarget(Gun source, ITarget target, DamageData data, Vector3 force, Vector3 point, Collider collider)
    {
        if (target == null || (target is UnityEngine.Object o && o == null) || !target.IsAlive) return false;
        if (collider != null && collider.TryGetComponent(out Weakpoint weakpoint))
            data.damage *= weakpoint.DamageMultiplier;
        if (!target.ReceiveDamage(data, source, point)) return false;
        if (data.effect != EffectType.None && data.effectAmount > 0f)
        {
            Dictionary<EffectType, StatusEffect> s = ITarget.GetStatusEffects(target);
            if (!s.TryGetValue(data.effect, out StatusEffect status)) s[data.effect] = status = new StatusEffect();
            status.Saturation = Mathf.Min(1f, status.Saturation + data.effectAmount * 0.1f);
        }
        if (!target.IsAlive && source != null)
            source.OnKillTarget?.Invoke(new KillCallbackData { target = target });
        return true;
    }
}

public interface IPunchable
{
    void AddMeleeForce(Vector3 force, ForceMode mode);
}

/// <summary>A damageable piece of an enemy (a shell, a leg, an arm).</summary>
public class EnemyPart : NetworkBehaviour, ITarget, ISelectable
{
    [SerializeField] protected float maxHealth = 100f;
    [SerializeField] protected float health = 100f;

    public EnemyBrain Brain { get; set; }
    public float Health => health;
    public float MaxHealth => maxHealth;
    public virtual TargetType Type => TargetType.Enemy;
    public virtual bool IsAlive => health > 0f;
    public float NormalizedHealth => maxHealth > 0f ? health / maxHealth : 0f;

    public float GetCurrentMaxHealth() => maxHealth;

    public void SetHealth(float max)
    {
        maxHealth = max;
        health = max;
    }

    public Vector3 GetHealthbarPosition() => transform.position + Vector3.up;

    public bool IsPlayer() => false;

    public virtual bool ReceiveDamage(in DamageData data, Gun source, Vector3 point)
    {
        if (!IsAlive) return false;
        float left = health - data.damage;
        if ((data.damageFlags & DamageFlags.NonLethal) != 0) left = Mathf.Max(left, 1f);
        health = Mathf.Max(0f, left);
        return true;
    }
}

/// <summary>The core of an enemy: when it dies, the enemy dies.</summary>
public class EnemyCore : EnemyPart
{
}

/// <summary>Ties an enemy's parts to its core.</summary>
public class EnemyBrain : MonoBehaviour
{
    public EnemyCore Core { get; set; }
    public float NormalizedHealth => Core != null ? Core.NormalizedHealth : 0f;
}

public class Weakpoint : MonoBehaviour
{
    [SerializeField] private float damageMultiplier = 2f;

    public float DamageMultiplier => damageMultiplier;
}

public class RepairableObjectTarget : MonoBehaviour, ITarget
{
    [SerializeField] private float health = 100f;

    public TargetType Type => TargetType.Other;
    public bool IsAlive => health > 0f;
    public float NormalizedHealth => health / 100f;
    public Vector3 GetHealthbarPosition() => transform.position;
    public bool IsPlayer() => false;

    public bool ReceiveDamage(in DamageData data, Gun source, Vector3 point)
    {
        health = Mathf.Max(0f, health - data.damage);
        return true;
    }
}

public class Vehicle : MonoBehaviour
{
}

/// <summary>Which parts an enemy of a class is built from.</summary>
public class EnemyClass : ScriptableObject
{
    [Serializable]
    public class AttachmentGroup
    {
        public float chance;
        public int min;
        public int max;
        public WeightedArray<GameObject> parts = new WeightedArray<GameObject>();
    }

    [Serializable]
    public class EnemyConfig
    {
        public int enemyType;
    }

    public string APIName;
    public EnemyConfig config = new EnemyConfig();
    public WeightedArray<GameObject> cores = new WeightedArray<GameObject>();
    public WeightedArray<GameObject> legs = new WeightedArray<GameObject>();
    public WeightedArray<GameObject> arms = new WeightedArray<GameObject>();
    public AttachmentGroup[] attachmentGroups = Array.Empty<AttachmentGroup>();
    public int minLegs;
    public int maxLegs;
    public float legChance;
    public float armChance;
    public float legHealthMultiplier = 1f;
    public float shellHealthMultiplier = 1f;
    public float overclockChance;
}

/// <summary>A pick-up spawned in the world.</summary>
public class ClientCollectable : MonoBehaviour
{
    public static ClientCollectable SpawnCollectable(ClientCollectable prefab, Vector3 position, float scale)
    {
        if (prefab == null) return null;
        ClientCollectable c = Instantiate(prefab);
        c.transform.position = position;
        c.transform.localScale = Vector3.one * scale;
        return c;
    }
}

public class HealingCollectable : ClientCollectable
{
    public bool IsCoreDrop { get; set; }
}
