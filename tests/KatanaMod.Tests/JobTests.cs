using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using KatanaMod.Example;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace KatanaMod.Tests
{
    // One test per job of the plug-in, from its own start as the host example joins it.
    [Collection("Katana")]
    public class JobTests
    {
        /// <summary>
        /// The tests share one spawned katana and player, and the shared collection keeps them from
        /// running in parallel, so each test puts back what it changes.
        /// </summary>
        private static Gun Katana => Program.Katana;
        private static InputAction Fire => PlayerInput.Controls.Player.Fire;
        private static InputAction Aim => PlayerInput.Controls.Player.Aim;

        /// <summary>
        /// The upgrade is matched on this plug-in's GUID as well as the number. First throws if no
        /// match, and the caller must unequip the returned instance.
        /// </summary>
        private static UpgradeInstance Equip(int id)
        {
            var upgrade = Katana.Info.Upgrades.First(u => u.NumberID == id && u.ModGUID == Program.Guid);
            var instance = PlayerData.CollectInstance(Katana, upgrade, PlayerData.UnlockFlags.None);
            instance.Equip(Katana);
            return instance;
        }

        [Fact]
        public void RegistersTheGearWith43UpgradesAnd32Cosmetics()
        {
            Assert.Same(KatanaRegistry.Catalog, Global.Instance.AllGear[Program.KatanaIndex]);
            Assert.Equal((940231, "katana_melee"), (KatanaRegistry.Info.ID, KatanaRegistry.Info.APIName));
            var own = KatanaRegistry.Info.Upgrades.Where(u => u.ModGUID == Program.Guid).ToList();
            // Skins and port ids are left out of the count, which leaves the 43 upgrades.
            Assert.Equal(43, own.Count(u => !(u is SkinUpgrade) && !KatanaUpgrades.IsPortId(u.NumberID)));
            // Four skin types with 8 each make the 32 cosmetics.
            Assert.Equal(new[] { 8, 8, 8, 8 }, own.OfType<SkinUpgrade>().GroupBy(s => s.SkinType).Select(g => g.Count()));
            Assert.NotNull(PlayerData.GetGearData(KatanaRegistry.Catalog));
            Assert.Equal(3, TextBlocks.strings["katana_melee"].blocks.Length);
        }

        [Fact]
        public void SpawnedKatanaIsEquippedWithItsBehaviour()
        {
            Assert.Same(Katana, Program.Player.SelectedGear);
            Assert.Same(KatanaRegistry.Info, Katana.Info);
            Assert.True(Katana.IsSpawned);
            Assert.Same(KatanaHost.Behaviour, KatanaBehaviour.LocalActive);
            // The base gun no longer fires: the katana swallows Gun.Fire.
            Assert.False(GunFirePatch.Prefix(Katana));
        }

        [Fact]
        public void ThreeSwingsMakeTheComboWithTheFinisherLast()
        {
            // A second with no input lets the combo run out, so the first press below is swing
            // one.
            EngineLoop.RunFor(1f);   // the combo starts over
            var damage = Enumerable.Range(0, 3).Select(_ => Program.Press(Fire, 0.45f)).ToArray();
            Assert.Equal(62f, damage[0], 2);
            Assert.Equal(62f, damage[1], 2);
            // The finisher pays 1.8x a 62 slash: 111.6.
            Assert.Equal(62f * 1.8f, damage[2], 2);
        }

        [Fact]
        public void AimDashesThroughTheTargetAndStartsTheCooldown()
        {
            // Six seconds of frames let a charge come back, and a ready charge shows as "∞".
            EngineLoop.RunFor(6f);   // a charge is ready
            Assert.Equal("∞", Program.HudText());
            Assert.Equal(120f, Program.Press(Aim, 0.6f), 2);
            Assert.True(KatanaHost.Behaviour.DashRechargeRemaining > 3f);
            // The HUD shows the remaining seconds rounded up, so 3.2 s reads "4".
            Assert.Equal(Mathf.CeilToInt(KatanaHost.Behaviour.DashRechargeRemaining).ToString(), Program.HudText());
        }

        [Fact]
        public void DashHudDrawsTheCooldownAndFollowsTheLanguage()
        {
            EngineLoop.RunFor(6f);
            Program.Press(Aim, 0.1f);
            GUI.Drawn.Clear();
            EngineLoop.RunFrame();
            Assert.Contains(GUI.Drawn, d => d.StartsWith("label Dash ") && d.EndsWith(" s"));

            // The finally block puts "auto" back so later tests read English names.
            KatanaPlugin.TextLanguage.Value = "ru";
            try
            {
                GUI.Drawn.Clear();
                EngineLoop.RunFrame();
                Assert.Equal("Катана", Katana.Info.Name);
                Assert.Contains(GUI.Drawn, d => d.EndsWith(" с"));
            }
            finally { KatanaPlugin.TextLanguage.Value = "auto"; }
            // A frame runs before the name is checked, as it did for the Russian text above.
            EngineLoop.RunFrame();
            Assert.Equal("Katana", Katana.Info.Name);
        }

        [Fact]
        public void PlungeFromTheAirSlamsTheTargetBelow()
        {
            var player = Program.Player;
            var look = player.PlayerLook.transform;
            EngineLoop.RunFor(1f);
            // The player starts 5 m above the origin and 1 m forward, airborne. A pitch of 80°
            // looks nearly straight down.
            player.transform.position = Program.Origin + new Vector3(0f, 5f, 1f);
            player.Grounded = false;
            look.localRotation = Quaternion.Euler(80f, 0f, 0f);
            float health = Program.Target.Health;
            try
            {
                Fire.Set(true);
                // The loop is capped at 120 frames and stops once the player lands.
                for (int i = 0; i < 120 && !player.Grounded; i++)
                {
                    EngineLoop.RunFrame();
                    // Fire is released after the first frame, so there is a single press.
                    Fire.Set(false);
                    // The host's physics: the player falls with the velocity the plug-in sets.
                    var p = player.transform.position + player.Velocity * Time.deltaTime;
                    if (p.y <= Program.Origin.y) { p.y = Program.Origin.y; player.Grounded = true; }
                    player.transform.position = p;
                }
                EngineLoop.RunFor(0.5f);
            }
            finally
            {
                player.transform.position = Program.Origin;
                player.Grounded = true;
                player.ResetVelocity();
                look.localRotation = Quaternion.identity;
            }
            Assert.True(player.FallDamageDisabled);
            // The slam deals more than one plain slash of 62.
            Assert.True(health - Program.Target.Health > 62f);
        }

        [Fact]
        public void DeflectStanceDestroysAProjectile()
        {
            // With this upgrade, Aim holds a parry stance instead of dashing.
            var deflect = Equip(940347);
            var spike = new GameObject("spike").AddComponent<SpikeProjectile>();
            try
            {
                Assert.True(KatanaHost.Behaviour.ParryReplacesDash);
                EngineLoop.RunFor(1f);
                Aim.Set(true);
                EngineLoop.RunFor(0.2f);
                Assert.True(KatanaHost.Behaviour.StanceActive);
                // The spike starts 1 m along z from the camera.
                spike.transform.position = Program.Player.PlayerLook.transform.position + new Vector3(0f, 0f, 1f);
                spike.Initialize();
                EngineLoop.RunFor(0.1f);
                // Unity's == reports a destroyed object as null, so destroying the spike and
                // deactivating it both pass.
                Assert.True(spike == null || !spike.gameObject.activeSelf);
            }
            finally
            {
                Aim.Set(false);
                deflect.Unequip(Katana, KatanaRegistry.Catalog);
                if (spike != null) UnityEngine.Object.DestroyImmediate(spike.gameObject);
                // The extra time lets the stance wind down before the next test.
                EngineLoop.RunFor(0.3f);
            }
        }

        [Fact]
        public void TrailEmitsDuringASwingAndNotAtRest()
        {
            var trail = Katana.GetComponentInChildren<TrailRenderer>(true);
            EngineLoop.RunFor(1f);
            Assert.False(trail.emitting);
            Fire.Set(true);
            // One frame of Fire is enough to start the swing.
            EngineLoop.RunFrame();
            Fire.Set(false);
            Assert.True(trail.emitting);
            EngineLoop.RunFor(1f);
            Assert.False(trail.emitting);
        }

        [Fact]
        public void FrostEdgeShattersASaturatedTarget()
        {
            var frost = Equip(940318);
            try
            {
                // The target saturated with the element: the strike pays 3.2x the slash damage on top.
                IDamageSource.DamageTarget(null, Program.Target, new DamageData(0f, EffectType.Shatter, 10f), Vector3.zero);
                EngineLoop.RunFor(1f);
                // 62 + 3.2 × 62 = 260.4, checked to one decimal.
                Assert.Equal(62f + 3.2f * 62f, Program.Press(Fire, 0.6f), 1);
            }
            finally
            {
                frost.Unequip(Katana, KatanaRegistry.Catalog);
                // Clearing the status effects keeps later tests from striking a saturated target.
                ITarget.GetStatusEffects(Program.Target).Clear();
            }
        }

        [Fact]
        public void ConfiguredHitEventIsPostedOnAHit()
        {
            KatanaPlugin.SoundHit.Value = "katana_hit";
            try
            {
                EngineLoop.RunFor(1f);
                AkUnitySoundEngine.Calls.Clear();
                Assert.True(Program.Press(Fire, 0.45f) > 0f);
                // A posted event is recorded as "PostEvent", the name, then a space.
                Assert.Contains(AkUnitySoundEngine.Calls, c => c.StartsWith("PostEvent katana_hit "));
            }
            finally { KatanaPlugin.SoundHit.Value = ""; }
        }

        [Fact]
        public void UpgradeRaisesTheDamageUntilItIsRemoved()
        {
            var before = KatanaHost.StatValues();
            // The upgrade rolls its multiplier within the range in the comment, so only the range
            // is checked.
            var steel = Equip(940301);   // Tempered Steel: damage x1.08..1.16
            EngineLoop.RunFor(1f);
            float damage = Program.Press(Fire, 0.45f);
            // The upgrade is unequipped before the asserts, so a failing assert leaves no upgrade
            // behind.
            steel.Unequip(Katana, KatanaRegistry.Catalog);
            // 62 × 1.08 = 66.96 up to 62 × 1.16 = 71.92, with 0.01 of slack on each side.
            Assert.InRange(damage, 62f * 1.08f - 0.01f, 62f * 1.16f + 0.01f);
            Assert.Equal(before, KatanaHost.StatValues());
        }

        [Fact]
        public void CosmeticRecoloursTheBladeAndRemovingItRestoresIt()
        {
            Func<string[]> materials = () => Katana.GetComponentsInChildren<Renderer>(true)
                .SelectMany(r => r.sharedMaterials).Where(m => m != null).Select(m => m.name).ToArray();
            var plain = materials();
            var skin = Equip(940405);
            // Half a second of frames lets the skin apply before the materials are read.
            EngineLoop.RunFor(0.5f);
            var skinned = materials();
            skin.Unequip(Katana, KatanaRegistry.Catalog);
            EngineLoop.RunFor(0.5f);
            Assert.NotEqual(plain, skinned);
            Assert.Equal(plain, materials());
        }

        [Fact]
        public void FlairAttachesItsEffects()
        {
            var flair = Equip(KatanaFlairs.FirstId);
            try
            {
                EngineLoop.RunFrame();
                var fx = Katana.GetComponentInChildren<KatanaFlairFx>(true);
                Assert.NotNull(fx);
                Assert.NotEmpty(fx.GetComponentsInChildren<ParticleSystem>(true));
            }
            finally
            {
                flair.Unequip(Katana, KatanaRegistry.Catalog);
                EngineLoop.RunFrame();
            }
        }

        [Fact]
        public void SwingsTravelBetweenTwoPlayersOfOneProcess()
        {
            // Two managers share the process. Singleton is switched to whichever side acts or
            // receives.
            var host = NetworkManager.Singleton;
            var client = new GameObject("client NetworkManager").AddComponent<NetworkManager>();
            var seen = new List<(Gun gun, int move)>();
            Player other = null;
            Action<Gun, int> onSwing = (g, m) => seen.Add((g, m));
            KatanaCosmetics.Swing += onSwing;
            try
            {
                Assert.True(client.StartClient());
                NetworkManager.Singleton = client;
                EngineLoop.RunFrame();   // the client registers its message handlers
                NetworkManager.Singleton = host;
                EngineLoop.RunFor(1f);
                Program.Press(Fire, 0.3f);   // the host's player swings; katana.swing goes to the client
                // Clearing after the press drops anything raised on the host itself, so only what
                // the client delivers is counted.
                seen.Clear();
                NetworkManager.Singleton = client;
                client.DeliverMessages();
                Assert.Contains(seen, s => s.gun == Katana && s.move >= 0);

                // The client's player gets a katana from the server; its swing goes the other way.
                NetworkManager.Singleton = host;
                other = Program.MakePlayer("Player 2", client.LocalClientId);
                other.SpawnGear_Server(0, Program.KatanaIndex, true, false, 0, 0);
                var theirs = (Gun)other.Gear[0];
                NetworkManager.Singleton = client;
                KatanaNetDetect.SendSwingMessage(theirs, 1);
                NetworkManager.Singleton = host;
                seen.Clear();
                host.DeliverMessages();
                // Exactly one event arrives: the other player's gun with move 1.
                Assert.Equal(new[] { (theirs, 1) }, seen);
            }
            finally
            {
                KatanaCosmetics.Swing -= onSwing;
                // The host is made Singleton again before the server-side despawn.
                NetworkManager.Singleton = host;
                if (other != null)
                {
                    GameManager.players.Remove(other);
                    other.DespawnGear_Server(0);
                    UnityEngine.Object.DestroyImmediate(other.gameObject);
                }
                UnityEngine.Object.DestroyImmediate(client.gameObject);
                EngineLoop.RunFrame();
            }
        }

        [Fact]
        public void TunerKeyOpensTheTunerWhoseF9DumpsTheRig()
        {
            GUI.Drawn.Clear();
            Program.Tap(Key.F7);
            Assert.NotEmpty(GUI.Drawn);
            Program.Tap(Key.F9);
            // The second F7 closes the tuner that the first one opened.
            Program.Tap(Key.F7);
            Assert.Contains(Program.Log, l => l.Contains("FP rig dump") && l.Contains("WeaponRoot=WeaponRoot"));
            Assert.True(File.Exists(Path.Combine(KatanaHost.Root, "config", "katana_rig", "fp_arms.obj")));
        }

        [Fact]
        public void SelfTestWritesItsReportWithoutFailures()
        {
            // The report is written while the host starts; the test only reads it.
            var report = File.ReadAllLines(Path.Combine(KatanaHost.Root, "config", "katana_selftest.txt"));
            Assert.Contains(report, l => l.StartsWith("SUMMARY:") && l.EndsWith("(phase: equipped)"));
            Assert.DoesNotContain(report, l => l.StartsWith("FAIL"));
        }

        [Fact]
        public void CharacterDumpWritesEachCharacter()
        {
            var dir = Path.Combine(KatanaHost.Root, "config", "katana_characters");
            Assert.NotEmpty(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void VanillaUpgradeDumpListsTheGamesUpgrades()
        {
            var dump = File.ReadAllText(Path.Combine(KatanaHost.Root, "katana_vanilla_upgrades.txt"));
            Assert.Contains("Heavy Rounds", dump);
            // The dump lists the game's own upgrades only, so the plug-in's Tempered Steel must be
            // absent.
            Assert.DoesNotContain("Tempered Steel", dump);
        }
    }
}
