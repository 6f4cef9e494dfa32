using System;
using System.Linq;
using System.Reflection;
using KatanaMod.Example;
using Pigeon.Movement;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace KatanaMod.Tests
{
    // What the Harmony patches decide when the game calls the patched methods.
    [Collection("Katana")]
    public class PatchDecisionTests
    {
        private static Gun Rifle => (Gun)Global.Instance.AllGear.First(g => g.Info.APIName == "rifle");

        [Fact]
        public void OtherGunsFireAndShowTheirHudAsVanilla()
        {
            // A vanilla gun still fires exactly once and fills the HUD buffer itself, returning
            // its length.
            Rifle.Fire();
            Assert.Equal(1, Rifle.ShotsFired);
            var buffer = new char[8];
            Assert.Equal("29", new string(buffer, 0, Rifle.GetSecondaryHUDText(buffer)));
        }

        [Fact]
        public void WorldDropOfTheKatanaDropsItsBaseGun()
        {
            var drop = new GameObject("drop").AddComponent<EquipGearInteractable>();
            // A dropped katana becomes its base gun. Other gear passes through unchanged.
            drop.Setup_Server(KatanaRegistry.Catalog, false);
            Assert.Same(KatanaRegistry.BasePrefab, drop.Gear);
            drop.Setup_Server(Rifle, false);
            Assert.Same(Rifle, drop.Gear);
            UnityEngine.Object.DestroyImmediate(drop.gameObject);
        }

        [Fact]
        public void KatanaSpawnIntoAnInvalidSlotIsRefusedWithoutTheVanillaSpawn()
        {
            Program.Player.SpawnGear_Server(9, Program.KatanaIndex, false, false, 0, 0);
            Assert.Contains(Program.Log, l => l.Contains("SpawnGear_Server: invalid slot 9"));
            // Slot 0 still holds the katana, showing the vanilla spawn did not run.
            Assert.Same(Program.Katana, Program.Player.Gear[0]);
        }

        [Theory]
        [InlineData(typeof(NullReferenceException), true)]
        [InlineData(typeof(InvalidOperationException), false)]
        public void GearWindowFinalizersSwallowOnlyNullReferences(Type exception, bool swallowed)
        {
            foreach (var patch in new[] { typeof(GearSelectionWindowOnOpenPatch), typeof(GearSelectionWindowOnClosePatch) })
            {
                var e = (Exception)Activator.CreateInstance(exception);
                // A Harmony finalizer that returns null swallows the exception. Returning the
                // exception lets it propagate.
                var result = patch.GetMethod("Finalizer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { e });
                Assert.Same(swallowed ? null : e, result);
            }
        }

        [Theory]
        [InlineData(0, 0, true)]    // own player: always
        [InlineData(1, 1, false)]   // another player, RPC only being sent: blocked
        [InlineData(1, 2, true)]    // another player, RPC executing: goes through
        public void IsModdedRpcOfOtherPlayersRunsOnlyWhileExecuting(int owner, int stage, bool runs)
        {
            var go = new GameObject("other");
            // An owner of 0 is the local player.
            go.AddComponent<NetworkObject>().SpawnWithOwnership((ulong)owner);
            var player = go.AddComponent<Player>();
            var field = typeof(NetworkBehaviour).GetField("__rpc_exec_stage", BindingFlags.NonPublic | BindingFlags.Instance);
            // Stage 1 stands for the RPC being sent and stage 2 for it executing.
            field.SetValue(player, Enum.ToObject(field.FieldType, stage));
            Assert.Equal(stage == 2, KatanaPatches.IsRpcExecuting(player));
            player.SetIsModded_ServerRpc(true);
            Assert.Equal(runs, player.IsModded);
            UnityEngine.Object.DestroyImmediate(go);
        }

        [Theory]
        [InlineData(4, 1, 0, 7)]
        [InlineData(1, 0, 3, 0)]
        public void GridStealersWidenTheirGearAndNarrowTheOthers(int width, int own, int others, int result)
            => Assert.Equal(result, KatanaUpgrades.StolenGridWidth(width, own, others));
    }
}
