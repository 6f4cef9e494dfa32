// Plain stand-in for the game's player (movement state, health, gear slots and gear spawning, camera look),
// written from the plug-in's calls. Gear spawning clones the catalogue prefab, spawns it on the network and sets it
// up for its holder, as the plug-in's spawn patches expect; movement is plain velocity bookkeeping.
using System;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public delegate void RefAction<T>(ref T value);

public delegate void RefAction<T1, T2>(ref T1 first, ref T2 second);

namespace Pigeon.Movement
{
    public class Player : NetworkBehaviour, ITarget, ISelectable
    {
        public class UpgradeVars
        {
            public float damageTakenMultiplier = 1f;
        }

        [SerializeField] private float halfHeight = 0.9f;
        [SerializeField] private float moveSpeed = 7f;
        [SerializeField] private float walkSpeed = 4f;
        [SerializeField] private float initialMoveSpeed = 7f;
        [SerializeField] private float crouchWalkSpeed = 3f;
        [SerializeField] private float slideSpeed = 12f;
        [SerializeField] private float jumpSpeed = 8f;
        [SerializeField] private int airJumps = 1;
        [SerializeField] private float airJumpUpSpeed = 7f;
        [SerializeField] private float slideCooldown = 0.5f;
        [SerializeField] private float maxHealth = 100f;
        [SerializeField] private float noDamageTimeBeforeHealthRegenMultiplier = 1f;
        private float health = 100f;
        private Vector3 velocity;

        public RefAction<DamageData, IDamageSource> OnBeforeTakeDamage;
        public RefAction<float> OnSetMovementSpeed;

        public static Player LocalPlayer { get; set; }

        public string Name { get; set; } = "Player";
        public Character Character { get; set; }
        public PlayerAnimation Animator { get; set; }
        public PlayerLook PlayerLook { get; set; }
        public IGear[] Gear { get; } = new IGear[5];
        public IGear SelectedGear { get; private set; }
        public IGear ThrowableGear => Gear[3];
        public MeleeGear Melee => Gear[4] as MeleeGear;
        public UpgradeVars UpgradeVariables { get; } = new UpgradeVars();
        public float Health => health;
        public float MaxHealth => maxHealth;
        public bool IsAlive => health > 0f;
        public bool Grounded { get; set; } = true;
        public bool Crouching { get; set; }
        public bool Sliding { get; set; }
        public bool IsSprinting { get; set; }
        public bool IsFireLocked { get; set; }
        public bool FallDamageDisabled { get; private set; }
        public LayerMask GroundLayerMask { get; set; }
        public SurfaceMaterial SurfaceMaterial => SurfaceMaterial.None;
        public Vector3 Velocity => velocity;
        public float YVelocity => velocity.y;
        public Vector3 PhysicsPosition => transform.position;
        public Vector3 InterpolatedPosition => transform.position;
        public TargetType Type => TargetType.Player;
        public float NormalizedHealth => maxHealth > 0f ? health / maxHealth : 0f;

        public Vector3 GetHealthbarPosition() => transform.position + Vector3.up * (halfHeight * 2f);

        public bool IsPlayer() => true;

        public bool ReceiveDamage(in DamageData data, Gun source, Vector3 point)
        {
            Damage(data, source, point);
            return true;
        }

        /// <summary>Takes damage after the OnBeforeTakeDamage handlers had their say.</summary>
        public void Damage(DamageData data, Gun source, Vector3 direction)
        {
            IDamageSource from = source;
            OnBeforeTakeDamage?.Invoke(ref data, ref from);
            float left = health - data.damage * UpgradeVariables.damageTakenMultiplier;
            if ((data.damageFlags & DamageFlags.NonLethal) != 0) left = Mathf.Max(left, 1f);
            health = Mathf.Clamp(left, 0f, maxHealth);
        }

        public void Heal(float amount, Gun source) => health = Mathf.Min(maxHealth, health + Mathf.Max(0f, amount));

        public void AddImpulseForce(Vector3 force) => velocity += force;

        public void SetPhysicsVelocity(Vector3 value) => velocity = value;

        public void ResetVelocity() => velocity = Vector3.zero;

        public void DisableFallDamage() => FallDamageDisabled = true;

        public void UpdateStackDisplay(object key, string text, Sprite icon, Color color, int stacks) { }

        public void RemoveStackDisplay(object key) { }

        /// <summary>Server side: spawns the catalogue gear at allGearIndex into a slot and announces it to the clients.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnGear_Server(int slot, int allGearIndex, bool equip, bool despawn, int skinIndex, int seed)
        {
            if (despawn) DespawnGear_Server(slot);
            var prefab = Global.Instance.AllGear[allGearIndex] as Component;
            if (prefab == null) return;
            IGear gear = Instantiate(prefab.gameObject).GetComponent<IGear>();
            gear.AsNetworkBehaviour().NetworkObject.SpawnWithOwnership(OwnerClientId);
            gear.transform.SetParent(transform, false);
            Gear[slot] = gear;
            SpawnGear_ClientRpc(slot, gear.AsNetworkBehaviour().NetworkObjectId, allGearIndex, equip, skinIndex, seed);
        }

        /// <summary>Client side: finds the spawned gear by its network id, stores and sets it up for this player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnGear_ClientRpc(int slot, ulong gearID, int allGearIndex, bool equip, int skinIndex, int seed)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || manager.SpawnManager == null) return;
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(gearID, out NetworkObject obj) || obj == null) return;
            IGear gear = obj.GetComponent<IGear>();
            if (gear == null) return;
            Gear[slot] = gear;
            if (gear is Gun gun) gun.Setup(this, Animator, Global.Instance.AllGear[allGearIndex] as IGear);
            if (equip) SelectedGear = gear;
        }

        public void DespawnGear_Server(int slot)
        {
            IGear gear = Gear[slot];
            Gear[slot] = null;
            if (gear == null) return;
            if (SelectedGear == gear) SelectedGear = null;
            if (gear is Gun gun) gun.OnNetworkDespawn();
            Destroy(gear.transform.gameObject);
        }

        public bool IsModded { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetIsModded_ServerRpc(bool modded) => IsModded = modded;
    }

    /// <summary>The local camera rig: rotation, field of view and shake.</summary>
    public class PlayerLook : MonoBehaviour
    {
        public static PlayerLook Instance { get; set; }
        public static Camera LocalCamera { get; set; }

        public Transform ArmsModelParent { get; set; }
        public Animator HeadAnimation { get; set; }

        public void AddRotation(float x, float y, float z) { }

        public void AddFOV(float amount) { }

        public void ShakeRotationMin(float amount) { }

        public void ShakeTranslateMin(float amount) { }
    }
}
