using System.Collections.Generic;
using System.Linq;
using KatanaMod.Example;
using UnityEngine;
using Xunit;

namespace KatanaMod.Tests
{
    // The upgrade stat pipeline as the game drives it: an upgrade instance equipped on the held katana applies its
    // properties (roll → KatanaStatDelta → ledger → KatanaStats), unequipping removes them again.
    [Collection("Katana")]
    public class UpgradePipelineTests
    {
        // The 43 katana upgrades: 940301–940347 without the unused ids and the ported grid grower.
        public static IEnumerable<object[]> Ids =>
            Enumerable.Range(940301, 47).Except(new[] { 940314, 940315, 940330, 940331 }).Select(id => new object[] { id });

        /// <summary>
        /// Single throws if the id is missing or listed twice. Gear defaults to the held katana.
        /// </summary>
        private static UpgradeInstance Collect(int id, IUpgradable gear = null)
        {
            var upgrade = KatanaUpgrades.All.Single(u => u.NumberID == id);
            return PlayerData.CollectInstance(gear ?? Program.Katana, upgrade, PlayerData.UnlockFlags.None);
        }

        [Theory]
        [MemberData(nameof(Ids))]
        public void EquipChangesTheStatsAndUnequipRestoresThem(int id)
        {
            var before = KatanaHost.StatValues();
            var instance = Collect(id);
            instance.Equip(Program.Katana);
            var equipped = KatanaHost.StatValues();
            // Unequip runs before any assert, so a failing check still leaves the shared katana
            // clean for later tests.
            instance.Unequip(Program.Katana, KatanaRegistry.Catalog);
            Assert.NotEqual(before, equipped);
            Assert.Equal(before, KatanaHost.StatValues());
        }

        [Fact]
        public void AllUpgradesAtOnceRemovedInReverseLeaveTheDefaults()
        {
            // The public instance fields of a fresh KatanaStats, compared position by position
            // with StatValues.
            var defaults = typeof(KatanaStats).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance).Select(f => f.GetValue(new KatanaStats())).ToArray();
            // Precondition: no earlier test left anything equipped.
            Assert.Equal(defaults, KatanaHost.StatValues());
            var all = Ids.Select(i => Collect((int)i[0])).ToList();
            all.ForEach(i => i.Equip(Program.Katana));
            // 47 ids minus the 4 excluded gives 43.
            Assert.Equal(43, all.Count);
            Assert.NotEqual(defaults, KatanaHost.StatValues());
            // Removal goes in reverse order of equipping.
            for (int i = all.Count - 1; i >= 0; i--) all[i].Unequip(Program.Katana, KatanaRegistry.Catalog);
            Assert.Equal(defaults, KatanaHost.StatValues());
        }

        [Fact]
        public void GearWithoutKatanaStatsIsLeftAlone()
        {
            var rifle = (Gun)Global.Instance.AllGear.First(g => g.Info.APIName == "rifle");
            var before = KatanaHost.StatValues();
            var steel = KatanaUpgrades.All.Single(u => u.NumberID == 940301);
            var instance = new UpgradeInstance(steel, 7);
            instance.Equip(rifle);
            instance.Unequip(rifle, rifle);
            Assert.Equal(before, KatanaHost.StatValues());
            // Equipping on gear without katana stats must not create a ledger entry for it.
            Assert.False(KatanaUpgradeLedger.TryGetStats(rifle, out _));
        }
    }
}
