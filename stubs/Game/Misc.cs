// Plain stand-in for the rest of the game's classes the plug-in uses (texts, game manager effects, menus, the
// Ouroboros objective, input, resources, characters and their animation data), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Event = AK.Wwise.Event;

/// <summary>An upgrade that belongs to one gear's own list.</summary>
public class GearUpgrade : Upgrade
{
}

/// <summary>The game's text pools: a key maps to a group of text blocks.</summary>
public static class TextBlocks
{
    public class TextBlock
    {
        public string text;

        public TextBlock(string text, string key) => this.text = text;
    }

    public class TextBlockGroup
    {
        public TextBlock[] blocks = Array.Empty<TextBlock>();

        public TextBlockGroup(int index) { }
    }

    public static Dictionary<string, TextBlockGroup> strings = new Dictionary<string, TextBlockGroup>();

    /// <summary>0 is English.</summary>
    public static int LanguageIndex { get; set; }

    /// <summary>Loads the game's texts: one pool per catalogue gear (name, category, description).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Initialize()
    {
        strings["damage"] = new TextBlockGroup(0) { blocks = new[] { new TextBlock("Damage", "damage") } };
        strings["element"] = new TextBlockGroup(0) { blocks = new[] { new TextBlock("Element", "element") } };
        IUpgradable[] gear = Global.Instance?.AllGear;
        if (gear == null) return;
        foreach (IUpgradable g in gear)
        {
            GearInfo info = g?.Info;
            if (info == null || string.IsNullOrEmpty(info.APIName) || strings.ContainsKey(info.APIName)) continue;
            strings[info.APIName] = new TextBlockGroup(0)
            {
                blocks = new[]
                {
                    new TextBlock(info.Name, info.APIName),
                    new TextBlock(g.GearType.ToString(), info.APIName),
                    new TextBlock(info.Name, info.APIName),
                }
            };
        }
    }

    /// <summary>The first text of the pool, or the key itself when there is none.</summary>
    public static string GetString(string key)
        => key != null && strings.TryGetValue(key, out TextBlockGroup g) && g.blocks.Length > 0 ? g.blocks[0].text : key;
}

/// <summary>Spawns the shared visual and sound effects; this stand-in shows none.</summary>
public class GameManager : NetworkBehaviour
{
    public static GameManager Instance { get; set; }
    public static List<Player> players { get; } = new List<Player>();

    public void SpawnDashEffect_Rpc(int kind, float duration, uint clientId, EffectType effect, uint extra) { }

    public void SpawnExplosionVisual_ServerRpc(Vector3 position, float radius, EffectType effect) => SpawnExplosionVisual_ClientRpc(position, radius, effect);

    public void SpawnExplosionVisual_ClientRpc(Vector3 position, float radius, EffectType effect) { }

    public void SpawnLightningEffect_Rpc(Vector3 from, Vector3 to) { }

    public static void PlayHitParticles(SurfaceMaterial material, Vector3 point, Quaternion rotation, Vector3 direction, Transform parent, bool lethal, float size) { }

    public static void PlaySurfaceSound(Event sound, SurfaceMaterial material, Vector3 position, bool local) { }
}

public class Menu : MonoBehaviour
{
    public static Menu Instance { get; set; }
    public bool IsOpen { get; set; }
}

public static class Rumble
{
    public static void TimedPulse(float low, float high, float duration) { }
}

/// <summary>The Ouroboros objective: a run-wide grid stealer widens the grid of the gear that holds it.</summary>
public class OuroObjective : NetworkBehaviour
{
    /// <summary>Columns one equipped grid stealer moves.</summary>
    public const int StealerColumns = 3;

    [SerializeField] private Upgrade gridStealerUpgrade;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Upgrade gridStealer) => gridStealerUpgrade = gridStealer;

    /// <summary>Own stealers add columns; stealers equipped on the holder's other gear take them away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyGearGridSize(PlayerData.GearData data, ref int width, ref int height)
    {
        if (data == null || (object)gridStealerUpgrade == null) return;
        int own = GetGridStealerCount(data.Gear), others = 0;
        for (int i = 0; i < 4; i++)
            if (GetEquippedGear(i) is IUpgradable g && (object)g != (object)data.Gear) others += GetGridStealerCount(g);
        width = Math.Max(0, width + StealerColumns * own - others);
    }

    private int GetGridStealerCount(IUpgradable gear)
    {
        UpgradeInfo info = PlayerData.GetUpgradeInfo(gear, gridStealerUpgrade);
        if (info == null) return 0;
        int n = 0;
        foreach (UpgradeInstance i in info.Instances)
            if (i.IsEquippedFast(gear)) n++;
        return n;
    }

    /// <summary>The catalogue gear the local player has in a slot.</summary>
    private static IUpgradable GetEquippedGear(int slot)
    {
        IGear[] gear = Player.LocalPlayer != null ? Player.LocalPlayer.Gear : null;
        IGear g = gear != null && slot >= 0 && slot < gear.Length ? gear[slot] : null;
        return g is Gun gun && gun.Prefab != null ? gun.Prefab : g;
    }
}

public class PlayerControls
{
    public struct PlayerActions
    {
        public InputAction Fire { get; internal set; }
        public InputAction Aim { get; internal set; }
    }

    public PlayerActions Player { get; } = new PlayerActions { Fire = new InputAction(), Aim = new InputAction() };
}

public static class PlayerInput
{
    public static PlayerControls Controls { get; } = new PlayerControls();
}

public class PlayerResource : ScriptableObject
{
    private static readonly Dictionary<string, PlayerResource> all = new Dictionary<string, PlayerResource>();

    public string ID { get; private set; }

    public static PlayerResource GetResource(string id) => id != null && all.TryGetValue(id, out PlayerResource r) ? r : null;

    internal static PlayerResource Register(string id)
    {
        if (!all.TryGetValue(id, out PlayerResource r))
        {
            r = CreateInstance<PlayerResource>();
            r.name = r.ID = id;
            all[id] = r;
        }
        return r;
    }
}

[Serializable]
public struct ResourceCost
{
    public PlayerResource resource;
    public int count;

    public ResourceCost(PlayerResource resource, int count)
    {
        this.resource = resource;
        this.count = count;
    }
}

public static class SurfaceType
{
    public static SurfaceMaterial GetSurfaceMaterial(Collider collider) => SurfaceMaterial.None;
}

public class QuipData : ScriptableObject
{
}

public class AnimationKey : ScriptableObject
{
}

public class CharacterAnimationKey : ScriptableObject
{
    public Character[] characters = Array.Empty<Character>();
    public AnimationKey[] keys = Array.Empty<AnimationKey>();

    public AnimationKey GetKey(Character character)
    {
        int i = Array.IndexOf(characters, character);
        return i >= 0 && i < keys.Length ? keys[i] : null;
    }
}

public class SeatPositions : ScriptableObject
{
    public Character[] characters = Array.Empty<Character>();
    public Vector3[] offsets = Array.Empty<Vector3>();

    public Vector3 GetOffset(Character character)
    {
        int i = Array.IndexOf(characters, character);
        return i >= 0 && i < offsets.Length ? offsets[i] : Vector3.zero;
    }
}

public class PlayerAnimationSet : ScriptableObject
{
    public PlayerAnimation.Key[] keys = Array.Empty<PlayerAnimation.Key>();
}

public class MeshPreview
{
    public Mesh Mesh;
    public Renderer Renderer;
    public List<Material> OverrideMaterials = new List<Material>();
    public Vector3 Position;
    public Quaternion Rotation = Quaternion.identity;
    public float Scale = 1f;
}

/// <summary>A playable character: models, animation sets, colours and abilities.</summary>
public class Character : ScriptableObject
{
    public string APIName { get; set; }
    public string ClassName { get; set; }
    public bool IsPlayable { get; set; } = true;
    public GearInfo Info { get; set; }
    public Upgrade DefaultUpgrade { get; set; }
    public ScriptableObject SkillTree { get; set; }
    public string ThirdAbilityName { get; set; }
    public GameObject FirstPersonModel { get; set; }
    public GameObject ThirdPersonModel { get; set; }
    public GameObject DeadPartPrefab { get; set; }
    public GameObject UtilityItem { get; set; }
    public MeshPreview[] ThirdPersonMeshPreviews { get; set; } = Array.Empty<MeshPreview>();
    public PlayerAnimationSet MeleeAnimationFirstPerson { get; set; }
    public PlayerAnimationSet MeleeAnimationThirdPerson { get; set; }
    public PlayerAnimationSet ThirdPersonAnimationSet { get; set; }
    public PlayerAnimationSet ThirdPersonCrouchAnimationSet { get; set; }
    public float MeleeHitStopDuration { get; set; } = 0.05f;
    public List<QuipData> Quips { get; } = new List<QuipData>();
    public List<QuipData> DefaultEmotes { get; } = new List<QuipData>();
    public Color PrimaryColor { get; set; } = Color.white;
    public Color ParticleColor { get; set; } = Color.white;
    public Color UIColor { get; set; } = Color.white;
    public Vector2 HeadAngleBounds { get; set; } = new Vector2(-80f, 80f);
    public float HeadAngleOffset { get; set; }
    public float WaistAngleOffset { get; set; }
    public Vector3 FollowUIWorldOffset { get; set; }
    public Vector3 HoloPopupOffset { get; set; }
    public IActivatedAbility MovementAbility { get; set; }
    public IActivatedAbility UtilAbility { get; set; }

    public IActivatedAbility GetMovementAbility() => MovementAbility;

    public IActivatedAbility GetUtilAbility() => UtilAbility;
}

/// <summary>The first-person rig of the local player and the third-person rig of others.</summary>
public class PlayerAnimation : MonoBehaviour
{
    public struct AnimatorStateRef
    {
        public int hash;

        public override string ToString() => hash.ToString();
    }

    [Serializable]
    public class Key
    {
        public AnimatorStateRef state;
        public AnimationClip clip;
        public AnimationClip walkingClip;
        public float speed = 1f;
        public float walkSpeedMultiplier = 1f;
        public float fadeDuration = 0.1f;
        public int priority;
        public Key autoTransitionToKey;
        public float autoTransitionAtTime = 1f;
    }

    [SerializeField] private PlayerAnimationSet defaultAnimationSet;
    [SerializeField] private PlayerAnimationSet defaultAimAnimationSet;
    [SerializeField] private PlayerAnimationSet defaultAnimationSetThirdPerson;
    [SerializeField] private PlayerAnimationSet defaultAnimationSetThirdPersonLayer1;
    [SerializeField] private AnimationClip defaultThirdPersonClip;
    [SerializeField] private Key stow = new Key();

    public Transform FirstPersonRoot { get; set; }
    public Transform WeaponRoot { get; set; }
    public Transform LeftHand { get; set; }
    public Transform MagRoot { get; set; }
    public Transform Mag1Root { get; set; }
    public ThirdPersonRig ThirdPersonRig { get; set; }
    public ThirdPersonRig LocalThirdPersonRig { get; set; }
}

public class ThirdPersonRig : MonoBehaviour
{
    public Transform HeadBone;
    public Transform ThirdPersonHead;
    public Transform ThirdPersonWaist;
    public Transform ArmRotator;
    public Transform WeaponRootThirdPerson;
    public Renderer[] SkinRenderers = Array.Empty<Renderer>();
    public int MainRendererIndex;
    public Renderer LightRenderer;
    public int LightRendererIndex;
    public Vector3 HatOffset;
    public Vector3 HatRotation;
    public float HatScaleOverride = 1f;
}
