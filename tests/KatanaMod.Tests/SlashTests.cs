using System;
using System.Collections.Generic;
using KatanaMod;
using Pigeon.Movement;
using UnityEngine;
using Xunit;

// The stand-in scene is shared by every test, so tests that build one run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KatanaMod.Tests
{
    // KatanaCombat.Slash against the stand-in physics: a player at eye height looking along +z.
    public class SlashTests : IDisposable
    {
        /// <summary>
        /// Every object created here is destroyed in Dispose, which keeps the shared scene empty
        /// for the next test.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();
        private static readonly Vector3 Eye = new Vector3(0f, 1.6f, 0f);
        private static readonly SlashParams Combo = new SlashParams { damageMultiplier = 1f, rangeMultiplier = 1f, arcMultiplier = 1f, elementMultiplier = 1f };

        private GameObject Make(string name, Vector3 at, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = at;
            made.Add(go);
            return go;
        }

        private Gun Katana()
        {
            var player = Make("player", Vector3.zero).AddComponent<Player>();
            player.PlayerLook = Make("look", Eye).AddComponent<PlayerLook>();
            var gun = Make("katana", Vector3.zero).AddComponent<Gun>();
            // Mask 1 is layer 0, the layer Make uses by default, so walls made here block the
            // slash.
            gun.GunData.surfaceCollisionMask = 1;   // walls on the default layer
            gun.Setup(player, null, null);
            return gun;
        }

        private EnemyCore Enemy(Vector3 at)
        {
            // Enemies sit on the enemy layer with a 0.4 radius sphere.
            var go = Make("enemy", at, Global.EnemyLayer);
            go.AddComponent<SphereCollider>().radius = 0.4f;
            var e = go.AddComponent<EnemyCore>();
            e.SetHealth(500f);
            return e;
        }

        public void Dispose()
        {
            foreach (var go in made) UnityEngine.Object.DestroyImmediate(go);
        }

        [Fact]
        public void SlashCutsWhatTheArcAndRangeReach()
        {
            Gun gun = Katana();
            // About 2.55 ahead and slightly off-axis, this enemy is inside both range and arc. The
            // others are behind, at 90 degrees, or 5 out.
            EnemyCore front = Enemy(Eye + new Vector3(0.5f, 0f, 2.5f));
            EnemyCore behind = Enemy(Eye + new Vector3(0f, 0f, -2f));
            EnemyCore side = Enemy(Eye + new Vector3(2.5f, 0f, 0f));
            EnemyCore far = Enemy(Eye + new Vector3(0f, 0f, 5f));

            Assert.Equal(1, KatanaCombat.Slash(gun, Combo, out bool sweptAir));
            Assert.False(sweptAir);
            // The slash deals 62, the default SlashDamage.
            Assert.Equal(500f - 62f, front.Health);   // the default SlashDamage
            Assert.Equal(500f, behind.Health);
            Assert.Equal(500f, side.Health);
            Assert.Equal(500f, far.Health);

            // The whirlwind sweeps the full circle, still within range.
            SlashParams whirl = Combo;
            whirl.arcMultiplier = 3f;
            // The wider arc reaches front, behind and side; far stays out of range. front is hit a
            // second time, and its health is not checked again.
            Assert.Equal(3, KatanaCombat.Slash(gun, whirl, out _));
            Assert.Equal(500f, far.Health);
        }

        [Fact]
        public void WallHidesTheTargetAndTakesTheCut()
        {
            Gun gun = Katana();
            // A wall 0.2 thick centred 1.2 ahead has its near face at z = 1.1.
            var wall = Make("wall", Eye + new Vector3(0f, 0f, 1.2f)).AddComponent<BoxCollider>();
            wall.size = new Vector3(3f, 3f, 0.2f);
            EnemyCore hidden = Enemy(Eye + new Vector3(0f, 0f, 2.5f));

            Assert.Equal(0, KatanaCombat.Slash(gun, Combo, out bool sweptAir));
            Assert.Equal(500f, hidden.Health);
            Assert.False(sweptAir);
            // LastHitSurface and LastHitPoint are static, which is one reason tests must not run
            // in parallel.
            Assert.True(KatanaCombat.LastHitSurface);
            Assert.Equal(1.1f, KatanaCombat.LastHitPoint.z, 3);
        }
    }
}
