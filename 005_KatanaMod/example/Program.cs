using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;

namespace KatanaMod.Example
{
    /// <summary>
    /// Plays the host's part for the plug-in, with the stand-ins of stubs/: loads it as BepInEx would, then does what the
    /// game does (catalogue, save, texts, a player with the katana, a target) and runs frames with input.
    /// Usage: KatanaMod.Example [--root DIR] [Section.Key=value ...]   (settings go into the plug-in's .cfg before Awake)
    /// </summary>
    public static class Program
    {
        private const string Guid = "katana.mycopunk.melee";

        public static void Main(string[] args)
        {
            int r = Array.IndexOf(args, "--root");
            string root = Path.GetFullPath(r >= 0 ? args[r + 1] : Path.Combine(Path.GetTempPath(), "katana-example", "BepInEx"));
            Paths.BepInExRootPath = root;
            WriteSettings(Path.Combine(Paths.ConfigPath, Guid + ".cfg"), args.Where(a => a.Contains('=')));
            var log = new List<string>();
            ManualLogSource.Listeners += (s, e) => log.Add(e.Level + " " + e.Data);
            var before = Files(root);

            // BepInEx: the plug-in lives on the host's manager object.
            new GameObject("BepInEx_Manager").AddComponent<KatanaPlugin>();

            // The game: network session, catalogue, save, texts.
            new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
            Global.LoadInstance();
            new GameObject("PlayerData").AddComponent<PlayerData>();
            TextBlocks.Initialize();
            int index = Array.FindIndex(Global.Instance.AllGear, g => g.Info?.APIName == "katana_melee");
            var katana = index >= 0 ? Global.Instance.AllGear[index] : null;
            var own = katana?.Info.Upgrades.Where(u => u.ModGUID == Guid).ToList() ?? new List<Upgrade>();
            Console.WriteLine($"Gear: {katana?.Info.Name} (id {katana?.Info.ID}, AllGear[{index}] of {Global.Instance.AllGear.Length})");
            Console.WriteLine($"Upgrades: {own.Count(u => !(u is SkinUpgrade))} katana upgrades, {own.OfType<SkinUpgrade>().Count()} cosmetics "
                + "(" + string.Join(", ", own.OfType<SkinUpgrade>().GroupBy(s => s.SkinType).Select(g => g.Count() + " " + g.Key)) + ")");

            // A player who holds the katana, looking at a target 2 m ahead.
            var body = new GameObject("Player");
            body.AddComponent<NetworkObject>().SpawnAsPlayerObject(NetworkManager.ServerClientId);
            var player = body.AddComponent<Player>();
            Player.LocalPlayer = player;
            player.PlayerLook = new GameObject("Look").AddComponent<PlayerLook>();
            player.PlayerLook.transform.SetParent(body.transform, false);
            player.PlayerLook.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var target = new GameObject("Target") { layer = Global.EnemyLayer };
            target.transform.position = new Vector3(0f, 1.6f, 2f);
            target.AddComponent<SphereCollider>().radius = 0.5f;
            var enemy = target.AddComponent<EnemyCore>();
            enemy.SetHealth(5000f);

            player.SpawnGear_Server(0, index, true, false, 0, 0);
            var gun = player.Gear[0] as Gun;
            string hud = null;
            if (gun != null) gun.OnUpdateSecondaryHUDText += t => hud = t;
            Console.WriteLine($"Equipped: {gun?.Info?.APIName} in slot 0, selected {player.SelectedGear == (IGear)gun}");
            EngineLoop.RunFor(0.5f);

            // Three presses of Fire: the combo; then Aim: the dash slash.
            var fire = PlayerInput.Controls.Player.Fire;
            for (int i = 0; i < 3; i++) Press(fire, 0.45f, enemy, "swing " + (i + 1));
            EngineLoop.RunFor(0.3f);
            Press(PlayerInput.Controls.Player.Aim, 0.6f, enemy, "dash slash");
            Console.WriteLine($"Target health {enemy.Health:0}/{enemy.MaxHealth:0}; HUD text «{hud}»");

            // The debug switches' jobs run over the next seconds (self test, dumps).
            EngineLoop.RunFor(6f);
            foreach (var f in Files(root).Except(before)) Console.WriteLine("Wrote " + Path.GetRelativePath(root, f));
            foreach (var l in log.Where(l => l.Contains("self-test") || l.StartsWith("Error")).Take(20)) Console.WriteLine(l);
        }

        // Presses a button for one frame and runs frames for the given time, printing the damage the target took.
        private static void Press(UnityEngine.InputSystem.InputAction action, float seconds, EnemyCore enemy, string what)
        {
            float health = enemy.Health;
            action.Set(true);
            EngineLoop.RunFrame();
            action.Set(false);
            EngineLoop.RunFor(seconds);
            Console.WriteLine($"{what}: {health - enemy.Health:0.#} damage");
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

        private static string[] Files(string root) => Directory.Exists(root) ? Directory.GetFiles(root, "*", SearchOption.AllDirectories) : new string[0];
    }
}
