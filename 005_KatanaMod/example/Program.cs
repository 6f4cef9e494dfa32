using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AK.Wwise;
using BepInEx;
using BepInEx.Logging;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace KatanaMod.Example
{
    /// <summary>
    /// Plays the host's part for the plug-in, with the stand-ins of stubs/: loads it as BepInEx would, then does what the
    /// game does (catalogue, save, texts, a player who holds the katana, a target) and runs frames with input.
    /// Usage: KatanaMod.Example [--root DIR] [Section.Key=value ...]   (settings go into the plug-in's .cfg before Awake)
    /// </summary>
    public static class Program
    {
        public const string Guid = "katana.mycopunk.melee";

        public static readonly List<string> Log = new List<string>();
        public static Player Player;
        public static Gun Katana;
        public static EnemyCore Target;
        /// <summary>Where the scene is built.</summary>
        public static Vector3 Origin;

        public static void Main(string[] args)
        {
            int r = Array.IndexOf(args, "--root");
            string root = Path.GetFullPath(r >= 0 ? args[r + 1] : Path.Combine(Path.GetTempPath(), "katana-example", "BepInEx"));
            var start = DateTime.Now;
            Boot(root, args.Where(a => a.Contains('=')));

            var own = Katana.Info.Upgrades.Where(u => u.ModGUID == Guid).ToList();
            var skins = own.OfType<SkinUpgrade>().GroupBy(s => (int)s.SkinType).Select(g => g.Count()).ToList();
            int ports = own.Count(u => u.NumberID == 940331 || u.NumberID == 940349);
            Console.WriteLine($"Gear: {Katana.Info.Name} (id {Katana.Info.ID}, AllGear[{KatanaIndex}] of {Global.Instance.AllGear.Length})");
            Console.WriteLine($"Upgrades: {own.Count - skins.Sum() - ports} katana upgrades + {ports} ported grid growers; "
                + $"cosmetics: {skins.Sum()} ({string.Join(" + ", skins)} in {skins.Count} skin types)");
            Console.WriteLine($"Equipped: {Katana.Info.APIName} in slot 0, selected {Player.SelectedGear == (IGear)Katana}");
            EngineLoop.RunFor(0.5f);

            // Three presses of Fire: the combo and its finisher; then Aim: the dash slash.
            for (int i = 1; i <= 3; i++) Console.WriteLine($"Swing {i}: {Press(PlayerInput.Controls.Player.Fire, 0.45f):0.#} damage");
            EngineLoop.RunFor(0.3f);
            Console.WriteLine($"Dash slash: {Press(PlayerInput.Controls.Player.Aim, 0.6f):0.#} damage");
            GUI.Drawn.Clear();
            EngineLoop.RunFrame();
            Console.WriteLine($"Target: {Target.Health:0}/{Target.MaxHealth:0}; HUD: «{HudText()}», {string.Join(", ", GUI.Drawn.Where(d => d.StartsWith("label")).Distinct())}");

            // The tuner key, then F9 in the tuner: the rig dump (and with [Debug] DumpMeshes its files).
            Tap(Key.F7);
            Tap(Key.F9);
            Tap(Key.F7);

            // The debug switches' jobs (self test, dumps) run over the next seconds.
            EngineLoop.RunFor(6f);
            foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(f => File.GetLastWriteTime(f) >= start).OrderBy(f => f))
                Console.WriteLine("Wrote " + Path.GetRelativePath(root, f));
            foreach (var l in Log.Where(l => l.Contains("registered") || l.Contains("UnlockEverything:") || l.Contains("self-test") || l.Contains("Dumped") || l.Contains("rig dump") || l.StartsWith("Error")))
                Console.WriteLine(l.Split('\n')[0]);
        }

        /// <summary>Index of the katana in the game's gear catalogue.</summary>
        public static int KatanaIndex => Array.FindIndex(Global.Instance.AllGear, g => g.Info?.APIName == "katana_melee");

        /// <summary>
        /// BepInEx's part (config file, log, the plug-in's Awake), then the game's: network host, catalogue, save, texts,
        /// a local player with camera and arms, a target 2 m ahead, the katana spawned into slot 0.
        /// </summary>
        public static void Boot(string root, IEnumerable<string> settings)
        {
            Paths.BepInExRootPath = root;
            WriteSettings(Path.Combine(Paths.ConfigPath, Guid + ".cfg"), settings);
            ManualLogSource.Listeners += (s, e) => Log.Add(e.Level + " " + e.Data);
            new GameObject("BepInEx_Manager").AddComponent<KatanaPlugin>();

            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
            Global.LoadInstance();
            new GameObject("PlayerData").AddComponent<PlayerData>();
            TextBlocks.Initialize();

            var ground = new GameObject("Ground");
            ground.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 100f);
            ground.transform.position = Origin + new Vector3(0f, -0.5f, 0f);
            Player = MakePlayer("Player", NetworkManager.ServerClientId);
            Player.transform.position = Origin;
            Player.LocalPlayer = Player;
            var target = new GameObject("Target") { layer = Global.EnemyLayer };
            target.transform.position = Origin + new Vector3(0f, 1.6f, 2f);
            target.AddComponent<SphereCollider>().radius = 0.5f;
            Target = target.AddComponent<EnemyCore>();
            Target.SetHealth(5000f);

            Player.SpawnGear_Server(0, KatanaIndex, true, false, 0, 0);
            Katana = Player.Gear[0] as Gun;
        }

        /// <summary>A player on the network with a camera at eye height and a first-person arm rig.</summary>
        public static Player MakePlayer(string name, ulong owner)
        {
            var body = new GameObject(name);
            body.AddComponent<NetworkObject>().SpawnAsPlayerObject(owner);
            var player = body.AddComponent<Player>();
            player.Name = name;
            player.GroundLayerMask = 1;
            player.PlayerLook = new GameObject(name + " camera").AddComponent<PlayerLook>();
            player.PlayerLook.transform.SetParent(body.transform, false);
            player.PlayerLook.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            if (owner == NetworkManager.ServerClientId)
            {
                PlayerLook.Instance = player.PlayerLook;
                PlayerLook.LocalCamera = player.PlayerLook.gameObject.AddComponent<Camera>();
                player.PlayerLook.gameObject.AddComponent<AkAudioListener>();
            }
            var anim = new GameObject(name + " arms").AddComponent<PlayerAnimation>();
            anim.transform.SetParent(player.PlayerLook.transform, false);
            anim.FirstPersonRoot = anim.transform;
            anim.WeaponRoot = Arm(anim.transform, "R", 0.2f).Find("WeaponRoot");
            anim.LeftHand = Arm(anim.transform, "L", -0.2f);
            player.Animator = anim;
            GameManager.players.Add(player);
            return player;
        }

        // Upper arm, forearm and hand ahead of the camera; the right hand carries the weapon root.
        private static Transform Arm(Transform root, string side, float x)
        {
            Transform t = root;
            foreach (var (bone, at) in new[] { ("UpperArm", new Vector3(x, -0.3f, 0f)), ("Forearm", new Vector3(0f, 0f, 0.25f)), ("Hand", new Vector3(0f, 0.05f, 0.25f)) })
            {
                var b = new GameObject(bone + "_" + side).transform;
                b.SetParent(t, false);
                b.localPosition = at;
                t = b;
            }
            if (side == "R") new GameObject("WeaponRoot").transform.SetParent(t, false);
            return t;
        }

        /// <summary>Presses a button for one frame, runs frames for the given time; returns the damage the target took.</summary>
        public static float Press(InputAction action, float seconds)
        {
            float health = Target.Health;
            action.Set(true);
            EngineLoop.RunFrame();
            action.Set(false);
            EngineLoop.RunFor(seconds);
            return health - Target.Health;
        }

        /// <summary>Taps a key for one frame.</summary>
        public static void Tap(Key key)
        {
            Keyboard.current.SetKey(key, true);
            EngineLoop.RunFrame();
            Keyboard.current.SetKey(key, false);
            EngineLoop.RunFrame();
        }

        /// <summary>The katana's line on the game's HUD (Gun.GetSecondaryHUDText).</summary>
        public static string HudText()
        {
            var buffer = new char[32];
            return new string(buffer, 0, Katana.GetSecondaryHUDText(buffer));
        }

        private static void WriteSettings(string cfg, IEnumerable<string> settings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            var lines = new List<string>();
            foreach (var g in settings.Select(s => s.Split('=', 2)).GroupBy(kv => kv[0].Substring(0, kv[0].LastIndexOf('.'))))
            {
                lines.Add("[" + g.Key + "]");
                lines.AddRange(g.Select(kv => kv[0].Substring(kv[0].LastIndexOf('.') + 1) + " = " + kv[1]));
            }
            File.WriteAllLines(cfg, lines);
        }
    }
}
