using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KatanaMod.Example;
using UnityEngine;
using Xunit;

namespace KatanaMod.Tests
{
    // The plug-in loaded once, as the host example loads it, with the debug switches on; the tests of the
    // "Katana" collection share it (and the engine's static state), one at a time.
    public sealed class KatanaHost : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "katana-tests-" + Environment.ProcessId, "BepInEx");

        public KatanaHost()
        {
            // Away from the origin, where other tests build their own scenes.
            Program.Origin = new Vector3(500f, 0f, 0f);
            Program.Boot(Root, new[]
            {
                "Debug.SelfTest=true", "Debug.DumpCharacters=true", "Debug.DumpMeshes=true", "Debug.DumpVanillaUpgrades=true",
            });
            // The self test's second phase and the dumps finish within a few seconds of the first equip.
            EngineLoop.RunFor(5f);
        }

        internal static KatanaBehaviour Behaviour => KatanaBehaviour.TryGet(Program.Katana, out var k) ? k : null;

        // Public stat fields of the held katana, for before/after comparisons.
        public static object[] StatValues() =>
            typeof(KatanaStats).GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.GetValue(Behaviour.Stats)).ToArray();

        public void Dispose()
        {
            try { Directory.Delete(Path.GetDirectoryName(Root), true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Katana")]
    public sealed class KatanaCollection : ICollectionFixture<KatanaHost>
    {
    }
}
